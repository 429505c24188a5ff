-- Stand-in for the AdventureWorksDW2012 database: the tables and columns that AmoSample reads, with SQL Server's types.
CREATE TABLE DimProduct (ProductKey int NOT NULL, ProductAlternateKey nvarchar(25), ProductSubcategoryKey int);
CREATE TABLE DimProductCategory (ProductCategoryKey int NOT NULL, EnglishProductCategoryName nvarchar(50) NOT NULL);
CREATE TABLE DimProductSubcategory (ProductSubcategoryKey int NOT NULL, EnglishProductSubcategoryName nvarchar(50) NOT NULL, ProductCategoryKey int);
