/*
 * Builds a tabular Analysis Services model through AMO. It recreates a database, attaches SQL
 * Server sources, and turns each source query into a dimension that doubles as its own fact table
 * through a degenerate measure group and a passthrough partition. It then adds measures,
 * calculated columns and relationships on top of that structure. Every method works through the
 * shared Server and Database fields and finds objects by fixed names: the "Sandbox" view, the
 * "MdxScript" script, the InternalRowNumber attribute, and ids equal to table names. Nothing here
 * connects Server, so that must happen first; then call CreateDatabase, AddSqlServerConnection,
 * and AddTable, before the remaining methods.
 */
#region Using directives

using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AnalysisServices;

#endregion

namespace AmoTabular
{
	public class TabularProject
	{
		/// <summary>
		/// Id and name of the hidden key attribute that AddTable gives every table dimension. It
		/// also becomes the granularity attribute of each degenerate measure group, and it is the
		/// hub that AddRelationship rewires when it promotes another column to key.
		/// </summary>
		private const string rowNumberColumnName = "InternalRowNumber";
		/// <summary>
		/// Used only when the cube is created; the other methods fetch the cube as
		/// Database.Cubes[0], so they assume the database holds exactly this one cube.
		/// </summary>
		private const string cubeName = "Model";

		public Server Server;
		/// <summary>
		/// Null until CreateDatabase runs; every other method dereferences it.
		/// </summary>
		public Database Database;

		public TabularProject()
		{
			Server = new Server();
		}

		public void CreateDatabase(string databaseName)
		{
			// An existing database with the same name is dropped together with its dependents
			// before the new one is built, so its content is lost.
			if (Server.Databases.ContainsName(databaseName)) Server.Databases[databaseName].Drop(DropOptions.AlterOrDeleteDependents);

			Database = new Database(databaseName);
			// The in-memory storage engine is what makes this a tabular database rather than a
			// multidimensional one.
			Database.StorageEngineUsed = StorageEngineUsed.InMemory;
			Server.Databases.Add(Database);
			// The database must be in Server.Databases before Update can send it to the server.
			Database.Update();
		}

		/// <summary>
		/// Each key=value pair goes on its own line. AddTable later removes the exact text
		/// "Provider=SQLNCLI11;" from this string, so that fragment must stay unchanged.
		/// </summary>
		public void AddSqlServerConnection(string serverName, string databaseName)
		{
			var connectionString = new StringBuilder();
			connectionString.AppendLine(String.Format("Data Source={0};", serverName));
			connectionString.AppendLine(String.Format("Initial Catalog={0};", databaseName));
			connectionString.AppendLine(String.Format("Persist Security Info=false;"));
			connectionString.AppendLine(String.Format("Integrated Security=SSPI;"));
			connectionString.AppendLine(String.Format("Provider=SQLNCLI11;"));

			// The data source's name is the relational database name, and AddTable looks it up by
			// that name.
			DataSource ds = Database.DataSources.AddNew(databaseName);
			ds.ConnectionString = connectionString.ToString();
			// Analysis Services reaches SQL Server under its own service account, not the caller's
			// account.
			ds.ImpersonationInfo = new ImpersonationInfo(ImpersonationMode.ImpersonateServiceAccount);
			ds.Update();

			// for the first data source, set up the data source view and the model cube
			if (Database.DataSources.Count == 1)
			{
				// The view starts with an empty DataSet; AddTable adds one DataTable per table and
				// finds the view by the name "Sandbox".
				DataSourceView dsv = Database.DataSourceViews.AddNew("Sandbox");
				dsv.DataSourceID = ds.ID;
				dsv.Schema = new DataSet();
				dsv.Update();

				// The cube and its script exist only locally until a later Update call sends them.
				// AddMeasure's cube update and the database updates in AddCalculatedColumn and
				// AddRelationship are such calls.
				Cube cube = Database.Cubes.Add(cubeName);
				cube.Source = new DataSourceViewBinding(dsv.ID);
				cube.StorageMode = Microsoft.AnalysisServices.StorageMode.InMemory;

				// The cube copies the database language and collation, and AddTable does the same
				// for each dimension, so they all agree.
				cube.Language = Database.Language;
				cube.Collation = Database.Collation;

				// set up a placeholder command and measure
				MdxScript mdxScript = cube.MdxScripts.Add("MdxScript", "MdxScript");
				// CALCULATE stays command 0 and the placeholder measure becomes the default
				// measure, so the cube has a measure before any are defined; AddMeasure counts on
				// this being the only command initially.
				StringBuilder mdx = new StringBuilder();
				mdx.AppendLine("CALCULATE;");
				mdx.AppendLine("CREATE MEMBER CURRENTCUBE.Measures.[__No measures defined] AS 1;");
				mdx.AppendLine("ALTER CUBE CURRENTCUBE UPDATE DIMENSION Measures, Default_Member = [__No measures defined];");
				mdxScript.Commands.Add(new Microsoft.AnalysisServices.Command(mdx.ToString()));
			}
		}

