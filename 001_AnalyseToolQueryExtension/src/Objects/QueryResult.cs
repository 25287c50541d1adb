/*
 * Defines the result objects that queries fill. A QueryResult base holds session and pool
 * identifiers, a name and timing. Derived classes hold strings, units, carriers, locks, WIP rows,
 * test runs and generic lists. Timing starts when an object is constructed and ends when
 * SetEndTime is called. UnitInfo gathers several of the other types as nested objects and lists,
 * which stay null until filled. Dates and counts are nullable, so a missing value stays distinct
 * from a default one.
 */
namespace AnalyseToolQueryExtension.Objects
{
    using System.Data.SqlClient;
    using System.Collections.Generic;
    using System;


    // Base result type
    public class QueryResult
    {
        public string SessionId { get; set; }
        public string PoolEntry { get; set; }
        /// <summary>
        /// nameof(GetType) is the constant "GetType", not the runtime type name, so every instance
        /// starts with that Name until it is set.
        /// </summary>
        public string Name { get; set; } = nameof(GetType);
        /// <summary>
        /// Set at construction, so a measured time covers everything from object creation to
        /// SetEndTime.
        /// </summary>
        public DateTime? StartTime { get; set; } = DateTime.Now;
        public DateTime? EndTime { get; set; } = null;
        /// <summary>
        /// Calling it again moves the end time forward.
        /// </summary>
        public void SetEndTime() => EndTime = DateTime.Now;
        /// <summary>
        /// Returns 0 while either time is null, for example before SetEndTime. Otherwise it gives
        /// end minus start in milliseconds; a start of 10:00:00.000 and an end of 10:00:01.250 give
        /// 1250.
        /// </summary>
        public double GetMs => StartTime != null && EndTime != null ? (EndTime - StartTime).Value.TotalMilliseconds : 0;
    }

    // String result wrapper
    public class StringResult : QueryResult
    {
        /// <summary>
        /// The setter stores the ToString of any object and turns null into an empty string. The
        /// getter never returns null, even when Value itself was set to null.
        /// </summary>
        public object RawValue
        {
            get => Value ?? string.Empty;
            set => Value = value?.ToString() ?? string.Empty;
        }

        public string Value { get; set; } = string.Empty;
        
        public StringResult()
        {
        }

        /// <summary>
        /// A null argument is stored as null. ToString then returns null, while RawValue still
        /// returns an empty string.
        /// </summary>
        public StringResult(string value) => Value = value;

        public override string ToString() => Value;
    }

    /// <summary>
    /// A unit together with its related records. Every nested object and list is null until a query
    /// fills it, so callers must check for null before use.
    /// </summary>
    public class UnitInfo : QueryResult
    {
        public string UnitId { get; set; } = string.Empty;
        public string BeforeUnitId { get; set; } = string.Empty;
        public string AfterUnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Order { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public CarrierSubUnitInfo CarrierUnitInfo { get; set; } = null;
        public UnitLocation Location { get; set; } = UnitLocation.None;
        public LockInfo LockInfo { get; set; } = null;
        public MamaInfo MamaInfo { get; set; } = null;
        public WipInfo WipInfo { get; set; } = null;
        /// <summary>
        /// These lists start as null, not empty, so iterating them unchecked throws.
        /// </summary>
        public List<EvaInfo> EvaInfo { get; set; } = null;
        public List<BuildInfo> BuildInfos { get; set; } = null;
        public List<ProductAnalyzeInfo> ProductAnalyzeInfo { get; set; } = null;
    }

    /// <summary>
    /// A unit's position on a carrier, with creation and deletion times.
    /// </summary>
    public class CarrierSubUnitInfo : QueryResult
    {
        public string UnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string CarrierId { get; set; } = string.Empty;
        public string CarrierIdType { get; set; } = string.Empty;
        public string Position { get; set; } = string.Empty;

        #region Nullable Values

        private DateTime? _Created = null;
        private DateTime? _Deleted = null;

        public DateTime? Created
        {
            get => _Created;
            set => _Created = value;
        }

        public DateTime? Deleted
        {
            get => _Deleted;
            set => _Deleted = value;
        }

        #endregion

        /// <summary>
        /// Joins selected fields with " | ". UnitIdType and CarrierIdType are left out, and null
        /// dates render as empty text.
        /// </summary>
        public override string ToString() =>
            $"{UnitId} | {CarrierId} | {CarrierIdType} | {Position} | {Created} | {Deleted}";
    }

    public class CarrierInfo : QueryResult
    {
        public string CarrierId { get; set; } = string.Empty;
        public string CarrierIdType { get; set; } = string.Empty;
        public string CarrierType { get; set; } = string.Empty;
        public string LockId { get; set; } = string.Empty;
        /// <summary>
        /// Set separately from the Deleted date. Nothing here keeps the two in step.
        /// </summary>
        public bool HasDeleted { get; set; } = false;
        
        /// <summary>
        /// True when CarrierType contains MAGAZINE, COUNTER or BOX in any case. For example,
        /// "Small_Box" gives true, and a null or empty type gives false.
        /// </summary>
        public bool IsTemporary
        {
            get
            {
                return !string.IsNullOrEmpty(CarrierType) &&
                       (CarrierType.ToUpper().Contains("MAGAZINE") ||
                        CarrierType.ToUpper().Contains("COUNTER") ||
                        CarrierType.ToUpper().Contains("BOX"));
            }
        }

        #region Nullable Values

