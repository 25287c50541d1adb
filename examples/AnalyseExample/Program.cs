/*
 * Console example of the query extension. The unit id and order number come from the first two
 * arguments, defaulting to U300 and JOB-1. The two connection strings come from the appSettings
 * keys MesConnectionString and ProductAnalyseConnectionString. Both clients are connected before
 * the Query instance is used and disconnected at the end.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using AnalyseToolQueryExtension;
using AnalyseToolQueryExtension.Objects;

namespace AnalyseExample
{
    // Connects both clients, prints GetUnitInfo for a unit and GetOrderOperationFlow for an order, and disconnects.
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            string unitId = args.Length > 0 ? args[0] : "U300";
            string order = args.Length > 1 ? args[1] : "JOB-1";

            DebugTerminal.IsEnabled = true;
            DebugTerminal.ConsoleWrite = true;
            // A missing appSettings key yields null from ConfigurationManager, and that null is
            // passed to Connect as it is.
            await MesDataBaseClient.Connect(ConfigurationManager.AppSettings["MesConnectionString"]);
            await ProductAnalyseDataBaseClient.Connect(ConfigurationManager.AppSettings["ProductAnalyseConnectionString"]);

            var query = new Query();
            UnitInfo unit = await query.GetUnitInfo(unitId);
            if (unit == null)
                Console.WriteLine("No unit id given.");
            else
            {
                Console.WriteLine($"Unit {unit.UnitId} ({unit.UnitIdType}) in {unit.Location}: {unit.Material} {unit.Description}, order {unit.Order}");
                Console.WriteLine($"  before {unit.BeforeUnitId}, after {unit.AfterUnitId}, lock {unit.LockInfo}");
                Console.WriteLine($"  WIP: {unit.WipInfo}");
                Console.WriteLine($"  carrier: {unit.CarrierUnitInfo}");
                foreach (BuildInfo build in unit.BuildInfos)
                    Console.WriteLine($"  build {build.Type} {build.UnitId} {build.Material} {build.Description}");
                foreach (EvaInfo run in unit.EvaInfo)
                    Console.WriteLine($"  EVA {run}{string.Concat((run.FailRuns ?? new()).Select(f => $"{Environment.NewLine}    failed {f.Id} {f.Description} {f.Value} [{f.MinValue}..{f.MaxValue}]"))}");
                foreach (ProductAnalyzeInfo record in unit.ProductAnalyzeInfo)
                    Console.WriteLine($"  analyse {record.RecordDate} {record.RecordFault} by {record.RecordUser}: {record.AnalyzeState} {record.AnalyzeDescription}");
            }

            // Steps print in the enumeration order of Values. A step with an empty Flow list
            // prints only the arrow, for example "Step 3 Test -> ".
            foreach (OrderStep step in (await query.GetOrderOperationFlow(order)).Values)
                Console.WriteLine($"Step {step.StepIndex} {step.StepName}{(step.IsOptionalStep ? " (optional)" : "")} -> " +
                                  string.Join(", ", step.Flow.Select(f => $"{f.NextStep} on {f.FlowType}")));

            await MesDataBaseClient.Disconnect();
            await ProductAnalyseDataBaseClient.Disconnect();
        }
    }
}
