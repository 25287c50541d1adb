/*
 * Maps database text codes to the UnitResult, BuildType and OrderStepFlowType enums and back. Text
 * is upper-cased before matching, so the lookup is case-insensitive, and unknown text maps to
 * None.
 */
using System;

namespace AnalyseToolQueryExtension.Objects
{
    public static class Converters
    {
        /// <summary>
        /// Accepts the full word or its single letter. For example, "p" and "Pass" both give Pass.
        /// A null argument throws at ToUpper.
        /// </summary>
        public static UnitResult StringToUnitResult(string unitState)
        {
            return unitState.ToUpper() switch
            {
                "PASS" => UnitResult.Pass,
                "P" => UnitResult.Pass,
                "FAIL" => UnitResult.Fail,
                "F" => UnitResult.Fail,
                "SCRAP" => UnitResult.Scrap,
                "S" => UnitResult.Scrap,
                "CHACKIN" => UnitResult.CheckIn,
                "C" => UnitResult.CheckIn,
                _ => UnitResult.None
            };
        }

        /// <summary>
        /// Writes the full word that StringToUnitResult reads back, so each value round-trips. None
        /// gives "".
        /// </summary>
        public static string UnitStateToString(UnitResult unitState) =>
            unitState switch
            {
                UnitResult.None => "",
                UnitResult.Pass => "PASS",
                UnitResult.Fail => "FAIL",
                UnitResult.Scrap => "SCRAP",
                UnitResult.CheckIn => "CHACKIN",
                _ => ""
            };

        /// <summary>
        /// The first argument not equal to "0" decides, checked from res1 to res4. For example,
        /// ("0","2","1","0") gives Fail, because res2 is checked before res3. A null argument
        /// counts as not "0".
        /// </summary>
        public static UnitResult ResArrayToUnitState(string res1, string res2, string res3,
            string res4)
        {
            if (res1 != "0")
                return UnitResult.CheckIn;
            if (res2 != "0")
                return UnitResult.Fail;
            if (res3 != "0")
                return UnitResult.Pass;
            if (res4 != "0")
                return UnitResult.Scrap;
            return UnitResult.None;
        }

        /// <summary>
        /// Only "PART" and "SEMI", in any case, are recognised.
        /// </summary>
        public static BuildType StringToBuildType(string buildType) => buildType.ToUpper() switch
        {
            "PART" => BuildType.Part,
            "SEMI" => BuildType.Semi,
            _ => BuildType.None
        };

        /// <summary>
        /// "YIELDANDFAIL" is matched as one whole word, with no separators.
        /// </summary>
        public static OrderStepFlowType StringToFlowType(string flowType) => flowType.ToUpper() switch
        {
            "YIELD" => OrderStepFlowType.Yield,
            "FAIL" => OrderStepFlowType.Fail,
            "YIELDANDFAIL" => OrderStepFlowType.YieldAndFail,
            _ => OrderStepFlowType.None
        };
        
        /// <summary>
        /// Narrowing to float can lose precision. For example, 0.1 becomes the nearest float value.
        /// </summary>
        public static float ToSingle(double value)
        {
            return (float)value;
        }
    }
}
