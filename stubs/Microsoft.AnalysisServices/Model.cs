// Stand-in for the AMO client library (Microsoft.AnalysisServices), which no package source here
// serves: only the types and members that the projects call, written from their callers, with an
// object model that the stand-in server in Server.cs stores as XML.
#region Using directives

using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Xml.Serialization;

#endregion

namespace Microsoft.AnalysisServices
{
	/// <summary>
	/// Any object of the model. Parent is the object whose collection holds it, so an object can
	/// find its database, cube or server.
	/// </summary>
	public abstract class ModelComponent
	{
		internal object Parent;

		// The string that the collections find the object by.
		internal virtual string Key { get => null; set { } }

		internal T Ancestor<T>() where T : class
		{
			for (object o = this; o != null; o = (o as ModelComponent)?.Parent)
				if (o is T found) return found;
			return null;
		}
	}

	public abstract class NamedComponent : ModelComponent
	{
		public string Name { get; set; }
		public string ID { get; set; }
		internal override string Key { get => ID; set => ID = value; }
	}

	/// <summary>An object that is sent to the server and processed there.</summary>
	public abstract class MajorObject : NamedComponent
	{
		public void Update() => Update(UpdateOptions.ExpandFull, UpdateMode.Default);

		// The stand-in server stores whole databases, so the whole database is sent.
		public void Update(UpdateOptions options, UpdateMode mode) => Server.Of(this).Alter(Ancestor<Database>());

		public void Process(ProcessType type) => Server.Of(this).Process(this, type);
	}

	/// <summary>
	/// Keeps its items in order and finds them by ID (GetByName and ContainsName by name), ignoring
	/// case as the server's names do.
	/// </summary>
	public class ModelCollection<T> : Collection<T> where T : ModelComponent
	{
		private readonly object owner;

		internal ModelCollection(object owner)
		{
			this.owner = owner;
		}

		public T this[string key] => Find(i => i.Key, key) ?? throw new AmoException($"'{key}' is not in the collection.");

		public bool Contains(string key) => Find(i => i.Key, key) != null;

		public bool Remove(string key) => Remove(Find(i => i.Key, key));

		public bool ContainsName(string name) => Find(i => (i as NamedComponent)?.Name, name) != null;

		public T GetByName(string name) => Find(i => (i as NamedComponent)?.Name, name) ?? throw new AmoException($"No object is named '{name}'.");

		public T Add(string name) => Add(name, name);

		public T AddNew(string name) => Add(name, name);

		public T Add(string name, string id)
		{
			T item = (T) Activator.CreateInstance(typeof(T), true);
			item.Key = id;
			if (item is NamedComponent named) named.Name = name;
			Add(item);
			return item;
		}

		protected override void InsertItem(int index, T item)
		{
			item.Parent = owner;
			base.InsertItem(index, item);
		}

		private T Find(Func<T, string> keyOf, string key) => Items.FirstOrDefault(i => string.Equals(keyOf(i), key, StringComparison.OrdinalIgnoreCase));
	}

	public class Database : MajorObject
	{
		public Database()
		{
			DataSources = new ModelCollection<DataSource>(this);
			DataSourceViews = new ModelCollection<DataSourceView>(this);
			Cubes = new ModelCollection<Cube>(this);
			Dimensions = new ModelCollection<Dimension>(this);
		}

		public Database(string name) : this()
		{
			Name = ID = name;
		}

		public StorageEngineUsed StorageEngineUsed { get; set; }
		public int Language { get; set; }
		public string Collation { get; set; }
		public ModelCollection<DataSource> DataSources { get; }
		public ModelCollection<DataSourceView> DataSourceViews { get; }
		public ModelCollection<Cube> Cubes { get; }
		public ModelCollection<Dimension> Dimensions { get; }

		/// <summary>
		/// The options argument is ignored: the database's file is deleted and the object leaves
		/// Databases. AMO passes the options to the server, where they govern what happens to
		/// objects that depend on the dropped one.
		/// </summary>
		public void Drop(DropOptions options) => Server.Of(this).Drop(this);
	}

	public class DataSource : MajorObject
	{
		public string ConnectionString { get; set; }
		public ImpersonationInfo ImpersonationInfo { get; set; }
	}

	public class ImpersonationInfo
	{
		public ImpersonationInfo() { }

		public ImpersonationInfo(ImpersonationMode impersonationMode)
		{
			ImpersonationMode = impersonationMode;
		}

		public ImpersonationMode ImpersonationMode { get; set; }
	}

	public class DataSourceView : MajorObject
	{
		public string DataSourceID { get; set; }
		public DataSource DataSource => Ancestor<Database>().DataSources[DataSourceID];
		public DataSet Schema { get; set; }
	}

