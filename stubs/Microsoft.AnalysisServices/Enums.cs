// Stand-in for the AMO client library: its enumerations, with the values that the projects use
// (and the default of an attribute's or data item's setting that they leave unset).
namespace Microsoft.AnalysisServices
{
	public enum ProcessType { ProcessDefault, ProcessFull, ProcessData, ProcessRecalc }
	public enum UpdateOptions { ExpandFull }
	public enum UpdateMode { Default, UpdateOrCreate }
	public enum DropOptions { AlterOrDeleteDependents }
	public enum StorageEngineUsed { InMemory }
	public enum ImpersonationMode { ImpersonateServiceAccount }
	public enum StorageMode { InMemory }
	public enum DimensionStorageMode { InMemory }
	public enum UnknownMemberBehavior { AutomaticNull }
	public enum ErrorOption { ConvertToUnknown, IgnoreError }
	public enum AttributeType { Regular, RowNumber }
	public enum AttributeUsage { Regular, Key }
	public enum NullProcessing { Automatic, Preserve, Error, ZeroOrBlank }
	public enum OrderBy { Key }
	public enum Cardinality { Many, One }
	public enum OverrideBehavior { Strong }
	public enum ProcessingMode { Regular }
	public enum StorageSharingMode { Shareable }
	public enum MeasureGroupAttributeType { Regular, Granularity }
	public enum InvalidXmlCharacters { Preserve, Remove }
	public enum AggregationFunction { Count }
	public enum MeasureDataType { BigInt }
	public enum CalculationType { Member }
	public enum Multiplicity { Many, One }
	public enum ReferenceDimensionMaterialization { Indirect, Regular }
}
