/*
 * Runs recipes end to end against the shared RT that Rt.Start brings up and returns to IDLE before
 * each test. The constructor also rewrites the recipe files in the System recipe folder. Each test
 * starts an operation and polls PM.State with TestEnv.WaitFor, because state changes arrive
 * asynchronously. It then checks the process database, the event table, the log CSV, the saved MES
 * records and the digital outputs. The "RT" collection runs these tests one at a time with the
 * other classes that drive the same chamber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Triton160.Common;
using Torrozo.Triton160.RT.Device;
using Xunit;
using static Triton160.Tests.Rt;

namespace Triton160.Tests
{
    [Collection("RT")]
    public class RecipeRunTests
    {
        /// <summary>
        /// Writes the three recipes again before every test, so a test never depends on what an
        /// earlier test left on disk.
        /// </summary>
        public RecipeRunTests()
        {
            Start();
            Directory.CreateDirectory(Path.Combine(RecipeFileManager.RecipeRoot, "System"));
            // The plasma step opens a loop with LoopCount 2 and the rest step closes it, so the
            // run begins steps 1, 2, 1, 2.
            Write("TestLoop", @"<Step Name=""plasma"" Time=""00:00:01"" LoopStart=""true"" LoopCount=""2""
        Gp1Mfc.Ramp=""40"" Rf.SetPower=""100"" />
  <Step Name=""rest"" Time=""00:00:01"" LoopEnd=""true"" Rf.SetPower=""0"" />");
            // The two one-minute steps keep the run busy long enough to skip, abort or raise an
            // alarm during it.
            Write("TestLong", @"<Step Name=""one"" Time=""00:01:00"" Gp1Mfc.Ramp=""30"" /><Step Name=""two"" Time=""00:01:00"" />");
            Write("TestBroken", @"<Step Name=""one"" Time=""00:00:01"" Gp9Mfc.Ramp=""30"" />");
        }

        /// <summary>
        /// Overwrites the file if it already exists. The Head Name matches the file name, and the
        /// step elements are placed after Head inside the TableRecipeData root.
        /// </summary>
        private static void Write(string name, string steps)
        {
            var file = Path.Combine(RecipeFileManager.RecipeRoot, "System", name + ".rcp");
            File.WriteAllText(file, $"<TableRecipeData><Head Name=\"{name}\" />{steps}</TableRecipeData>");
        }

        private static string Status => (string)DATA.Poll("PM.Status");

        /// <summary>
        /// Returns the type, value and description of every step row for the lot, in insertion
        /// order by id. The lot ids carry DateTime ticks, so each test sees only its own run.
        /// </summary>
        private static List<object[]> Steps(string lot)
        {
            return DB.Query("SELECT s.type, s.value, s.description FROM process_step_data s " +
                            "JOIN process_data p ON p.run_id = s.run_id WHERE p.lot_id = @p0 ORDER BY s.id", lot);
        }

        /// <summary>
        /// True only when every MFC set point is zero, all five feedback inputs DI_GP1 to DI_GP5
        /// read false, and the final process gas valve is closed.
        /// </summary>
        private static bool GasIsOff => DeviceModel.Mfcs.All(m => m.SetPoint == 0) &&
                                        Enumerable.Range(1, 5).All(i => !IO.DI[$"DI_GP{i}_valve_fb"].Value) &&
                                        !DeviceModel.ValveProcessGasFinal.Status;

        /// <summary>
        /// The set of System_Company to 2 must be accepted. The earlier value is restored in
        /// finally, even when an assertion inside the action fails.
        /// </summary>
        private static void WithSeldelin(Action action)
        {
            var company = SC.GetItemValue("System_Company");
            Assert.True(Do(TritonOperation.OP_SC_SET, "System_Company", 2));
            try { action(); }
            finally { Do(TritonOperation.OP_SC_SET, "System_Company", company); }
        }

        [Fact]
        public void RunRecipe_WithALoop_RunsPreProcessProcessPostProcess_AndIsRecorded()
        {
            var lot = "LOT-R" + DateTime.Now.Ticks;
            var states = new List<PMState>();
            // A state is recorded only when it differs from the last one recorded, so the list
            // holds transitions rather than samples. Run calls the watch on every poll.
            Action watch = () => { if (states.LastOrDefault() != State) states.Add(State); };
            WithSeldelin(() => Run(PMState.PROCESS, watch, TritonOperation.OP_RUNRECIPE, "TestLoop", "", lot, ""));

            // Drops RUNRECIPE entries and any IDLE readings taken before the run began, which
            // leaves only the phases asserted next.
            var passed = states.Where(s => s != PMState.RUNRECIPE).SkipWhile(s => s == PMState.IDLE);
            Assert.Equal(new[] { PMState.PRE_PROCESS, PMState.PROCESS, PMState.PostProcess, PMState.IDLE }, passed.ToArray());
            Assert.Equal("recipe completed", Status);
            // A non-null process_end_time picks the finished record. Single fails if there is no
            // such record or more than one.
            var run = DB.Query("SELECT status, recipe_name FROM process_data WHERE lot_id = @p0 AND process_end_time IS NOT NULL", lot)
                        .Single();
            Assert.Equal(new object[] { "Completed", "TestLoop" }, run);
            var steps = Steps(lot);
            // The value of a FormulatedRunBeginStep row is the step number, so two loop passes
            // over two steps give 1, 2, 1, 2.
            var begun = steps.Where(s => (string)s[0] == "FormulatedRunBeginStep").Select(s => (string)s[1]);
            Assert.Equal(new[] { "1", "2", "1", "2" }, begun);
            Assert.Equal("recipe finished", steps.Last()[2]);

            var csv = Path.Combine("Logs", lot + ".csv");
            // The CSV appears asynchronously. The wait requires at least three lines, and the line
            // at index 1 must start with the lot id and a comma.
            Assert.True(TestEnv.WaitFor(() => File.Exists(csv) && File.ReadAllLines(csv).Length >= 3), "job record CSV");
            Assert.StartsWith(lot + ",", File.ReadAllLines(csv)[1]);
        }

        [Fact]
        public void SkipAndAbort_MoveToTheNextStep_ThenEndTheRunThroughPostProcess()
        {
            // Refused because the constructor left the chamber IDLE, with no recipe to skip.
            Assert.False(Do(TritonOperation.OP_RECIPE_SKIP));
            var lot = "LOT-S" + DateTime.Now.Ticks;
            Assert.True(Do(TritonOperation.StartRecipe, "TestLong", "", lot));
            // Waits up to 30 s for the first step to begin, so the skip lands inside step 1.
            Assert.True(TestEnv.WaitFor(() => Steps(lot).Any(s => (string)s[0] == "FormulatedRunBeginStep"), 30000));

            Assert.True(Do(TritonOperation.SkipRecipe));
            // Aborting only after PM.RecipeStep reaches 2 is what produces the "aborted in step 2"
            // description checked below.
            Assert.True(TestEnv.WaitFor(() => (int)DATA.Poll("PM.RecipeStep") == 2));
            Assert.True(Do(TritonOperation.AbortRecipe));
            Assert.True(TestEnv.WaitFor(() => State == PMState.IDLE, 30000));

            var steps = Steps(lot).Select(s => (string)s[0] + " " + s[2]).ToList();
            Assert.Contains(steps, s => s.StartsWith("FormulatedRunSkipStep"));
            Assert.Contains(steps, s => s.EndsWith("aborted in step 2"));
            Assert.Contains("RecipeAbort recipe aborted", steps);
            // The Aborted status can be written after the chamber is already IDLE, so this check
            // waits for it instead of querying once.
            Assert.True(TestEnv.WaitFor(() => DB.Query("SELECT status FROM process_data WHERE lot_id = @p0 " +
                                                        "AND process_end_time IS NOT NULL", lot).Any(r => r[0].Equals("Aborted"))));
        }

        [Fact]
        public void AlarmDuringARun_AndAbortingAGasFlow_LeaveEveryMfcAtZeroAndEveryGasValveClosed()
        {
            Write("TestGas", @"<Step Name=""gas"" Time=""00:01:00"" Gp2Mfc.Ramp=""80"" Gp4Mfc.Ramp=""30"" />");
            Assert.True(Do(TritonOperation.OP_RUNRECIPE, "TestGas", "", "LOT-G" + DateTime.Now.Ticks, ""));
            // Waits until the final gas valve is open as well as PROCESS, so the alarm arrives
            // while gas is flowing.
            Assert.True(TestEnv.WaitFor(() => State == PMState.PROCESS && DeviceModel.ValveProcessGasFinal.Status, 30000));
            EV.PostMessage("PM", EventEnum.DefaultAlarm, "alarm with the gas on");
            Assert.True(TestEnv.WaitFor(() => State == PMState.ERROR));
            Assert.True(TestEnv.WaitFor(() => GasIsOff), "gas on after the alarm");
            // Returns from ERROR to IDLE before the gas flow half of the test.
            Reset();

            PumpDown();
            // Holds DI_GP3_valve_fb false during the gas flow. The finally block releases it with
            // null even when an assertion fails, so later tests see the input behave normally.
            Hold("DI_GP3_valve_fb", false);
            try
            {
                Assert.True(Do(TritonOperation.StartGasFlow, 50.0, 0.0, 20.0));
                Assert.True(TestEnv.WaitFor(() => State == PMState.GAS_FLOW && DeviceModel.ValveMfc1.Status, 30000));
                Assert.True(Do(TritonOperation.AbortProcess));
                Assert.True(TestEnv.WaitFor(() => State == PMState.IDLE));
            }
            finally
            {
                Hold("DI_GP3_valve_fb", null);
            }
            // Checked only after the hold on DI_GP3 has been released.
            Assert.True(TestEnv.WaitFor(() => GasIsOff), "gas on after the abort");
        }

        [Fact]
        public void AlarmDuringARun_RaisesLotFinishedWithTheRunsLot()
        {
            var lot = "LOT-F" + DateTime.Now.Ticks;
            var finished = new List<EventItem>();
            // The lock guards the list that the handler and the final assertion share.
            Action<EventItem> handler = e => { if (e.EventEnum == "LotFinished") lock (finished) finished.Add(e); };
            Singleton<EventManager>.Instance.FireEvent += handler;
            try
            {
                Assert.True(Do(TritonOperation.OP_RUNRECIPE, "TestLong", "", lot, ""));
                Assert.True(TestEnv.WaitFor(() => State == PMState.PROCESS, 30000));
                EV.PostMessage("PM", EventEnum.DefaultAlarm, "alarm during " + lot);
                Assert.True(TestEnv.WaitFor(() => State == PMState.ERROR));
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from collecting events from later
                // tests.
                Singleton<EventManager>.Instance.FireEvent -= handler;
            }
            lock (finished)
                Assert.Equal(lot, finished.Single().dvid["LotId"]);
        }

        [Fact]
        public void UnknownOrInvalidRecipe_IsRefusedWithItsMessage()
        {
            // Taking the time before the calls limits the event rows to the ones these two
            // refusals wrote.
            var since = DateTime.Now;
            Assert.False(Do(TritonOperation.OP_RUNRECIPE, "NoSuchRecipe", ""));
            // TestBroken exists but names Gp9Mfc; both refusals must leave the chamber IDLE.
            Assert.False(Do(TritonOperation.OP_RUNRECIPE, "TestBroken", ""));

            Assert.Equal(PMState.IDLE, State);
            var rows = DB.Query("SELECT description FROM event_data WHERE event_enum = 'ParameterFileNotLoaded' " +
                                "AND occur_time >= @p0", since);
            var messages = rows.Select(r => (string)r[0]).ToList();
            Assert.Contains("System: error reading recipe file NoSuchRecipe", messages);
            Assert.Contains("System: recipe file TestBroken content is not valid", messages);
        }

        [Fact]
        public void AlarmDuringARun_GoesToError_SoundsTheBuzzer_ReportsToMes_AndResetReturnsToIdle()
        {
            var lot = "LOT-E" + DateTime.Now.Ticks;
            // Including the lot in the alarm text lets the MES record match this test alone.
            var alarm = "chamber alarm " + lot;
            WithSeldelin(() =>
            {
                Assert.True(Do(TritonOperation.OP_RUNRECIPE, "TestLong", "", lot, ""));
                Assert.True(TestEnv.WaitFor(() => State == PMState.PROCESS, 30000));
                EV.PostMessage("PM", EventEnum.DefaultAlarm, alarm);
                Assert.True(TestEnv.WaitFor(() => State == PMState.ERROR));
                // EndsWith allows text before the alarm in the saved ErrorMessage.
                Func<Newtonsoft.Json.Linq.JObject, bool> isThisAlarm = r => (string)r["LotId"] == lot &&
                                                                            ((string)r["ErrorMessage"]).EndsWith(alarm);
                Assert.True(TestEnv.WaitFor(() => TestEnv.Saved("error").Any(isThisAlarm)), "MES error record");
            });

            // The buzzer is checked after System_Company has been restored, and it stays on until
            // OP_BUZZER_STOP.
            Assert.True(TestEnv.WaitFor(() => IO.DO["DO_Buzzer"].Value));
            Assert.True(Do(TritonOperation.OP_BUZZER_STOP));
            Assert.True(TestEnv.WaitFor(() => !IO.DO["DO_Buzzer"].Value));

            // Venting is refused while the chamber is in ERROR.
            Assert.False(Do(TritonOperation.OP_VENT));
            Reset();
            // After the reset, no alarm event remains.
            Assert.Null(EV.GetAlarmEvent());
        }
    }
}
