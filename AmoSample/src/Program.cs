/*
 * Builds and loads a small tabular model on an Analysis Services instance: it connects, creates a
 * database, adds a SQL Server source and three product tables defined by queries, then a measure,
 * two relationships and three calculated columns, and finally processes the database. One
 * TabularProject object holds the server connection and the database for every call, so the steps
 * run in sequence against that one database.
 */
using Microsoft.AnalysisServices;
using System.Security.Principal;
using AmoTabular;

namespace AmoSample
{
    class Program
    {
        const string instanceName = @"BISM\Tabular";
        const string databaseName = @"AmoTest";

        static void Main(string[] args)
        {
            TabularProject tabularProject = new TabularProject();
            tabularProject.Server.Connect(instanceName);
            tabularProject.CreateDatabase(databaseName);

            tabularProject.AddSqlServerConnection("BISM", "AdventureWorksDW2012");

            tabularProject.AddTable("AdventureWorksDW2012", "DimProduct", "SELECT ProductKey, ProductAlternateKey, " +
                                    "ProductSubcategoryKey FROM DimProduct");
            tabularProject.AddTable("AdventureWorksDW2012", "DimProductCategory", "SELECT ProductCategoryKey, " +
                                    "EnglishProductCategoryName FROM DimProductCategory");
            tabularProject.AddTable("AdventureWorksDW2012", "DimProductSubCategory", "SELECT ProductCategoryKey, ProductSubcategoryKey, " +
                                    "EnglishProductSubcategoryName FROM DimProductSubCategory");                                    

            // ExpandFull sends the database together with all its child objects, so the three new
            // tables reach the server in a single update.
            tabularProject.Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            tabularProject.AddMeasure("DimProductCategory", "NumOfCategories", "COUNTROWS (DimProductCategory)", "###,###");

            tabularProject.AddRelationship2("DimProductSubCategory", "ProductCategoryKey", "DimProductCategory", "ProductCategoryKey", true);
            tabularProject.AddRelationship2("DimProduct", "ProductSubcategoryKey", "DimProductSubcategory", "ProductSubcategoryKey", true);

            // CALCULATE turns the current DimProduct row into a filter that flows along the
            // relationships added above, so VALUES returns the one related subcategory name for
            // that product.
            tabularProject.AddCalculatedColumn("DimProduct", "SubcategoryName", 
                                        "CALCULATE(VALUES (DimProductSubCategory[EnglishProductSubcategoryName]))");
            tabularProject.AddCalculatedColumn("DimProduct", "CategoryName",
                                        "CALCULATE(VALUES (DimProductCategory[EnglishProductCategoryName]))");
            tabularProject.AddCalculatedColumn("DimProduct", "CountOfCategory", 
                                        "CALCULATE (COUNTROWS(VALUES (DimProductCategory[EnglishProductCategoryName])))");

            tabularProject.Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            // ProcessFull runs the source queries to load every table, then computes the
            // calculated columns.
            tabularProject.Database.Process(ProcessType.ProcessFull);

            tabularProject.Server.Disconnect();
        }
    }
}