		/// <summary>
		/// dataSourceName must be a name given to AddSqlServerConnection. tableName becomes the id
		/// of the dimension, cube dimension, measure group and partition, so later methods find all
		/// of them by it.
		/// </summary>
		public void AddTable(string dataSourceName, string tableName, string tableQuery)
		{
			DataSourceView dsv = Database.DataSourceViews["Sandbox"];
			DataSource ds = Database.DataSources[dataSourceName];
			Cube cb = Database.Cubes[0];

			DataTable dataTable = new DataTable(tableName);
			// SqlConnection does not accept the Provider keyword, so it is stripped; FillSchema
			// below then reads only the query's column metadata into dataTable, without rows.
			string sqlConnectionString = ds.ConnectionString.Replace("Provider=SQLNCLI11;", "");
			using (SqlConnection conn = new SqlConnection(sqlConnectionString))
			{
				SqlDataAdapter da = new SqlDataAdapter(tableQuery, conn);
				da.FillSchema(dataTable, SchemaType.Source);
			}

			// Records in the view which data source the table comes from.
			dataTable.ExtendedProperties.Add("DataSourceID", ds.ID);
			dsv.Schema.Tables.Add(dataTable);

			Dimension d = Database.Dimensions.AddNew(tableName);
			d.Source = new DataSourceViewBinding(dsv.ID);
			d.StorageMode = DimensionStorageMode.InMemory;
			// Missing keys map to the Unknown member, and duplicate or null keys are ignored, so
			// processing tolerates such rows.
			d.UnknownMember = UnknownMemberBehavior.AutomaticNull;
			d.UnknownMemberName = "Unknown";
			d.ErrorConfiguration = new ErrorConfiguration();
			d.ErrorConfiguration.KeyNotFound = ErrorOption.ConvertToUnknown;
			d.ErrorConfiguration.KeyDuplicate = ErrorOption.IgnoreError;
			d.ErrorConfiguration.NullKeyNotAllowed = ErrorOption.IgnoreError;
			d.Language = Database.Language;
			d.Collation = Database.Collation;
			d.ProactiveCaching = new ProactiveCaching();
			// A span of minus one second, used for all four proactive caching intervals.
			var noBackgroundProcessingInterval = new TimeSpan(0, 0, -1);
			d.ProactiveCaching.SilenceInterval = noBackgroundProcessingInterval;
			d.ProactiveCaching.Latency = noBackgroundProcessingInterval;
			d.ProactiveCaching.SilenceOverrideInterval = noBackgroundProcessingInterval;
			d.ProactiveCaching.ForceRebuildInterval = noBackgroundProcessingInterval;
			d.ProactiveCaching.Source = new ProactiveCachingInheritedBinding();

			// create row number key
			DimensionAttribute rowNumAttribute = d.Attributes.Add(rowNumberColumnName, rowNumberColumnName);
			// RowNumberBinding gives each row its own integer, which is why uniqueness can be
			// guaranteed and this attribute can serve as the hidden key.
			rowNumAttribute.Type = AttributeType.RowNumber;
			rowNumAttribute.KeyUniquenessGuarantee = true;
			rowNumAttribute.Usage = AttributeUsage.Key;
			rowNumAttribute.KeyColumns.Add(new DataItem());
			rowNumAttribute.KeyColumns[0].DataType = OleDbType.Integer;
			rowNumAttribute.KeyColumns[0].DataSize = 4;
			rowNumAttribute.KeyColumns[0].NullProcessing = NullProcessing.Error;
			rowNumAttribute.KeyColumns[0].Source = new RowNumberBinding();
			rowNumAttribute.NameColumn = new DataItem();
			rowNumAttribute.NameColumn.DataType = OleDbType.WChar;
			rowNumAttribute.NameColumn.DataSize = 4;
			rowNumAttribute.NameColumn.NullProcessing = NullProcessing.ZeroOrBlank;
			rowNumAttribute.NameColumn.Source = new RowNumberBinding();
			rowNumAttribute.OrderBy = OrderBy.Key;
			rowNumAttribute.AttributeHierarchyVisible = false;

			// get all the columns on a table and create attributes for them
			foreach (DataColumn dataColumn in dataTable.Columns)
			{
				// Each column becomes a regular attribute whose id and name are both the column
				// name; AddRelationship2 relies on that equality when it maps attributes by name.
				var attributeName = dataColumn.ColumnName;
				var attributeId = dataColumn.ColumnName;
				var attribute = d.Attributes.Add(attributeId, attributeName);
				attribute.Usage = AttributeUsage.Regular;
				attribute.KeyUniquenessGuarantee = false;
				// The key type comes from the column's .NET type through OleDbTypeConverter, while
				// the name column is always WChar.
				attribute.KeyColumns.Add(new DataItem(dataTable.TableName, dataColumn.ColumnName, OleDbTypeConverter.GetRestrictedOleDbType(dataColumn.DataType)));
				attribute.KeyColumns[0].Source = new ColumnBinding(dataTable.TableName, dataColumn.ColumnName);
				attribute.KeyColumns[0].NullProcessing = NullProcessing.Preserve;
				attribute.NameColumn = new DataItem(dataTable.TableName, dataColumn.ColumnName, OleDbType.WChar);
				attribute.NameColumn.Source = new ColumnBinding(dataTable.TableName, dataColumn.ColumnName);
				attribute.NameColumn.NullProcessing = NullProcessing.ZeroOrBlank;
				attribute.OrderBy = OrderBy.Key;

				// Many cardinality from the row number means each row has one value of the column
				// and many rows may share it. AddRelationship later reverses this link for a
				// column it promotes to key.
				AttributeRelationship attributeRelationship = d.Attributes[rowNumberColumnName].AttributeRelationships.Add(attribute.ID);
				attributeRelationship.Cardinality = Cardinality.Many;
				attributeRelationship.OverrideBehavior = OverrideBehavior.Strong;
			}

			// add dimension to cube
			cb.Dimensions.Add(tableName);

			// add measure group to cube (non standard - though may convert to standard later when relationships are added)
			MeasureGroup mg = cb.MeasureGroups.Add(tableName, tableName);
			mg.StorageMode = StorageMode.InMemory;
			mg.ProcessingMode = ProcessingMode.Regular;
			DegenerateMeasureGroupDimension mgdim = new DegenerateMeasureGroupDimension(tableName);
			mg.Dimensions.Add(mgdim);
			mgdim.ShareDimensionStorage = StorageSharingMode.Shareable;
			// This matches the cube dimension added above only because AddNew(tableName) and
			// cb.Dimensions.Add(tableName) both use tableName as the id.
			mgdim.CubeDimensionID = d.ID;
			foreach (DimensionAttribute dimAttribute in d.Attributes)
			{
				MeasureGroupAttribute mgAttribute = new MeasureGroupAttribute(dimAttribute.ID);
				// The row-number attribute becomes the measure group's granularity, bound to an
				// InternalRowNumber column of the table. Every other attribute gets copies of its
				// key columns, rebound to the same table.
				if (mgAttribute.AttributeID == rowNumberColumnName)
				{
					mgAttribute.Type = MeasureGroupAttributeType.Granularity;
					DataItem di = new DataItem(new ColumnBinding(tableName, rowNumberColumnName));
					di.DataType = OleDbType.Integer;
					mgAttribute.KeyColumns.Add(di);
				}
				else
				{
					// for each dimension attribute add a corresponding measure group attribute
					foreach (DataItem dimKeyColumn in dimAttribute.KeyColumns)
					{
						// The cast holds because in AddTable only the row-number attribute has a
						// non-column binding, and that attribute is handled in the branch above.
						DataItem mgKeyColumn = new DataItem(new ColumnBinding(tableName, ((ColumnBinding) dimKeyColumn.Source).ColumnID));
						mgKeyColumn.DataType = dimKeyColumn.DataType;
						mgKeyColumn.NullProcessing = NullProcessing.Preserve;
						mgKeyColumn.InvalidXmlCharacters = InvalidXmlCharacters.Remove;
						mgAttribute.KeyColumns.Add(mgKeyColumn);
					}
				}
				mgdim.Attributes.Add(mgAttribute);
			}

			// add a helper count measure
			string measure = "Count Of " + tableName;
			// The measure is named "Count Of " plus the table name; for table Sales it is "Count
			// Of Sales".
			Measure m = mg.Measures.Add(measure, measure);
			m.AggregateFunction = AggregationFunction.Count;
			m.DataType = MeasureDataType.BigInt;
			// RowBinding on the table makes Count count rows rather than values of a column.
			var source = new DataItem(new RowBinding(tableName));
			source.DataType = OleDbType.BigInt;
			m.Source = source;

			// create a passthrough partition
			Partition p = new Partition(tableName, tableName);
			p.StorageMode = StorageMode.InMemory;
			p.ProcessingMode = ProcessingMode.Regular;
			// The partition reruns tableQuery against the view's data source, which is the source
			// from the first AddSqlServerConnection call.
			p.Source = new QueryBinding(dsv.DataSource.ID, tableQuery);
			mg.Partitions.Add(p);
		}