        private DateTime? _Created = null;
        private DateTime? _Deleted = null;
        /// <summary>
        /// Capacities and use count are nullable, so an unknown value is not read as 0.
        /// </summary>
        private int? _MaxCapacity = null;
        private int? _ActualCapacity = null;
        private int? _UseCount = null;

        public DateTime? Created
        {
            get => _Created;
            set => _Created = value;
        }

        public DateTime? Deleted
        {
            get => _Deleted;
            set => _Deleted = value;
        }

        public int? MaxCapacity
        {
            get => _MaxCapacity;
            set => _MaxCapacity = value;
        }

        public int? ActualCapacity
        {
            get => _ActualCapacity;
            set => _ActualCapacity = value;
        }

        public int? UseCount
        {
            get => _UseCount;
            set => _UseCount = value;
        }

        #endregion

        public string ShortDescription { get; set; } = string.Empty;
        public string LongDescription { get; set; } = string.Empty;
        public string LocationId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string SupplierId { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string Position { get; set; } = string.Empty;

        /// <summary>
        /// Only the identifiers and the two dates appear in this text form.
        /// </summary>
        public override string ToString() =>
            $"{CarrierId} | {CarrierIdType} | {Created} | {Deleted}";
    }

    public class LockInfo : QueryResult
    {
        public string LockId { get; set; } = string.Empty;
        public string Order { get; set; } = string.Empty;
        public string LockFrom { get; set; } = string.Empty;
        public string LockComment { get; set; } = string.Empty;
        public string LockOperator { get; set; } = string.Empty;

        #region Nullable Values

        private DateTime? _LockCreated = null;
        private DateTime? _LockDeleted = null;

        public DateTime? LockCreated
        {
            get => _LockCreated;
            set => _LockCreated = value;
        }

        public DateTime? LockDeleted
        {
            get => _LockDeleted;
            set => _LockDeleted = value;
        }

        #endregion

        public string UnlockComment { get; set; } = string.Empty;
        public string UnlockOperator { get; set; } = string.Empty;

        /// <summary>
        /// The returned text keeps a trailing space after UnlockOperator.
        /// </summary>
        public override string ToString() =>
            $"{LockFrom} | {LockComment} | {LockOperator} | {LockCreated} | {LockDeleted} | {UnlockComment} | {UnlockOperator} ";
    }

    /// <summary>
    /// A work-in-progress record for a unit within an order. IsHistory and Result are kept
    /// alongside the station and process fields.
    /// </summary>
    public class WipInfo : QueryResult
    {
        public string Order { get; set; } = string.Empty;

        #region Nullable Values

        private DateTime? _OrderTerminated = null;

        public DateTime? OrderTerminated
        {
            get => _OrderTerminated;
            set => _OrderTerminated = value;
        }

        #endregion

        public string OrderLockId { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string LockId { get; set; } = string.Empty;
        public string SubsetId { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Process { get; set; } = string.Empty;
        public string Equipment { get; set; } = string.Empty;
        public string Station { get; set; } = string.Empty;
        public string StationDescription { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to None, the same value Converters returns for unrecognised text.
        /// </summary>
        public UnitResult Result { get; set; } = UnitResult.None;
        public bool IsHistory { get; set; } = false;

        #region Nullable Values

        private DateTime? _Created = null;
        private DateTime? _Updated = null;

        public DateTime? Created
        {
            get => _Created;
            set => _Created = value;
        }

        public DateTime? Updated
        {
            get => _Updated;
            set => _Updated = value;
        }

        #endregion

        public override string ToString() =>
            $"{Order} | {UnitId} | {UnitIdType} | {LockId} | {SubsetId} | {Material} | {Process} | {Equipment} | {Station} | {StationDescription} | {Result}";
    }

    /// <summary>
    /// A test run record for a unit, with the plan, station and software that produced it.
    /// </summary>
    public class EvaInfo : QueryResult
    {
        public string UnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public UnitResult Result { get; set; } = UnitResult.None;

        #region Nullable Values

        private DateTime? _RunDate = null;

        public DateTime? RunDate
        {
            get => _RunDate;
            set => _RunDate = value;
        }

        #endregion

        public string TestPlan { get; set; } = string.Empty;
        public string TestPlanVersion { get; set; } = string.Empty;
        public string Station { get; set; } = string.Empty;
        public string TestSoftware { get; set; } = string.Empty;
        public string TestSoftwareVersion { get; set; } = string.Empty;
        public string TestSoftwareType { get; set; } = string.Empty;
        public string Order { get; set; } = string.Empty;
        public string RunKey { get; set; } = string.Empty;
        /// <summary>
        /// RunKey and RunSeq are held as strings, so no numeric ordering is implied.
        /// </summary>
        public string RunSeq { get; set; } = string.Empty;
        
        /// <summary>
        /// Null until filled, like the lists on UnitInfo.
        /// </summary>
        public List<EvaTestRunInfo> FailRuns { get; set; } = null;

        public override string ToString() =>
            $"{UnitIdType} | {Material} | {Result} | {RunDate} | {TestPlan} | {TestPlanVersion} | {Station} | {RunKey} | {RunSeq}";
    }
    
    /// <summary>
    /// A generic list result. ToString joins each element's ToString with ", ", so Values [1, 2, 3]
    /// gives "1, 2, 3" and an empty list gives "".
    /// </summary>
    public class ArrayResult<T> : QueryResult
    {
        public List<T> Values { get; set; } = new List<T>();

        public override string ToString() => string.Join(", ", Values);
    }

}
