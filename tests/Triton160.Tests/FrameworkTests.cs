using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Job;
using Torrozo.Core.RT.Recipe;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using Torrozo.Triton160.RT;
using Torrozo.Triton160.RT.Module.Server;
using Xunit;

namespace Triton160.Tests
{
    public class StateMachineTests
    {
        private class Probe : Entity
        {
            public enum MSG { Go, Stay, Through, Same }

            public readonly List<string> Trace = new List<string>();
            public int TimeOuts;

            public Probe()
            {
                fsm = new StateMachine<Probe>("Probe", 0, 20);
                EnterExitTransition(0, o => { Trace.Add("enter 0"); return true; }, (int)MSG.Go,
                                    o => { Trace.Add("exit 0"); return true; });
                Transition(0, (int)MSG.Go, o => true, 1);
                Transition(1, (int)FSM_MSG.TIME_OUT, o => ++TimeOuts >= 3, 2);
                Transition(2, (int)MSG.Stay, o => false, 0);
                Transition(2, (int)MSG.Through, null, 3);
                AnyStateTransition((int)MSG.Same, o => true, (int)FSM_STATE.SAME_STATE);
            }

            public int State => fsm.State;
        }

        [Fact]
        public void Machine_EntersItsInitialState_MovesOnTrueAndNull_StaysOnFalseAndSameState()
        {
            var probe = new Probe();
            probe.Initialize();

            Assert.True(TestEnv.WaitFor(() => probe.State == 2));
            Assert.Equal(new[] { "enter 0", "exit 0" }, probe.Trace);
            Assert.Equal(3, probe.TimeOuts);

            Assert.False(probe.Check((int)Probe.MSG.Go, out var reason));
            Assert.NotEmpty(reason);
            probe.PostMsg(Probe.MSG.Stay);
            probe.PostMsg(Probe.MSG.Same);
            System.Threading.Thread.Sleep(100);
            Assert.Equal(2, probe.State);

            Assert.True(probe.Check((int)Probe.MSG.Through, out _));
            probe.PostMsg(Probe.MSG.Through);
            Assert.True(TestEnv.WaitFor(() => probe.State == 3));
            probe.Terminate();
        }
    }

    [Collection("RT")]
    public class FrameworkTests
    {
        public FrameworkTests() => Rt.Start();

        [Fact]
        public void AlarmEvent_ReachesOnAlarmEvent_AndIsKeptInTheDatabase()
        {
            var text = "alarm " + Guid.NewGuid();
            EventItem raised = null;
            Action<EventItem> handler = e => raised = e;
            Singleton<EventManager>.Instance.OnAlarmEvent += handler;
            try
            {
                EV.PostMessage("PM", EventEnum.DefaultAlarm, text);
                EV.PostMessage("PM", EventEnum.DefaultWarning, "warning " + text);
            }
            finally
            {
                Singleton<EventManager>.Instance.OnAlarmEvent -= handler;
                Rt.Reset();
            }

            Assert.Equal(text, raised.Description);
            Assert.Equal(EventLevel.Alarm, raised.Level);
            var kept = DB.Query("SELECT level, source FROM event_data WHERE description = @p0", text).Single();
            Assert.Equal(new object[] { "Alarm", "PM" }, kept);
        }

        private const string LoopRecipe = @"<TableRecipeData><Head Name=""T"" Barcode=""B1"" />
  <Step Name=""a"" Time=""00:01:05"" Gp1Mfc.Ramp=""50"" />
  <Step Name=""b"" Time=""00:00:02"" LoopStart=""true"" LoopCount=""3"" Rf.SetPower=""100"" />
  <Step Name=""c"" Time=""00:00:01"" LoopEnd=""true"" Jump=""true"" Rf.SetPower=""0"" />
</TableRecipeData>";

        [Fact]
        public void Recipe_WithLoopAndJump_ParsesItsStepsTimesAndCounts()
        {
            Assert.True(Recipe.Parse(LoopRecipe, out var head, out var steps));

            Assert.Equal("B1", head.Barcode);
            Assert.Equal(new[] { 65.0, 2, 1 }, steps.Select(s => s.StepTime));
            Assert.True(steps[1].IsLoopStartStep && steps[2].IsLoopEndStep && steps[2].IsJumpStep && !steps[0].IsJumpStep);
            Assert.Equal(3, steps[1].LoopCount);
            Assert.Equal("100", steps[1].RecipeCommands["Rf.SetPower"]);
        }

        [Fact]
        public void BrokenRecipe_FailsTheCheck_WithItsErrors()
        {
            Singleton<RecipeFileManager>.Instance.Initialize(new RtRecipeFileContext());
            var broken = @"<TableRecipeData><Head Name=""T"" />
  <Step Name=""a"" Time=""5 s"" Gp9Mfc.Ramp=""50"" />
  <Step Name=""b"" Time=""00:00:02"" LoopEnd=""true"" />
  <Step Name=""c"" Time=""00:00:02"" LoopStart=""true"" LoopCount=""0"" />
</TableRecipeData>";

            Assert.True(Singleton<RecipeFileManager>.Instance.CheckRecipe("System", LoopRecipe, out var errors), string.Concat(errors));
            Assert.False(Singleton<RecipeFileManager>.Instance.CheckRecipe("System", broken, out errors));
            Assert.Equal(5, errors.Count);
            Assert.Contains(errors, e => e.Contains("Gp9Mfc.Ramp"));
            Assert.False(Singleton<RecipeFileManager>.Instance.CheckRecipe("System", "<TableRecipeData>", out errors));
        }

        [Fact]
        public void ProcessRecord_IsWrittenWithItsSteps()
        {
            var job = Singleton<JobManager>.Instance.CreateJob("J1", "Clean01", "LOT-A001", "");
            ProcessRecorder.Instance.AddRecord(job.RecipeRunId, CarrierDataType.FormulatedRunBeginStep, "1", "step 1");
            ProcessRecorder.Instance.UpdateProcessRecipeName(job.RecipeRunId, "Clean01-(0)");
            job.JobResult = JobStatus.Completed;

            var run = DB.Query("SELECT status, running_recipe_name, lot_id FROM process_data WHERE run_id = @p0", job.RecipeRunId).Single();
            Assert.Equal(new object[] { "Completed", "Clean01-(0)", "LOT-A001" }, run);
            var step = DB.Query("SELECT type, value FROM process_step_data WHERE run_id = @p0", job.RecipeRunId).Single();
            Assert.Equal(new object[] { "FormulatedRunBeginStep", "1" }, step);
        }

        /// <summary>
        /// The RT's own collector, as RtApplication starts it, is the only writer of these rows.
        /// </summary>
        [Fact]
        public void DataCollection_RecordsTheChamberEverySecond()
        {
            long Rows() => (long)DB.Query("SELECT count(*) FROM data_collection WHERE data ? 'Device.System.ChamberPressure'")[0][0];
            var before = Rows();
            Assert.True(TestEnv.WaitFor(() => Rows() >= before + 2, 5000));
        }
    }
}
