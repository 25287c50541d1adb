using System;

namespace AnalyseToolQueryExtension.Objects
{
    public enum ConnectionType
    {
        MesDataBase,
        ProductAnalyseDataBase
    }

    /// <summary>
    /// Converters sets the WIP result as CheckIn/Fail/Pass/Scrap and GetUnitInfo reads it as
    /// CheckedIn/Yield/Loss, so those names share one value each; Unknown is None.
    /// </summary>
    public enum UnitResult
    {
        None = 0,
        Pass = 1,
        Fail = 2,
        Scrap = 3,
        CheckIn = 4,
        Scrapped = 5,
        Unknown = None,
        Yield = Pass,
        Loss = Scrap,
        CheckedIn = CheckIn
    }

    [Flags]
    public enum UnitLocation
    {
        None = 0,
        Wip = 1,
        WipHistory = 2,
        Mama = 4,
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
