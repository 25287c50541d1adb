/*
 * Result records that the queries fill and hand back, each deriving from QueryResult. Text fields
 * start as string.Empty, and fields the database may leave empty are nullable or NaN. A reader
 * therefore never meets a null string but must check the value types. OrderStep links to its
 * successors through a list of OrderStepFlow entries, which together describe the operation flow
 * of an order.
 */
namespace AnalyseToolQueryExtension.Objects
{
    using System.Collections.Generic;
    using System;

    public class MamaInfo : QueryResult
    {
        /// <summary>
        /// An unfilled lock shows as an empty LockId and LockComment, which a reader cannot tell
        /// apart from a stored empty text.
        /// </summary>
        public string UnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string LockId { get; set; } = string.Empty;
        public string LockComment { get; set; } = string.Empty;
    }

    public class BuildInfo : QueryResult
    {
        /// <summary>
        /// Starts as BuildType.None, so a row whose kind was never set stays distinct from Part and
        /// Semi.
        /// </summary>
        public BuildType Type { get; set; } = BuildType.None;
        public string UnitId { get; set; } = string.Empty;
        public string UnitIdType { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        #region Nullable Values

        /// <summary>
        /// Null stands for no value, so code comparing these dates must handle null first; a lifted
        /// comparison with null gives false.
        /// </summary>
        public DateTime? Created { get; set; } = null;
        public DateTime? Removed { get; set; } = null;
        public DateTime? Updated { get; set; } = null;

        #endregion
    }

    public class EvaTestRunInfo : QueryResult
    {
        public string Sequence { get; set; } = string.Empty;
        public string SubSequence { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// NaN when the database value is null.
        /// </summary>
        public float Value { get; set; } = float.NaN;
        /// <summary>
        /// The limits default to NaN like Value, and every comparison with NaN is false. A check
        /// such as Value &lt; MinValue therefore fails quietly when a limit is missing: 3.2 &lt;
        /// NaN gives false.
        /// </summary>
        public float MinValue { get; set; } = float.NaN;
        public float MaxValue { get; set; } = float.NaN;
        /// <summary>
        /// Stays UnitResult.None (0) unless set.
        /// </summary>
        public UnitResult Result { get; set; } = UnitResult.None;
        public string ValueType { get; set; } = string.Empty;
        public string Attribute { get; set; } = string.Empty;
        public string TextInfo { get; set; } = string.Empty;
    }

    public class ProductAnalyzeInfo : QueryResult
    {
        public string RecordUser { get; set; } = string.Empty;
        /// <summary>
        /// Each date is null until set, independently of the other.
        /// </summary>
        public DateTime? RecordDate { get; set; } = null;
        public string RecordStation { get; set; } = string.Empty;
        public string RecordFault { get; set; } = string.Empty;
        public string RecordStatus { get; set; } = string.Empty;
        public string AnalyzeUser { get; set; } = string.Empty;
        public DateTime? AnalyzeDate { get; set; } = null;
        public string AnalyzeStatus { get; set; } = string.Empty;
        public string AnalyzeState { get; set; } = string.Empty;
        public string AnalyzeDescription { get; set; } = string.Empty;
    }

    public class OrderInfo : QueryResult
    {
        public string Job { get; set; } = string.Empty;
        public string JobType { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string MaterialType { get; set; } = string.Empty;
        public string MaterialGroup { get; set; } = string.Empty;
        public string MaterialVersion { get; set; } = string.Empty;
        public string PPlan { get; set; } = string.Empty;
        public string PPlanVersion { get; set; } = string.Empty;
        /// <summary>
        /// A plain bool, so false is both the default and a stored false, unlike the nullable
        /// fields below.
        /// </summary>
        public bool PPlanComplete { get; set; } = false;
        public string ProductionArea { get; set; } = string.Empty;
        public string Priority { get; set; } = string.Empty;
        public string UserComment { get; set; } = string.Empty;
        public string UserStringId { get; set; } = string.Empty;
        public string LockId { get; set; } = string.Empty;

        #region Nullable Values

        public DateTime? PPlanReleased { get; set; } = null;
        public DateTime? HistoryUpdated { get; set; } = null;
        public DateTime? Terminated { get; set; } = null;
        public DateTime? CreationComplete { get; set; } = null;
        public DateTime? TargetStart { get; set; } = null;
        public DateTime? TargetEnd { get; set; } = null;
        public DateTime? ProcessStart { get; set; } = null;
        public DateTime? ProcessEnd { get; set; } = null;
        public DateTime? Created { get; set; } = null;
        public DateTime? Updated { get; set; } = null;
        /// <summary>
        /// Quantities are int? so that zero stays distinct from missing. Lifted arithmetic
        /// propagates null: QtyYield 10 with QtyLoss null makes QtyYield + QtyLoss null, not 10.
        /// </summary>
        public int? QtyTotal { get; set; } = null;
        public int? QtyStarted { get; set; } = null;
        public int? QtyYield { get; set; } = null;
        public int? QtyLoss { get; set; } = null;
        public int? QtyRemoved { get; set; } = null;
        public int? QtyReceived { get; set; } = null;
        public int? QtyYieldTotal { get; set; } = null;
        public int? QtyYieldTarget { get; set; } = null;

        #endregion
    }

    public class OrderStep : QueryResult
    {
        public string Job { get; set; } = string.Empty;
        public string ProcessPlan { get; set; } = string.Empty;
        public string ProcessGroup { get; set; } = string.Empty;
        public string StepName { get; set; } = string.Empty;
        public string StepId { get; set; } = string.Empty;
        public string StepDescription { get; set; } = string.Empty;
        public bool IsOptionalStep { get; set; } = false;
        public string Equipment { get; set; } = string.Empty;
        public string UserStringId { get; set; } = string.Empty;
        public string LockId { get; set; } = string.Empty;
        public string AttachId { get; set; } = string.Empty;

        #region Nullable Values

        /// <summary>
        /// Null until set; a null StepIndex prints as nothing in string interpolation.
        /// </summary>
        public int? StepIndex { get; set; } = null;
        public int? RepeatCounter { get; set; } = null;
        public int? SubsetCounter { get; set; } = null;
        public DateTime? ProcessStart { get; set; } = null;
        public DateTime? ProcessEnd { get; set; } = null;
        public int? QtyYield { get; set; } = null;
        public int? QtyCheckIn { get; set; } = null;
        public int? QtyProcessStart { get; set; } = null;
        public int? QtyProcessEnd { get; set; } = null;
        public int? QtyLoss { get; set; } = null;
        public int? QtyFail { get; set; } = null;
        public int? QtyStartTotal { get; set; } = null;
        public int? QtyYieldTotal { get; set; } = null;
        public DateTime? Created { get; set; } = null;
        public DateTime? Updated { get; set; } = null;

        #endregion

        /// <summary>
        /// Starts empty, not null: GetOrderOperationFlow adds each successor with ?.Flow?.Add.
        /// </summary>
        public List<OrderStepFlow> Flow { get; set; } = new List<OrderStepFlow>();
    }

    public class OrderStepFlow : QueryResult
    {
        /// <summary>
        /// Both ends start at -1 and FlowType at None, so an entry nobody filled is recognisable by
        /// these values.
        /// </summary>
        public int CurrentStep { get; set; } = -1;
        public int NextStep { get; set; } = -1;
        public OrderStepFlowType FlowType { get; set; } = OrderStepFlowType.None;
    }
}