		/// <summary>
		/// Every measure goes into command 1 of the cube script as a CREATE MEASURE line, while the
		/// format string is kept separately as a calculation property.
		/// </summary>
		public void AddMeasure(string tableName, string measureName, string measureExpression, string measureFormatString)
		{
			Cube cb = Database.Cubes[0];
			MdxScript mdxs = cb.MdxScripts["MdxScript"];

			StringBuilder mdx = new StringBuilder();

			// first command is always "CALCULATE;" so we need to add the second
			if (mdxs.Commands.Count == 1)
			{
				mdx.AppendLine("-------------------------------------------------------------");
				mdx.AppendLine("-- Tabular Model measures command (do not modify manually) --");
				mdx.AppendLine("-------------------------------------------------------------");
				mdx.AppendLine();
				mdx.AppendLine();
				mdxs.Commands.Add(new Microsoft.AnalysisServices.Command(mdx.ToString()));
			}
			else
			{
				// Later calls rebuild command 1 from its current text so that earlier measures are
				// kept.
				mdx.Append(mdxs.Commands[1].Text);
			}

			// For example, AddMeasure("Sales", "Total", "SUM(Sales[Amount])", "#,0") appends
			// "CREATE MEASURE 'Sales'[Total]=SUM(Sales[Amount]);" and adds a calculation property
			// "Total" with format "#,0".
			mdx.AppendLine(string.Format("CREATE MEASURE '{0}'[{1}]={2};", tableName, measureName, measureExpression));
			mdxs.Commands[1].Text = mdx.ToString();

			CalculationProperty cp = new CalculationProperty(measureName, Microsoft.AnalysisServices.CalculationType.Member);
			cp.FormatString = measureFormatString;
			cp.Visible = true;
			mdxs.CalculationProperties.Add(cp);

			// ExpandFull sends the cube together with its script and calculation properties in one
			// update.
			cb.Update(UpdateOptions.ExpandFull, UpdateMode.Default);
		}