	public class Cube : MajorObject
	{
		public Cube()
		{
			MdxScripts = new ModelCollection<MdxScript>(this);
			Dimensions = new ModelCollection<CubeDimension>(this);
			MeasureGroups = new ModelCollection<MeasureGroup>(this);
		}

		public Binding Source { get; set; }
		public StorageMode StorageMode { get; set; }
		public int Language { get; set; }
		public string Collation { get; set; }
		public ModelCollection<MdxScript> MdxScripts { get; }
		public ModelCollection<CubeDimension> Dimensions { get; }
		public ModelCollection<MeasureGroup> MeasureGroups { get; }
	}

	/// <summary>A database dimension used by a cube, under the dimension's ID.</summary>
	public class CubeDimension : NamedComponent { }

	public class MdxScript : NamedComponent
	{
		public MdxScript()
		{
			Commands = new ModelCollection<Command>(this);
			CalculationProperties = new ModelCollection<CalculationProperty>(this);
		}

		public ModelCollection<Command> Commands { get; }
		public ModelCollection<CalculationProperty> CalculationProperties { get; }
	}

	public class Command : ModelComponent
	{
		public Command() { }

		public Command(string text)
		{
			Text = text;
		}

		public string Text { get; set; }
	}

	public class CalculationProperty : ModelComponent
	{
		public CalculationProperty() { }

		public CalculationProperty(string calculationReference, CalculationType calculationType)
		{
			CalculationReference = calculationReference;
			CalculationType = calculationType;
		}

		public string CalculationReference { get; set; }
		public CalculationType CalculationType { get; set; }
		public string FormatString { get; set; }
		public bool Visible { get; set; }
	}

	public class Dimension : MajorObject
	{
		public Dimension()
		{
			Attributes = new ModelCollection<DimensionAttribute>(this);
			Relationships = new ModelCollection<Relationship>(this);
		}

		public Binding Source { get; set; }
		public DimensionStorageMode StorageMode { get; set; }
		public UnknownMemberBehavior UnknownMember { get; set; }
		public string UnknownMemberName { get; set; }
		public ErrorConfiguration ErrorConfiguration { get; set; }
		public int Language { get; set; }
		public string Collation { get; set; }
		public ProactiveCaching ProactiveCaching { get; set; }
		public ModelCollection<DimensionAttribute> Attributes { get; }
		public DimensionAttribute KeyAttribute => Attributes.FirstOrDefault(a => a.Usage == AttributeUsage.Key);
		public ModelCollection<Relationship> Relationships { get; }
	}

	public class ErrorConfiguration
	{
		public ErrorOption KeyNotFound { get; set; }
		public ErrorOption KeyDuplicate { get; set; }
		public ErrorOption NullKeyNotAllowed { get; set; }
	}

	public class ProactiveCaching
	{
		public TimeSpan SilenceInterval { get; set; }
		public TimeSpan Latency { get; set; }
		public TimeSpan SilenceOverrideInterval { get; set; }
		public TimeSpan ForceRebuildInterval { get; set; }
		public Binding Source { get; set; }
	}

	public class DimensionAttribute : NamedComponent
	{
		public DimensionAttribute()
		{
			KeyColumns = new ModelCollection<DataItem>(this);
			AttributeRelationships = new ModelCollection<AttributeRelationship>(this);
		}

		public AttributeType Type { get; set; }
		public AttributeUsage Usage { get; set; }
		public bool KeyUniquenessGuarantee { get; set; }
		public ModelCollection<DataItem> KeyColumns { get; }
		public DataItem NameColumn { get; set; }
		public OrderBy OrderBy { get; set; }
		public bool AttributeHierarchyVisible { get; set; } = true;
		public ModelCollection<AttributeRelationship> AttributeRelationships { get; }
	}

	/// <summary>Relates the attribute that holds it to the attribute named by AttributeID.</summary>
	public class AttributeRelationship : ModelComponent
	{
		public string AttributeID { get; set; }
		public Cardinality Cardinality { get; set; }
		public OverrideBehavior OverrideBehavior { get; set; }
		internal override string Key { get => AttributeID; set => AttributeID = value; }
	}

	public class DataItem : ModelComponent
	{
		public DataItem() { }

		public DataItem(Binding source)
		{
			Source = source;
		}

		public DataItem(string tableId, string columnId, OleDbType dataType) : this(new ColumnBinding(tableId, columnId))
		{
			DataType = dataType;
		}

