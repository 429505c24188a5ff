using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AmoTabular;
using Microsoft.AnalysisServices;
using Xunit;

// The tests share the server's data folder through AMO_SERVER_DATA, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmoTests
{
    public class AmoTests
    {
        const string AdventureWorks = "AdventureWorks Tabular Model SQL 2012";

        // A new data folder holding only the seed's AdventureWorks database on localhost\TABULAR.
        static string NewServerData()
        {
            // The Guid gives every test its own folder, so no test sees files written by an
            // earlier one.
            string data = Path.Combine(Path.GetTempPath(), "amo-tests-" + Guid.NewGuid());
            string instance = Path.Combine(data, "localhost", "TABULAR");
            Directory.CreateDirectory(instance);
            // The seed must be deployed beside the test binaries under
            // AnalysisServer/localhost/TABULAR; File.Copy throws if it is missing.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "AnalysisServer", "localhost", "TABULAR", AdventureWorks + ".xml"), Path.Combine(instance, AdventureWorks + ".xml"));
            // This must happen before any Connect, because Server.Connect reads the variable each
            // time it is called.
            Environment.SetEnvironmentVariable("AMO_SERVER_DATA", data);
            return data;
        }

        static TabularProject NewProject()
        {
            NewServerData();
            var project = new TabularProject();
            // Connect turns the backslash into a folder separator, so this instance lives in
            // BISM/Tabular under the data folder. The seed sits under localhost/TABULAR, so this
            // instance starts with no databases.
            project.Server.Connect(@"BISM\Tabular");
            project.CreateDatabase("AmoTest");
            project.AddSqlServerConnection("BISM", "AdventureWorksDW2012");
            return project;
        }

        /// <summary>
        /// The program is loaded by assembly name and its entry point is given one argument, the
        /// args array, so it needs a Main(string[]). Any exception it throws arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        static void Run(string program, string[] args) => Assembly.Load(program).EntryPoint.Invoke(null, new object[] { args });

        /// <summary>
        /// The theory runs twice: with no arguments (args is an empty array) and with "sequential".
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("sequential")]
        public void AmoAutomationProcessesBothTablesAndRecalculatesTheDatabase(params string[] args)
        {
            string data = NewServerData();
            Run("AmoAutomation", args);

            // AmoAutomation works on the seeded database on localhost\TABULAR, so its stored file
            // is read back directly. The database root must end as ProcessRecalc.
            XElement stored = XElement.Load(Path.Combine(data, "localhost", "TABULAR", AdventureWorks + ".xml"));
            Assert.Equal("ProcessRecalc", (string) stored.Attribute("ProcessType"));
            // Exactly two elements named Dimension must exist in the stored copy, each marked
            // ProcessData, in document order.
            Assert.Equal(new[] { "ProcessData", "ProcessData" }, stored.Descendants("Dimension").Select(d => (string) d.Attribute("ProcessType")));
            // Every element that carries a ProcessType must also carry the LastProcessed time that
            // the server writes with it.
            Assert.All(stored.DescendantsAndSelf().Where(e => e.Attribute("ProcessType") != null), e => Assert.NotNull(e.Attribute("LastProcessed")));
        }

        [Fact]
        public void CreateDatabaseTwiceLeavesOneNewEmptyDatabase()
        {
            TabularProject project = NewProject();
            // Creating the same name again must replace the database, not add a second one.
            project.CreateDatabase("AmoTest");
            Assert.Single(project.Server.Databases);

            // A new Server reads the files again, so this checks the stored copy. It must hold a
            // single database with no data sources.
            var server = new Server();
            server.Connect(@"BISM\Tabular");
            Assert.Empty(Assert.Single(server.Databases).DataSources);
        }

        [Fact]
        public void AddSqlServerConnectionSetsUpTheModelForTheFirstDataSourceOnly()
        {
            TabularProject project = NewProject();
            // A second data source is added. The view and the cube must still reflect only the
            // first one.
            project.AddSqlServerConnection("BISM", "Other");

            Assert.Equal(2, project.Database.DataSources.Count);
            // The single data source view must point at the first data source,
            // AdventureWorksDW2012.
            Assert.Equal("AdventureWorksDW2012", Assert.Single(project.Database.DataSourceViews).DataSourceID);
            Cube cube = Assert.Single(project.Database.Cubes);
            Assert.Equal("Model", cube.Name);
            Assert.StartsWith("CALCULATE;", Assert.Single(Assert.Single(cube.MdxScripts).Commands).Text);
        }

        [Fact]
        public void AmoSampleStoresAndProcessesAmoTest()
        {
            string data = NewServerData();
            // AmoSample writes to BISM\Tabular, whose file is read back through a new Server
            // below.
            Run("AmoSample", new string[0]);

            var server = new Server();
            server.Connect(@"BISM\Tabular");
            Database database = server.Databases["AmoTest"];
            Assert.Equal(new[] { "DimProduct", "DimProductCategory", "DimProductSubCategory" }, database.Dimensions.Select(d => d.ID));
            Dimension product = database.Dimensions["DimProduct"];
            Assert.Equal(new[] { "InternalRowNumber", "ProductKey", "ProductAlternateKey", "ProductSubcategoryKey", "SubcategoryName", "CategoryName", "CountOfCategory" }, product.Attributes.Select(a => a.ID));
            Assert.Equal(AttributeType.RowNumber, product.KeyAttribute.Type);
            // Skip(1) passes over InternalRowNumber, so the two attributes are ProductKey and
            // ProductAlternateKey. These are expected as BigInt (integer key) and WChar (text).
            Assert.Equal(new[] { OleDbType.BigInt, OleDbType.WChar }, product.Attributes.Skip(1).Take(2).Select(a => a.KeyColumns[0].DataType));
            Assert.IsType<ExpressionBinding>(product.Attributes["CountOfCategory"].KeyColumns[0].Source);

            Cube cube = database.Cubes[0];
            // The measures live in the script's second command, not the first.
            Assert.Contains("CREATE MEASURE 'DimProductCategory'[NumOfCategories]=COUNTROWS (DimProductCategory);", cube.MdxScripts["MdxScript"].Commands[1].Text);
            var subcategory = (ReferenceMeasureGroupDimension) cube.MeasureGroups["DimProduct"].Dimensions["DimProductSubCategory"];
            var category = (ReferenceMeasureGroupDimension) cube.MeasureGroups["DimProduct"].Dimensions["DimProductCategory"];
            // DimProductSubCategory reached from DimProduct must be Regular. DimProductCategory
            // reached from DimProduct must be Indirect through DimProductSubCategory.
            // DimProductCategory reached from the subcategory's own measure group must be Regular.
            var direct = (ReferenceMeasureGroupDimension) cube.MeasureGroups["DimProductSubCategory"].Dimensions["DimProductCategory"];
            Assert.Equal(ReferenceDimensionMaterialization.Regular, subcategory.Materialization);
            Assert.Equal((ReferenceDimensionMaterialization.Indirect, "DimProductSubCategory"), (category.Materialization, category.IntermediateCubeDimensionID));
            Assert.Equal(ReferenceDimensionMaterialization.Regular, direct.Materialization);
            // Processing is recorded on the root element of the stored AmoTest file.
            Assert.Equal("ProcessFull", (string) XElement.Load(Path.Combine(data, "BISM", "Tabular", "AmoTest.xml")).Attribute("ProcessType"));
        }

        [Fact]
        public void AddTableWithAMissingColumnThrowsSqlException()
        {
            TabularProject project = NewProject();
            // The query names a column the table lacks, so the SQL side rejects it. AddTable must
            // let the resulting SqlException through.
            Assert.Throws<SqlException>(() => project.AddTable("AdventureWorksDW2012", "DimProduct", "SELECT NoSuchColumn FROM DimProduct"));
        }

        [Fact]
        public void AddMeasureTwicePutsBothMeasuresInTheSecondCommand()
        {
            TabularProject project = NewProject();
            project.AddMeasure("DimProduct", "First", "1", "#");
            project.AddMeasure("DimProduct", "Second", "2", "#");

            MdxScript script = project.Database.Cubes[0].MdxScripts["MdxScript"];
            // A second measure must not add a command: Commands stays at two.
            Assert.Equal(2, script.Commands.Count);
            string nl = Environment.NewLine;
            // The second command must end with both measures, in order, each on its own line after
            // a newline.
            Assert.EndsWith($"{nl}CREATE MEASURE 'DimProduct'[First]=1;{nl}CREATE MEASURE 'DimProduct'[Second]=2;{nl}", script.Commands[1].Text);
        }

        static TabularProject NewProjectWithProductTables()
        {
            TabularProject project = NewProject();
            // Both tables hold just the key columns the relationship tests join on.
            project.AddTable("AdventureWorksDW2012", "DimProduct", "SELECT ProductKey, ProductSubcategoryKey FROM DimProduct");
            project.AddTable("AdventureWorksDW2012", "DimProductSubcategory", "SELECT ProductSubcategoryKey, ProductCategoryKey FROM DimProductSubcategory");
            return project;
        }

        [Fact]
        public void AddRelationshipPromotesTheTargetColumnToKey()
        {
            TabularProject project = NewProjectWithProductTables();
            project.AddRelationship("DimProduct", "ProductSubcategoryKey", "DimProductSubcategory", "ProductSubcategoryKey", true);

            Dimension target = project.Database.Dimensions["DimProductSubcategory"];
            // After the relationship, the row number attribute must lose its Key usage to
            // ProductSubcategoryKey. The new key must hold a One relationship to the row number,
            // and the row number must no longer point at the new key.
            DimensionAttribute rowNumber = target.Attributes["InternalRowNumber"];
            Assert.Equal(AttributeUsage.Regular, rowNumber.Usage);
            Assert.Equal("ProductSubcategoryKey", target.KeyAttribute.ID);
            Assert.Equal(Cardinality.One, target.KeyAttribute.AttributeRelationships["InternalRowNumber"].Cardinality);
            Assert.False(rowNumber.AttributeRelationships.Contains("ProductSubcategoryKey"));
            var errors = new ValidationErrorCollection();
            // The reference dimension added to the DimProduct measure group must pass the stub's
            // validation with no errors.
            project.Database.Cubes[0].MeasureGroups["DimProduct"].Dimensions["DimProductSubcategory"].Validate(errors, true);
            Assert.Empty(errors);

            // A second key on the same table demotes the first and hangs it back under the row number.
            project.AddRelationship("DimProduct", "ProductKey", "DimProductSubcategory", "ProductCategoryKey", false);
            // The newer key takes over Key usage. The earlier key drops to Regular and hangs under
            // the row number again with cardinality Many.
            Assert.Equal("ProductCategoryKey", target.KeyAttribute.ID);
            Assert.Equal(AttributeUsage.Regular, target.Attributes["ProductSubcategoryKey"].Usage);
            Assert.Equal(Cardinality.Many, rowNumber.AttributeRelationships["ProductSubcategoryKey"].Cardinality);
        }

        [Fact]
        public void AddRelationshipFromAMissingSourceColumnListsTheValidationErrors()
        {
            TabularProject project = NewProjectWithProductTables();
            // AddRelationship must raise an AmoException whose message lists the error codes.
            // DimProduct, the intermediate dimension here, has no attribute NoSuchColumn, so
            // ReferenceMeasureGroupDimension.Validate reports
            // IntermediateGranularityAttributeNotFound.
            var error = Assert.Throws<AmoException>(() => project.AddRelationship("DimProduct", "NoSuchColumn", "DimProductSubcategory", "ProductSubcategoryKey", true));
            Assert.Contains("IntermediateGranularityAttributeNotFound", error.Message);
        }

        [Fact]
        public void AddRelationship2ReferencesEachParentTableOnceThroughItsIntermediateColumn()
        {
            TabularProject project = NewProjectWithProductTables();
            // The alias gives the target column a different name, CategoryKey, from the source
            // column ProductCategoryKey.
            project.AddTable("AdventureWorksDW2012", "DimProductCategory", "SELECT ProductCategoryKey AS CategoryKey FROM DimProductCategory");
            project.AddTable("AdventureWorksDW2012", "SubcategoryNames", "SELECT ProductSubcategoryKey, ProductCategoryKey FROM DimProductSubcategory");
            // The category is reached from the subcategory both directly and through SubcategoryNames.
            project.AddRelationship2("DimProductSubcategory", "ProductCategoryKey", "DimProductCategory", "CategoryKey", false);
            project.AddRelationship2("DimProductSubcategory", "ProductSubcategoryKey", "SubcategoryNames", "ProductSubcategoryKey", false);
            project.AddRelationship2("SubcategoryNames", "ProductCategoryKey", "DimProductCategory", "CategoryKey", false);
            // Although DimProductCategory can be reached from DimProduct by two paths, it must
            // appear exactly once. Its intermediate must be DimProductSubcategory through
            // ProductCategoryKey, the direct path.
            project.AddRelationship2("DimProduct", "ProductSubcategoryKey", "DimProductSubcategory", "ProductSubcategoryKey", true);

            var dimensions = project.Database.Cubes[0].MeasureGroups["DimProduct"].Dimensions;
            var category = (ReferenceMeasureGroupDimension) Assert.Single(dimensions, d => d.CubeDimensionID == "DimProductCategory");
            Assert.Equal(("DimProductSubcategory", "ProductCategoryKey"), (category.IntermediateCubeDimensionID, category.IntermediateGranularityAttributeID));
            var errors = new ValidationErrorCollection();
            // Every dimension of the measure group, including the regular ones, must validate
            // without errors.
            foreach (MeasureGroupDimension dimension in dimensions) dimension.Validate(errors, true);
            Assert.Empty(errors);
        }
    }
}