		public void AddCalculatedColumn(string tableName, string calcColumnName, string calcColumnExpression)
		{
			Dimension dim = Database.Dimensions[tableName];
			// The new column's key and name are both computed by the server from
			// calcColumnExpression; OleDbType.Empty leaves the key type unspecified.
			DimensionAttribute attribute = dim.Attributes.Add(calcColumnName);
			attribute.Usage = AttributeUsage.Regular;
			attribute.KeyUniquenessGuarantee = false;
			attribute.KeyColumns.Add(new DataItem(tableName, calcColumnName, OleDbType.Empty));
			attribute.KeyColumns[0].Source = new ExpressionBinding(calcColumnExpression);
			attribute.KeyColumns[0].NullProcessing = NullProcessing.Preserve;
			attribute.NameColumn = new DataItem(tableName, calcColumnName, OleDbType.WChar);
			attribute.NameColumn.Source = new ExpressionBinding(calcColumnExpression);
			attribute.NameColumn.NullProcessing = NullProcessing.ZeroOrBlank;
			attribute.OrderBy = OrderBy.Key;

			// The column is related to the dimension's current key attribute. That is
			// InternalRowNumber unless AddRelationship has promoted another column to key.
			AttributeRelationship attributeRelationship = dim.KeyAttribute.AttributeRelationships.Add(attribute.ID);
			attributeRelationship.Cardinality = Cardinality.Many;
			attributeRelationship.OverrideBehavior = OverrideBehavior.Strong;

			// The dimension is saved and fully processed before the matching measure group
			// attribute is added; then the database is saved again and the measure group fully
			// processed.
			Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

			dim.Process(ProcessType.ProcessFull);

			Cube cb = Database.Cubes[0];
			MeasureGroup mg = cb.MeasureGroups[tableName];
			// This is the degenerate dimension that AddTable created under the table's name.
			DegenerateMeasureGroupDimension mgdim = (DegenerateMeasureGroupDimension) mg.Dimensions[tableName];
			MeasureGroupAttribute mgatt = new MeasureGroupAttribute(calcColumnName);
			mgatt.KeyColumns.Add(new DataItem(tableName, calcColumnName, OleDbType.Empty));
			mgatt.KeyColumns[0].Source = new ExpressionBinding(calcColumnExpression);
			mgdim.Attributes.Add(mgatt);

			Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

			mg.Process(ProcessType.ProcessFull);
		}