		public OleDbType DataType { get; set; }
		public int DataSize { get; set; }
		public NullProcessing NullProcessing { get; set; }
		public Binding Source { get; set; }
		public InvalidXmlCharacters InvalidXmlCharacters { get; set; }
	}

	#region Bindings

	[XmlInclude(typeof(DataSourceViewBinding)), XmlInclude(typeof(RowNumberBinding)), XmlInclude(typeof(ColumnBinding)), XmlInclude(typeof(ExpressionBinding))]
	[XmlInclude(typeof(RowBinding)), XmlInclude(typeof(QueryBinding)), XmlInclude(typeof(ProactiveCachingInheritedBinding))]
	public abstract class Binding { }

	public class DataSourceViewBinding : Binding
	{
		public DataSourceViewBinding() { }

		public DataSourceViewBinding(string dataSourceViewId)
		{
			DataSourceViewID = dataSourceViewId;
		}

		public string DataSourceViewID { get; set; }
	}

	public class RowNumberBinding : Binding { }

	public class ColumnBinding : Binding
	{
		public ColumnBinding() { }

		public ColumnBinding(string tableId, string columnId)
		{
			TableID = tableId;
			ColumnID = columnId;
		}

		public string TableID { get; set; }
		public string ColumnID { get; set; }
	}

	public class ExpressionBinding : Binding
	{
		public ExpressionBinding() { }

		public ExpressionBinding(string expression)
		{
			Expression = expression;
		}

		public string Expression { get; set; }
	}

	public class RowBinding : Binding
	{
		public RowBinding() { }

		public RowBinding(string tableId)
		{
			TableID = tableId;
		}

		public string TableID { get; set; }
	}

	public class QueryBinding : Binding
	{
		public QueryBinding() { }

		public QueryBinding(string dataSourceId, string queryDefinition)
		{
			DataSourceID = dataSourceId;
			QueryDefinition = queryDefinition;
		}

		public string DataSourceID { get; set; }
		public string QueryDefinition { get; set; }
	}

	public class ProactiveCachingInheritedBinding : Binding { }

	#endregion

	#region Measure groups

	public class MeasureGroup : MajorObject
	{
		public MeasureGroup()
		{
			Dimensions = new ModelCollection<MeasureGroupDimension>(this);
			Measures = new ModelCollection<Measure>(this);
			Partitions = new ModelCollection<Partition>(this);
		}

		public StorageMode StorageMode { get; set; }
		public ProcessingMode ProcessingMode { get; set; }
		public ModelCollection<MeasureGroupDimension> Dimensions { get; }
		public ModelCollection<Measure> Measures { get; }
		public ModelCollection<Partition> Partitions { get; }
	}

	/// <summary>A cube dimension as a measure group uses it, found by CubeDimensionID.</summary>
	[XmlInclude(typeof(DegenerateMeasureGroupDimension)), XmlInclude(typeof(ReferenceMeasureGroupDimension))]
	public abstract class MeasureGroupDimension : ModelComponent
	{
		public string CubeDimensionID { get; set; }
		internal override string Key { get => CubeDimensionID; set => CubeDimensionID = value; }

		/// <summary>
		/// This stub checks only that the cube holds CubeDimensionID, whereas AMO's validation of a
		/// measure group dimension applies further rules.
		/// </summary>
		public virtual void Validate(ValidationErrorCollection errors, bool includeDetailedErrors)
		{
			Check(errors, Ancestor<Cube>().Dimensions.Contains(CubeDimensionID), "CubeDimensionNotFound", $"The cube has no dimension '{CubeDimensionID}'.");
		}

		internal void Check(ValidationErrorCollection errors, bool valid, string errorCode, string text)
		{
			if (!valid) errors.Add(new ValidationError { Source = $"{Ancestor<MeasureGroup>().Name}[{CubeDimensionID}]", ErrorCode = errorCode, FullErrorText = text });
		}
	}

	public class RegularMeasureGroupDimension : MeasureGroupDimension
	{
		public RegularMeasureGroupDimension()
		{
			Attributes = new ModelCollection<MeasureGroupAttribute>(this);
		}

		public ModelCollection<MeasureGroupAttribute> Attributes { get; }
	}

	/// <summary>The measure group's own table as a dimension of it.</summary>
	public class DegenerateMeasureGroupDimension : RegularMeasureGroupDimension
	{
		public DegenerateMeasureGroupDimension() { }

		public DegenerateMeasureGroupDimension(string cubeDimensionId)
		{
			CubeDimensionID = cubeDimensionId;
		}

		public StorageSharingMode ShareDimensionStorage { get; set; }
	}

