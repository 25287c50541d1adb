/*
 * Enumerations and an empty options class shared by the query extension: which database to use, a
 * unit's test result, where a unit sits, and build and step-flow kinds.
 */
using System;

namespace AnalyseToolQueryExtension.Objects
{
    public enum ConnectionType
    {
        MesDataBase,
        ProductAnalyseDataBase
    }

    public enum UnitResult
    {
        None = 0,
        Pass = 1,
        Fail = 2,
        Scrap = 3,
        CheckIn = 4,
        Scrapped = 5
    }

    [Flags]
    public enum UnitLocation
    {
        None = 0,
        Wip = 1,
        WipHistory = 2,
        Mama = 4,
        /// <summary>
        /// Value 5, so both HasFlag(Wip) and HasFlag(Mama) hold for it.
        /// </summary>
        WipMama = Wip | Mama
    }

    public enum BuildType
    {
        None,
        Part,
        Semi
    }

    public enum OrderStepFlowType
    {
        None,
        Yield,
        Fail,
        YieldAndFail
    }

    /// <summary>
    /// Passed to QueryTerminal; it carries no settings yet.
    /// </summary>
    public class TerminalOptions
    {
    }
}