		/// <summary>
		/// Makes targetColumn the key of the target table, then adds a many-to-one relationship
		/// from the source column. When makeActive is true, it also joins the target table to the
		/// source table's measure group through that relationship.
		/// </summary>
		public void AddRelationship(string sourceTable, string sourceColumn, string targetTable, string targetColumn, bool makeActive)
		{
			Cube cb = Database.Cubes[0];

			// Promote DimensionAttribute to KeyAttribute if it is not already KeyAttribute
			DimensionAttribute targetDimAttribute = Database.Dimensions[targetTable].Attributes[targetColumn];
			// The "one" end of the relationship must be the dimension key. A column that is
			// already the key skips the rewiring, the update and the processing.
			if (targetDimAttribute.Usage != AttributeUsage.Key)
			{
				DimensionAttribute rowNumDimAttribute = Database.Dimensions[targetTable].Attributes[rowNumberColumnName];
				foreach (DimensionAttribute tempDimAttribute in Database.Dimensions[targetTable].Attributes)
				{
					// Any other key attribute is demoted. If it is InternalRowNumber, only its
					// usage changes. A column promoted earlier instead loses its links and is hung
					// back under InternalRowNumber with Many cardinality, as AddTable first set it
					// up.
					if (tempDimAttribute.ID != targetColumn && tempDimAttribute.Usage == AttributeUsage.Key)
					{
						tempDimAttribute.Usage = AttributeUsage.Regular;
						if (tempDimAttribute != rowNumDimAttribute)
						{
							tempDimAttribute.KeyColumns[0].NullProcessing = NullProcessing.Preserve;
							tempDimAttribute.AttributeRelationships.Clear();
							if (!rowNumDimAttribute.AttributeRelationships.Contains(tempDimAttribute.ID))
							{
								rowNumDimAttribute.AttributeRelationships.Add(tempDimAttribute.ID);
								rowNumDimAttribute.AttributeRelationships[tempDimAttribute.ID].OverrideBehavior = OverrideBehavior.Strong;
							}
							rowNumDimAttribute.AttributeRelationships[tempDimAttribute.ID].Cardinality = Cardinality.Many;
						}
					}
				}

				// Remove the unnecessary relationship 
				rowNumDimAttribute.AttributeRelationships.Remove(targetDimAttribute.ID);

				// For example, promoting Product.ProductKey replaces InternalRowNumber→ProductKey
				// (Many) with ProductKey→InternalRowNumber (One). Null keys then fail processing
				// rather than being kept.
				targetDimAttribute.Usage = AttributeUsage.Key;
				targetDimAttribute.KeyColumns[0].NullProcessing = NullProcessing.Error;
				targetDimAttribute.AttributeRelationships.Add(rowNumDimAttribute.ID);
				targetDimAttribute.AttributeRelationships[rowNumDimAttribute.ID].OverrideBehavior = OverrideBehavior.Strong;
				targetDimAttribute.AttributeRelationships[rowNumDimAttribute.ID].Cardinality = Cardinality.One;
				Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);
				Database.Dimensions[targetTable].Process(ProcessType.ProcessDefault);
			}