	/// <summary>A dimension reached from the measure group through a relationship of an intermediate dimension.</summary>
	public class ReferenceMeasureGroupDimension : RegularMeasureGroupDimension
	{
		public string IntermediateCubeDimensionID { get; set; }
		public string IntermediateGranularityAttributeID { get; set; }
		public ReferenceDimensionMaterialization Materialization { get; set; }
		public string RelationshipID { get; set; }

		public override void Validate(ValidationErrorCollection errors, bool includeDetailedErrors)
		{
			base.Validate(errors, includeDetailedErrors);
			Cube cube = Ancestor<Cube>();
			Database database = Ancestor<Database>();
			Check(errors, cube.Dimensions.Contains(IntermediateCubeDimensionID), "IntermediateDimensionNotFound", $"The cube has no intermediate dimension '{IntermediateCubeDimensionID}'.");
			if (database.Dimensions.Contains(IntermediateCubeDimensionID))
			{
				Dimension intermediate = database.Dimensions[IntermediateCubeDimensionID];
				Check(errors, intermediate.Attributes.Contains(IntermediateGranularityAttributeID), "IntermediateGranularityAttributeNotFound", $"The dimension '{intermediate.ID}' has no attribute '{IntermediateGranularityAttributeID}'.");
				Check(errors, intermediate.Relationships.Contains(RelationshipID), "RelationshipNotFound", $"The dimension '{intermediate.ID}' has no relationship '{RelationshipID}'.");
			}
			var granularity = Attributes.Where(a => a.Type == MeasureGroupAttributeType.Granularity).ToList();
			bool held = granularity.Count == 1 && database.Dimensions.Contains(CubeDimensionID) && database.Dimensions[CubeDimensionID].Attributes.Contains(granularity[0].AttributeID);
			Check(errors, held, "GranularityAttributeNotFound", $"The dimension '{CubeDimensionID}' must hold exactly one granularity attribute of the measure group dimension.");
		}
	}

	public class MeasureGroupAttribute : ModelComponent
	{
		public MeasureGroupAttribute()
		{
			KeyColumns = new ModelCollection<DataItem>(this);
		}

		public MeasureGroupAttribute(string attributeId) : this()
		{
			AttributeID = attributeId;
		}

		public string AttributeID { get; set; }
		public MeasureGroupAttributeType Type { get; set; }
		public ModelCollection<DataItem> KeyColumns { get; }
	}

	public class Measure : NamedComponent
	{
		public AggregationFunction AggregateFunction { get; set; }
		public MeasureDataType DataType { get; set; }
		public DataItem Source { get; set; }
	}

	public class Partition : NamedComponent
	{
		public Partition() { }

		public Partition(string name, string id)
		{
			Name = name;
			ID = id;
		}

		public StorageMode StorageMode { get; set; }
		public ProcessingMode ProcessingMode { get; set; }
		public Binding Source { get; set; }
	}

	#endregion

	#region Relationships

	public class Relationship : NamedComponent
	{
		public RelationshipEnd FromRelationshipEnd { get; set; } = new RelationshipEnd();
		public RelationshipEnd ToRelationshipEnd { get; set; } = new RelationshipEnd();
	}

	public class RelationshipEnd : ModelComponent
	{
		public RelationshipEnd()
		{
			Attributes = new ModelCollection<RelationshipEndAttribute>(this);
		}

		public string DimensionID { get; set; }
		public ModelCollection<RelationshipEndAttribute> Attributes { get; }
		public Multiplicity Multiplicity { get; set; }
		public string Role { get; set; }
	}

	public class RelationshipEndAttribute : ModelComponent
	{
		public string AttributeID { get; set; }
		internal override string Key { get => AttributeID; set => AttributeID = value; }
	}

	#endregion

	#region Validation and errors

	public class ValidationErrorCollection : Collection<ValidationError> { }

	public class ValidationError
	{
		public string Source { get; set; }
		public string ErrorCode { get; set; }
		public string FullErrorText { get; set; }
	}

	public class AmoException : Exception
	{
		public AmoException(string message) : base(message) { }
	}

	#endregion

	public static class OleDbTypeConverter
	{
		/// <summary>The OLE DB type that a tabular model stores for a column of the given .NET type.</summary>
		public static OleDbType GetRestrictedOleDbType(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Boolean: return OleDbType.Boolean;
				case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
				case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: return OleDbType.BigInt;
				case TypeCode.Single: case TypeCode.Double: return OleDbType.Double;
				case TypeCode.Decimal: return OleDbType.Currency;
				case TypeCode.DateTime: return OleDbType.Date;
				default: return type == typeof(byte[]) ? OleDbType.Binary : OleDbType.WChar;
			}
		}
	}
}