			// For example, "Rel from Sales_ProductKey to Product_ProductKey"; makeActive uses this
			// name to point the reference dimension at this relationship.
			string relationshipName = string.Format("Rel from {0}_{1} to {2}_{3}", sourceTable, sourceColumn, targetTable, targetColumn);

			// Add a single relationship between the two tables
			Relationship rel = Database.Dimensions[sourceTable].Relationships.Add(relationshipName);
			rel.FromRelationshipEnd.DimensionID = sourceTable;
			rel.FromRelationshipEnd.Attributes.Add(sourceColumn);
			rel.FromRelationshipEnd.Multiplicity = Multiplicity.Many;
			rel.FromRelationshipEnd.Role = string.Empty; // Only matters for Role Playing Dimensions which don't exist in Tabular
			rel.ToRelationshipEnd.DimensionID = targetTable;
			rel.ToRelationshipEnd.Attributes.Add(targetColumn);
			rel.ToRelationshipEnd.Multiplicity = Multiplicity.One;
			rel.ToRelationshipEnd.Role = string.Empty; // Only matters for Role Playing Dimensions which don't exist in Tabular

			Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

			// Process DimensionAttributes and Relationships
			Database.Dimensions[sourceTable].Process(ProcessType.ProcessDefault);
			Database.Dimensions[targetTable].Process(ProcessType.ProcessDefault);

			if (makeActive)
			{
				MeasureGroup mg = cb.MeasureGroups[sourceTable];
				// Measure group dimensions are looked up by cube dimension id, which is the table
				// name.
				if (!(mg.Dimensions.Contains(targetTable)))
				{
					MeasureGroupAttribute mgAttribute = new MeasureGroupAttribute(targetColumn);
					mgAttribute.Type = MeasureGroupAttributeType.Granularity;
					ReferenceMeasureGroupDimension refDim = new ReferenceMeasureGroupDimension();
					refDim.Attributes.Add(mgAttribute);
					refDim.CubeDimensionID = targetTable;
					refDim.IntermediateCubeDimensionID = sourceTable;
					refDim.IntermediateGranularityAttributeID = sourceColumn;
					refDim.Materialization = ReferenceDimensionMaterialization.Regular;
					refDim.RelationshipID = relationshipName;
					mg.Dimensions.Add(refDim);
					// Any validation error aborts the call with an AmoException that lists each
					// error's source, code and text. The relationship and the processed dimensions
					// stay saved.
					ValidationErrorCollection errors = new ValidationErrorCollection();
					refDim.Validate(errors, true);
					if (errors.Count > 0)
					{
						StringBuilder validationErrorMessages = new StringBuilder();
						foreach (ValidationError validationError in errors)
						{
							validationErrorMessages.AppendLine($"At {validationError.Source}: # {validationError.ErrorCode} : {validationError.FullErrorText}");
						}
						throw new AmoException(validationErrorMessages.ToString());
					}
					mg.Update(UpdateOptions.ExpandFull, UpdateMode.UpdateOrCreate);
				}
				else
				{
					// Switch if this is an existing relationship
					ReferenceMeasureGroupDimension refDim = (ReferenceMeasureGroupDimension) mg.Dimensions[targetTable];
					// The cast assumes the existing entry is a reference dimension. Only the
					// relationship and the intermediate attribute are switched; the granularity
					// attribute is left as it is.
					refDim.RelationshipID = relationshipName;
					refDim.IntermediateGranularityAttributeID = sourceColumn;
				}
				mg.Update(UpdateOptions.ExpandFull, UpdateMode.Default);
				mg.Process(ProcessType.ProcessFull);
			}
		}

		/// <summary>
		/// Like AddRelationship, but the target column is not promoted to key; instead its existing
		/// link from InternalRowNumber is set to One. When makeActive is true, the direct reference
		/// dimension is added along with indirect ones for every table reachable beyond the target.
		/// </summary>
		public void AddRelationship2(string sourceTable, string sourceColumn, string targetTable, string targetColumn, bool makeActive)
		{
			Cube cb = Database.Cubes[0];

			// Retrieve the Dimension objects to use
			Dimension sourceDim = Database.Dimensions[sourceTable];
			Dimension targetDim = Database.Dimensions[targetTable];

			// Retrieve the DimensionAttributes to use in the new Relationship
			DimensionAttribute sourceDimAttribute = sourceDim.Attributes[sourceColumn];
			DimensionAttribute targetDimAttribute = targetDim.Attributes[targetColumn];

			DimensionAttribute rowNumberDimAttribute = Database.Dimensions[targetTable].Attributes[rowNumberColumnName];
			var sourceMeasureGroup = cb.MeasureGroups[sourceTable];
			// This relies on the InternalRowNumber→column relationship that AddTable created for
			// every source column.
			rowNumberDimAttribute.AttributeRelationships[targetDimAttribute.ID].Cardinality = Cardinality.One;
			targetDimAttribute.KeyColumns[0].NullProcessing = NullProcessing.Error;
			string relationshipName = string.Format("Rel from {0}_{1} to {2}_{3}", sourceTable, sourceColumn, targetTable, targetColumn);

			// Source Dimension - Relationship - Target Dimension
			Relationship rel = sourceDim.Relationships.Add(relationshipName);
			rel.FromRelationshipEnd.DimensionID = sourceDim.ID;
			rel.FromRelationshipEnd.Attributes.Add(sourceDimAttribute.ID);
			rel.FromRelationshipEnd.Multiplicity = Multiplicity.Many;
			rel.FromRelationshipEnd.Role = string.Empty; // Only matters for Role Playing Dimensions which don't exist in Tabular
			rel.ToRelationshipEnd.DimensionID = targetDim.ID;
			rel.ToRelationshipEnd.Attributes.Add(targetDimAttribute.ID);
			rel.ToRelationshipEnd.Multiplicity = Multiplicity.One;
			rel.ToRelationshipEnd.Role = string.Empty; // Only matters for Role Playing Dimensions which don't exist in Tabular
			Database.Update(UpdateOptions.ExpandFull, UpdateMode.Default);
			Database.Dimensions[sourceTable].Process(ProcessType.ProcessDefault);
			Database.Dimensions[targetTable].Process(ProcessType.ProcessDefault);

			if (makeActive)
			{
				// Create a new Measure Group Dimension with Reference Fact Relationship with 'Materialization' = Regular
				if (!(sourceMeasureGroup.Dimensions.Contains(targetTable)))
				{
					ReferenceMeasureGroupDimension targetMeasureGroupDimension = new ReferenceMeasureGroupDimension();

					foreach (DimensionAttribute dimAttribute in targetDim.Attributes)
					{
						// Measure group attributes are created under attribute names, which match
						// ids for attributes created by AddTable.
						MeasureGroupAttribute targetMeasureGroupAttribute = new MeasureGroupAttribute(dimAttribute.Name);
						if (targetDimAttribute.Name == dimAttribute.Name)
						{
							targetMeasureGroupAttribute.Type = MeasureGroupAttributeType.Granularity;
						}
						targetMeasureGroupDimension.Attributes.Add(targetMeasureGroupAttribute);
					}

					targetMeasureGroupDimension.CubeDimensionID = targetDim.ID;
					targetMeasureGroupDimension.IntermediateCubeDimensionID = sourceDim.ID;
					targetMeasureGroupDimension.IntermediateGranularityAttributeID = sourceDimAttribute.ID;
					targetMeasureGroupDimension.Materialization = ReferenceDimensionMaterialization.Regular;
					targetMeasureGroupDimension.RelationshipID = relationshipName;
					sourceMeasureGroup.Dimensions.Add(targetMeasureGroupDimension);


					// Create new Measure Group Dimensions all the way down the chain of tables with 'Materialization' = Indirect
					List<Relationship> targetToFinalParentRelationships = new List<Relationship>();
					List<Dimension> chaseRelationships = new List<Dimension>();
					chaseRelationships.Add(Database.Dimensions[targetTable]);
					// This is a breadth-first walk over relationships. A table already in the
					// measure group or already reached is not queued again.
					while (chaseRelationships.Count() > 0)
					{
						// Only relationships defined on the dimension being visited are followed,
						// so the walk goes in the "from" to "to" direction. The source and target
						// tables are already in the measure group at this point, so they are never
						// queued.
						foreach (Relationship r in chaseRelationships[0].Relationships)
						{
							if (!sourceMeasureGroup.Dimensions.Contains(r.ToRelationshipEnd.DimensionID) && !targetToFinalParentRelationships.Any(listed => string.Equals(listed.ToRelationshipEnd.DimensionID, r.ToRelationshipEnd.DimensionID, StringComparison.OrdinalIgnoreCase)))
							{
								targetToFinalParentRelationships.Add(r);
								chaseRelationships.Add(Database.Dimensions[r.ToRelationshipEnd.DimensionID]);
							}
						}
						// The list works as a queue: new dimensions are appended and the head is
						// removed after it is scanned.
						chaseRelationships.RemoveAt(0);
					}

					// For example, with Sales→Product, Product→Category and Category→Department,
					// activating Sales→Product lists the other two relationships. Category is then
					// reached indirectly through Product, and Department through Category.
					foreach (Relationship rel2 in targetToFinalParentRelationships)
					{
						ReferenceMeasureGroupDimension indirectMeasureGroupDimension = new ReferenceMeasureGroupDimension();

						foreach (DimensionAttribute dimAttribute in Database.Dimensions[rel2.ToRelationshipEnd.DimensionID].Attributes)
						{
							MeasureGroupAttribute indirectMeasureGrpAttribute = new MeasureGroupAttribute(dimAttribute.Name);
							// The granularity attribute is the one at the "to" end of that
							// relationship. The intermediate table and its granularity attribute
							// are the relationship's "from" end.
							if (rel2.ToRelationshipEnd.Attributes[0].AttributeID == dimAttribute.Name)
							{
								indirectMeasureGrpAttribute.Type = MeasureGroupAttributeType.Granularity;
							}
							indirectMeasureGroupDimension.Attributes.Add(indirectMeasureGrpAttribute);
						}

						indirectMeasureGroupDimension.CubeDimensionID = rel2.ToRelationshipEnd.DimensionID;
						indirectMeasureGroupDimension.IntermediateCubeDimensionID = rel2.FromRelationshipEnd.DimensionID;
						indirectMeasureGroupDimension.IntermediateGranularityAttributeID = rel2.FromRelationshipEnd.Attributes[0].AttributeID;
						// Indirect materialization is used for tables reached through another
						// reference dimension; only the direct target gets Regular.
						indirectMeasureGroupDimension.Materialization = ReferenceDimensionMaterialization.Indirect;
						indirectMeasureGroupDimension.RelationshipID = rel2.ID;
						sourceMeasureGroup.Dimensions.Add(indirectMeasureGroupDimension);
					}

					// Validate the add...
					ValidationErrorCollection errors = new ValidationErrorCollection();
					// Only the direct reference dimension is passed to Validate here.
					targetMeasureGroupDimension.Validate(errors, true);
					if (errors.Count > 0)
					{
						StringBuilder validationErrorMessages = new StringBuilder();
						foreach (ValidationError validationError in errors)
						{
							validationErrorMessages.AppendLine($"At {validationError.Source}: # {validationError.ErrorCode} : {validationError.FullErrorText}");
						}
						throw new AmoException(validationErrorMessages.ToString());
					}
					sourceMeasureGroup.Update(UpdateOptions.ExpandFull, UpdateMode.UpdateOrCreate);
				}
				else
				{
					// If the relationship exists, modify it
					ReferenceMeasureGroupDimension refMeasureGroupDim = (ReferenceMeasureGroupDimension) sourceMeasureGroup.Dimensions[targetTable];
					// This branch changes only the relationship and the intermediate attribute of
					// the existing entry; it adds no indirect dimensions.
					refMeasureGroupDim.RelationshipID = relationshipName;
					refMeasureGroupDim.IntermediateGranularityAttributeID = sourceColumn;
				}

				sourceMeasureGroup.Update(UpdateOptions.ExpandFull, UpdateMode.Default);
				sourceMeasureGroup.Process(ProcessType.ProcessFull);
			}
		}
	}


}
