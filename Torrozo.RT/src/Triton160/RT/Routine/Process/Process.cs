/*
 * Runs a recipe as a step-by-step state machine that advances one state per Monitor call. Start
 * takes the recipe name, content, head and step list from its positional arguments and resets the
 * step and loop counters. Each Monitor pass then issues a step's device commands, waits for the
 * step timer, and moves to the next step or back to a loop start. PauseRecipe, ResumeRecipe,
 * SkipCurrentRecipeStep and AbortRecipe change the state from outside. Resume and skip also
 * rewrite the current step's Time in the recipe XML and swap it in through UpdateRecipe, which
 * shares _recipeLocker with Monitor. Exit then reports completion or abort, and per-day and
 * consecutive-run cycle counters are kept alongside.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Recipe;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Triton160.RT.Device;
using Torrozo.Triton160.RT.Module;
using System;
using System.Collections.Generic;
using System.Xml;
using Torrozo.Triton160.RT;
using Torrozo.Triton160.RT.Module.Server;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Triton160.Common;

namespace Torrozo.Triton160.RT.Routine.Process
{
    public class Process : CommonRoutine
    {
        /// <summary>
        /// Guards _recipeTotalCycle. Start writes to it and TotalCycle reads from it.
        /// </summary>
        private object _lockerTotalCycle = new object();
        /// <summary>
        /// Run counts keyed by DateTimeRecipeBaseName, that is "yyyyMMdd" of the current date
        /// followed by the base name. Start removes every key not prefixed with today's date, so
        /// after each Start only today's entries remain.
        /// </summary>
        private Dictionary<string, int> _recipeTotalCycle = new Dictionary<string, int>();
        /// <summary>
        /// Started at zero when a pause begins. Its elapsed time is the pause length, which
        /// CurStepLeftTime, PausedTime and ResumeRecipe add back.
        /// </summary>
        private DeviceTimer _beginPauseTimer = new DeviceTimer();

        #region Property && Field

        /// <summary>
        /// Held by Monitor for its whole state switch and by UpdateRecipe while it swaps the step
        /// list, so a recipe swap cannot land in the middle of a step transition.
        /// </summary>
        private object _recipeLocker = new object();

        /// <summary>
        /// Monitor's switch dispatches on this value. Start sets it to ExecStep, and AbortRecipe
        /// sets it to RecipeCompleted.
        /// </summary>
        private RecipeEngineState _state = RecipeEngineState.ExecStep;
        /// <summary>
        /// PauseRecipe saves TimeWait or ConditionWait here, and ResumeRecipe restores it.
        /// </summary>
        private RecipeEngineState _pausedState = RecipeEngineState.ExecStep;
        private DeviceTimer _estimatedTimeCalcTimer = new DeviceTimer();     // 计算工艺运行剩余时间时间间隔

        /// <summary>
        /// Counts consecutive Starts of the same base recipe. It drops back to 1 when Start sees a
        /// different name, and TotalCycle returns it when the reset flag is not ResetByDay.
        /// </summary>
        private int _currentRecipeCycleCount = 0;
        /// <summary>
        /// Base name of the previous Start, used to detect consecutive runs of the same recipe.
        /// </summary>
        private string _previousRecipeName;
        /// <summary>
        /// Set only by Exit on a completed run, and shown by PopProcessEndDialog.
        /// </summary>
        private string _processCompleteInfo;
        /// <summary>
        /// Set by Exit from the final state; PopProcessEndDialog chooses its dialog from it.
        /// </summary>
        private bool _isProcessCompleted;
        /// <summary>
        /// Set by AbortRecipe and cleared by Start. Exit needs it because an abort leaves _state at
        /// RecipeCompleted.
        /// </summary>
        private bool _isAborted;

        /// <summary>
        /// Indexed by CurStepNum throughout. UpdateRecipe replaces the list without changing
        /// CurStepNum.
        /// </summary>
        private List<RecipeStep> _recipeStepList = new List<RecipeStep>();

        /// <summary>
        /// Restarted with the step duration on each entry to a step, including loop re-entries.
        /// Resume extends it by the pause length.
        /// </summary>
        private DeviceTimer StepTimer = new DeviceTimer();

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime RecipeStartTime { get; private set; }

        /// <summary>
        /// 运行中程序的切换序号
        /// </summary>
        public int RecipeChangeNo { get; private set; }

        /// <summary>
        /// 当前执行步骤所属的配方
        /// </summary>
        public string CurrentRecipeBaseName { get; private set; }

        /// <summary>
        /// 当前运行的配方
        /// </summary>
        public string CurrentRecipeRunningName { get; private set; }

        /// <summary>
        /// 当前配方内容
        /// </summary>
        public string CurrentRecipeContent { get; private set; }

        /// <summary>
        /// 正在作业的批次名称
        /// </summary>
        public string CurrentLotName { get; set; }

        /// <summary>
        /// 正在作业的Job名称
        /// </summary>
        public string CurrentJobName { get; set; }

        /// <summary>
        /// 当前正在执行的配方的完整步骤
        /// </summary>
        public List<RecipeStep> CurrentRecipeStepList
        {
            get
            {
                return _recipeStepList;
            }

            // Start assigns through this setter without a lock, whereas UpdateRecipe writes the
            // field directly under _recipeLocker.
            set
            {
                _recipeStepList = value;
            }
        }

        /// <summary>
        /// 当前运行配方的抬头信息
        /// </summary>
        public RecipeHead CurrentRecipeHead { get; set; }

        /// <summary>
        /// 工艺步骤起步为0
        /// </summary>
        public int CurStepNum { get; private set; }

        /// <summary>
        /// LoopCount of the loop the current step belongs to. Monitor sets it to 0 when a loop
        /// finishes.
        /// </summary>
        public int CurStepTotalLoopCount { get; private set; }

        public double CurStepTotalTime
        {
            get
            {
                // Returns 0 when there are no steps, after completion, or on error. Otherwise it
                // returns the step's StepTime times 1000, the same scale StepTimer is started
                // with; for example, StepTime 30 gives 30000.
                if (_recipeStepList == null || _recipeStepList.Count == 0 || _state == RecipeEngineState.RecipeCompleted || _state == RecipeEngineState.Error)
                {
                    return 0;
                }
                // CurStepNum stays a valid index after completion because Monitor clamps it to the
                // last step.
                return _recipeStepList[CurStepNum].StepTime * 1000;
            }
        }


        /// <summary>
        /// 正在执行步骤的循环次数，0为正在执行第一次循环
        /// </summary>
        public int CurrentLoopCount { get; private set; }

        /// <summary>
        /// Set by PauseRecipe and cleared by ResumeRecipe. Remaining-time and paused-time figures
        /// depend on it.
        /// </summary>
        public bool IsPaused { get; private set; }

        /// <summary>
        /// 当前步骤的注释
        /// </summary>
        public string CurStepComment
        {
            get
            {
                // Unlike the time properties, this is not gated by state, so it still names the
                // last step after completion.
                if (_recipeStepList == null || _recipeStepList.Count == 0)
                {
                    return string.Empty;
                }
                else
                {
                    return _recipeStepList[CurStepNum].StepName;
                }
            }
        }

        /// <summary>
        /// 当前步骤剩余时间，单位毫秒
        /// </summary>
        public double CurStepLeftTime
        {
            get
            {
                // The pause's elapsed time is added back. If StepTimer's elapsed time keeps
                // counting through the pause, the result holds at its value from when the pause
                // began: for example, total 60000 and elapsed 25000, of which 5000 was paused,
                // give 40000.
                if (IsPaused)
                {
                    return StepTimer.GetTotalTime() - StepTimer.GetElapseTime() + _beginPauseTimer.GetElapseTime();
                }
                return StepTimer.GetTotalTime() - StepTimer.GetElapseTime();
            }
        }

        /// <summary>
        /// Gated the same way as CurStepTotalTime; otherwise it reads StepTimer's elapsed time.
        /// </summary>
        public double CurStepElapsedTime
        {
            get
            {
                if (_recipeStepList == null || _recipeStepList.Count == 0 || _state == RecipeEngineState.RecipeCompleted || _state == RecipeEngineState.Error)
                {
                    return 0;
                }
                else
                {
                    return StepTimer.GetElapseTime();
                }
            }
        }

        /// <summary>
        /// A step counts as RF time only when its "Rf.SetPower" command value parses above 0.1. It
        /// then returns the whole configured step time in milliseconds, and otherwise 0.
        /// </summary>
        public double CurStepTotalRfTime
        {
            get
            {
                if (_recipeStepList == null || _recipeStepList.Count == 0 || _state == RecipeEngineState.RecipeCompleted || _state == RecipeEngineState.Error)
                {
                    return 0;
                }
                else if (_recipeStepList[CurStepNum].RecipeCommands.ContainsKey("Rf.SetPower") && !string.IsNullOrEmpty(_recipeStepList[CurStepNum].RecipeCommands["Rf.SetPower"]) &&
                    Convert.ToDouble(_recipeStepList[CurStepNum].RecipeCommands["Rf.SetPower"]) > 0.1)
                {
                    return CurStepTotalTime;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns 0 until a base name exists. After that, the reset flag selects today's count for
        /// this recipe or the consecutive-run count.
        /// </summary>
        public int TotalCycle
        {
            get
            {
                if (string.IsNullOrEmpty(DateTimeRecipeBaseName))
                {
                    return 0;
                }
                else
                {
                    // The config value is read as a double and cast, so 0 matches ResetByDay and
                    // any other value falls to the consecutive-run count.
                    int flag = (int)SC.GetValue<double>("ProcessConfig_RecipeCycleCouterFlag");
                    lock (_lockerTotalCycle)
                    {
                        if (flag == (int)CycleCountResetFlag.ResetByDay)
                        {
                            if (_recipeTotalCycle.ContainsKey(DateTimeRecipeBaseName))
                            {
                                return _recipeTotalCycle[DateTimeRecipeBaseName];
                            }
                        }
                        else
                        {
                            return _currentRecipeCycleCount;
                        }
                    }
                    // Reached only under ResetByDay when today's key has no entry, for example
                    // when the date has changed since the last Start.
                    return 0;
                }
            }
        }

        public string DateTimeRecipeBaseName
        {
            get
            {
                if (string.IsNullOrEmpty(CurrentRecipeBaseName))
                {
                    return "";
                }
                else
                {
                    // Built from DateTime.Now on every read, so a run that crosses midnight is
                    // counted under one key in Start but looked up under the next day's key.
                    return DateTime.Now.ToString("yyyyMMdd") + CurrentRecipeBaseName;
                }
            }
        }

        /// <summary>
        /// 暂停总共消耗的时间
        /// </summary>
        public double PausedTime
        {
            get
            {
                // Nonzero only while paused. After ResumeRecipe it reads 0 even though the pause
                // timer keeps its value.
                return IsPaused ? _beginPauseTimer.GetElapseTime() : 0;
            }
        }

        /// <summary>
        /// 预估工艺运行剩余时间，单位毫秒
        /// </summary>
        public double EstimatedTotalLeftTime { get; private set; }

        /// <summary>
        /// 配方总共的步骤数
        /// </summary>
        public int RecipeTotalStepNum
        {
            get
            {
                // Reflects whichever list is current, including one swapped in by UpdateRecipe.
                return _recipeStepList.Count;
            }
        }

        /// <summary>
        /// Monitor's states. Paused is entered only through PauseRecipe, and Error makes Monitor
        /// return TMO.
        /// </summary>
        enum RecipeEngineState
        {
            Error,
            RecipeCompleted,
            ExecStep,
            TimeWait,
            ConditionWait,
            StepCompleted,
            Paused,
        }
        /// <summary>
        /// ResetByDay has value 0, which is what TotalCycle compares the config value against.
        /// </summary>
        enum CycleCountResetFlag
        {
            ResetByDay,
            ResetByRecipe
        }

        #endregion


        public Process(string module, string name)
        {
            Module = module;

            Name = name;

            Display = Torrozo.RT.Properties.Resources.Process_Process_Process; //"工艺程序"

            // Ticks zero marks "not started" until Start stamps the real time.
            RecipeStartTime = new DateTime(0);

            EstimatedTotalLeftTime = 0;
        }

        /// <summary>
        /// Runs the base class's InitCommon, then makes a first remaining-time estimate, which the
        /// estimate timer may throttle.
        /// </summary>
        public bool Initialize()
        {
            InitCommon();

            CalcEstimatedRecipeEndTime();

            return true;
        }

        /// <summary>
        /// The arguments are positional: 0 base name, 1 running name, 2 change number, 3 lot, 4
        /// recipe XML, 5 head, 6 step list, 7 job name. Fewer than eight arguments, or a value of
        /// the wrong type, throws before the state is set.
        /// </summary>
        public Result Start(params object[] param)
        {
            RecipeStartTime = DateTime.Now;

            CurrentRecipeBaseName = (string)param[0];
            // Compared before _previousRecipeName is updated, so the second Start of the same base
            // name makes the count 2.
            if (string.Equals(_previousRecipeName, CurrentRecipeBaseName))
                _currentRecipeCycleCount++;
            else
            {
                _currentRecipeCycleCount = 1;
                _previousRecipeName = CurrentRecipeBaseName;
            }
            CurrentRecipeRunningName = (string)param[1];
            RecipeChangeNo = (int)param[2];
            CurrentLotName = (string)param[3];
            CurrentRecipeContent = (string)param[4];
            CurrentRecipeHead = (RecipeHead)param[5];
            CurrentRecipeStepList = (List<RecipeStep>)param[6];
            CurrentJobName = (string)param[7];

            // Today's entry is incremented first, then stale keys are purged, so a new day's first
            // Start sees an empty history for older dates.
            lock (_lockerTotalCycle)
            {
                if (_recipeTotalCycle.ContainsKey(DateTimeRecipeBaseName))
                    _recipeTotalCycle[DateTimeRecipeBaseName] += 1;
                else
                {
                    _recipeTotalCycle[DateTimeRecipeBaseName] = 1;
                }
                // 批量删除
                List<string> keyForRemove = new List<string>();
                // Keys are collected before removal because removing from a Dictionary while
                // enumerating it throws InvalidOperationException.
                foreach (var item in _recipeTotalCycle)
                {
                    if (!item.Key.StartsWith(DateTime.Now.ToString("yyyyMMdd")))
                        keyForRemove.Add(item.Key);
                }
                foreach (var key in keyForRemove)
                {
                    _recipeTotalCycle.Remove(key);
                }
            }

            // The run begins at step 0, on the first loop pass, with no loop active.
            CurStepNum = CurStepTotalLoopCount = CurrentLoopCount = 0;

            // Arms the one-second throttle that CalcEstimatedRecipeEndTime checks before
            // recalculating.
            _estimatedTimeCalcTimer.Start(1000);

            EV.PostSoundMessage(string.Format("Run Recipe {0}", CurrentRecipeRunningName));
            EV.PostMessage(Module, EventEnum.RecipeStart, Module, CurrentRecipeRunningName);
            // The job is marked Processing both in memory and in the process recorder.
            PMEntity.Instance.CurrentRunningJob.JobResult = JobStatus.Processing;
            ProcessRecorder.Instance.UpdateProcessStatus(PMEntity.Instance.CurrentRunningJob.RecipeRunId, JobStatus.Processing);

            // ExecStep makes the next Monitor call run step 0. Clearing _isAborted keeps an
            // earlier abort from marking this run.
            _state = RecipeEngineState.ExecStep;
            _isAborted = false;
            return Result.RUN;
        }

        /// <summary>
        /// A completed run shows its prompt only when _trigExitMessage.Q is set, and Exit sets its
        /// CLK just before calling here. An aborted run shows a warning with the current
        /// _processCompleteInfo.
        /// </summary>
        public void PopProcessEndDialog()
        {
            if (_isProcessCompleted)
            {
                if (SequenceRoutine._trigExitMessage.Q)
                {
                    EV.PostPopDialogMessage(Torrozo.Core.RT.Event.EventLevel.Prompt,
            string.Format(Torrozo.RT.Properties.Resources.Process_Exit_0RecipeCompletelyRun, Module),
                        _processCompleteInfo);
                }

            }
            else
            {
                EV.PostPopDialogMessage(Torrozo.Core.RT.Event.EventLevel.Warning,
string.Format(Torrozo.RT.Properties.Resources.Process_Exit_0RecipeWasAborted, Module),
                        _processCompleteInfo);
            }
        }

        /// <summary>
        /// Closes a run. It drops pressure tolerance, records completion or abort with the elapsed
        /// time, sets the job result, optionally pops the end dialog, stamps the end time, clears
        /// the running and lot names, and stops ramps.
        /// </summary>
        public void Exit()
        {
            if (DeviceModel.PressureControl != null)
            {
                DeviceModel.PressureControl.EnableTolerance = false;
            }
            
            TimeSpan timeSpan = (DateTime.Now - RecipeStartTime);
            // Whole hours, so 1 h 40 min shows as 1:40:0.
            string totalTime = string.Format("{0}:{1}:{2}", (int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);

            var jobInfo = PMEntity.Instance.CurrentRunningJob;
            // Completion is decided by the final state. Error, an abort, or an exit before
            // completion, is reported as an abort.
            _isProcessCompleted = _state == RecipeEngineState.RecipeCompleted && !_isAborted;
            // On completion the info string is kept for PopProcessEndDialog. CLK is set before the
            // dialog check below reads Q.
            if (_isProcessCompleted)
            {
                ProcessRecorder.Instance.AddRecord(jobInfo.RecipeRunId, CarrierDataType.Process, totalTime, "recipe finished");
                _processCompleteInfo = string.Format(Torrozo.RT.Properties.Resources.Process_Exit_Recipe0RNStartTime1RNEndTime2RNTotalTime3, CurrentRecipeRunningName, RecipeStartTime.ToString("yyyy/MM/dd HH:mm:ss"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), totalTime);
                EV.PostMessage(Module, EventEnum.RecipeCompleted, Module, _processCompleteInfo);
                SequenceRoutine._trigExitMessage.CLK = true;
                jobInfo.JobResult = JobStatus.Completed;
            }
            else
            {
                // The abort path builds its message in a local variable, so _processCompleteInfo
                // keeps whatever it held before.
                ProcessRecorder.Instance.AddRecord(jobInfo.RecipeRunId, CarrierDataType.RecipeAbort, totalTime, "recipe aborted");
                string processAbortInfo = string.Format(Torrozo.RT.Properties.Resources.Process_Exit_Recipe0RNStartTime1RNEndTime2RNTotalTime3, CurrentRecipeRunningName, RecipeStartTime.ToString("yyyy/MM/dd HH:mm:ss"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), totalTime);
                EV.PostMessage(Module, EventEnum.RecipeAbort, Module, processAbortInfo);
                jobInfo.JobResult = JobStatus.Aborted;
            }

            // A reminder flag of 0 shows the dialog here; any other value leaves it out.
            if ((int)SC.GetValue<double>("ProcessConfig_ProcessFinishedReminderFlag") == 0)
            {
                PopProcessEndDialog();
            }

            jobInfo.ProcessEndTime = DateTime.Now;

            // Only the running and lot names are cleared. CurrentRecipeBaseName stays, so
            // TotalCycle keeps reporting for the last recipe.
            CurrentRecipeRunningName = String.Empty;
            CurrentLotName = string.Empty;

            StopRamp();
        }

        /// <summary>
        /// Pressure tolerance is enabled only while at least one present MFC has a set point above
        /// 0.001. It is re-evaluated on every TimeWait pass, so it follows set points the step's
        /// commands changed.
        /// </summary>
        private void CheckPressureStability()
        {
            if (DeviceModel.PressureControl != null)
            {
                DeviceModel.PressureControl.EnableTolerance = (DeviceModel.MfcGas1 != null && DeviceModel.MfcGas1.SetPoint > 0.001) ||
                                               (DeviceModel.MfcGas2 != null && DeviceModel.MfcGas2.SetPoint > 0.001) ||
                                               (DeviceModel.MfcGas3 != null && DeviceModel.MfcGas3.SetPoint > 0.001) ||
                                               (DeviceModel.MfcGas4 != null && DeviceModel.MfcGas4.SetPoint > 0.001) ||
                                               (DeviceModel.MfcGas5 != null && DeviceModel.MfcGas5.SetPoint > 0.001);
            }
        }

        /// <summary>
        /// Called repeatedly to drive the run. It returns RUN while the recipe is in progress,
        /// CLEAR once it has completed, and TMO on Error or on any exception inside the switch.
        /// </summary>
        public Result Monitor()
        {
            string strInfo = string.Empty;

            // Throttled internally, so most calls return without recalculating.
            CalcEstimatedRecipeEndTime();

            // Valve handling runs on every call whatever the state. Each MFC's valve is open
            // exactly when its set point is above 0, and strInfo is overwritten by each call.
            if (DeviceModel.ValveMfc1 != null && DeviceModel.MfcGas1 != null)
                DeviceModel.ValveMfc1.TurnValve(DeviceModel.MfcGas1.SetPoint > 0, out strInfo);
            if (DeviceModel.ValveMfc2 != null && DeviceModel.MfcGas2 != null)
                DeviceModel.ValveMfc2.TurnValve(DeviceModel.MfcGas2.SetPoint > 0, out strInfo);
            if (DeviceModel.ValveMfc3 != null && DeviceModel.MfcGas3 != null)
                DeviceModel.ValveMfc3.TurnValve(DeviceModel.MfcGas3.SetPoint > 0, out strInfo);
            if (DeviceModel.ValveMfc4 != null && DeviceModel.MfcGas4 != null)
                DeviceModel.ValveMfc4.TurnValve(DeviceModel.MfcGas4.SetPoint > 0, out strInfo);
            if (DeviceModel.ValveMfc5 != null && DeviceModel.MfcGas5 != null)
                DeviceModel.ValveMfc5.TurnValve(DeviceModel.MfcGas5.SetPoint > 0, out strInfo);
            // The final process gas valve opens when any present MFC has a set point above 0.
            if (DeviceModel.ValveProcessGasFinal != null)
                DeviceModel.ValveProcessGasFinal.TurnValve((DeviceModel.MfcGas1 != null && DeviceModel.MfcGas1.SetPoint > 0) ||
                                                        (DeviceModel.MfcGas2 != null && DeviceModel.MfcGas2.SetPoint > 0) ||
                                                        (DeviceModel.MfcGas3 != null && DeviceModel.MfcGas3.SetPoint > 0) ||
                                                        (DeviceModel.MfcGas4 != null && DeviceModel.MfcGas4.SetPoint > 0) ||
                                                        (DeviceModel.MfcGas5 != null && DeviceModel.MfcGas5.SetPoint > 0), out strInfo);

            


            lock (_recipeLocker)
            {
                try
                {
                    switch (_state)
                    {
                        case RecipeEngineState.ExecStep:
                            // On a loop start step with LoopCount L, CurrentLoopCount counts
                            // passes: the first entry makes it 1 and each jump back adds 1. With L
                            // = 2, the body runs twice. With L = 0 the count stays 0 and the body
                            // runs once.
                            if (_recipeStepList[CurStepNum].IsLoopStartStep)
                            {

                                CurStepTotalLoopCount = _recipeStepList[CurStepNum].LoopCount;
                                if (CurStepTotalLoopCount == 0)
                                {
                                    CurrentLoopCount = 0;
                                }
                                else
                                {
                                    CurrentLoopCount++;
                                }
                            }

                            // The timer is restarted on every entry, so each loop pass gets the
                            // full step time.
                            StepTimer.Start(_recipeStepList[CurStepNum].StepTime * 1000);

                            // Step numbers in records and events are 1-based, CurStepNum + 1.
                            ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunBeginStep, (CurStepNum + 1).ToString(),
                                string.Format(Torrozo.RT.Properties.Resources.Process_Monitor_RecipeRunningStartStep01, CurStepNum + 1, _recipeStepList[CurStepNum].StepName));
                            EV.PostMessage(Module, EventEnum.RecipeStep, Module, CurrentRecipeRunningName, CurStepNum + 1, _recipeStepList[CurStepNum].StepName);

                            // Each command goes to DEVICE with the step duration in milliseconds
                            // as its time argument, or 0 when the step is a jump step. Commands
                            // DEVICE cannot do are reported and skipped.
                            foreach (var cmd in _recipeStepList[CurStepNum].RecipeCommands)
                            {
                                if (!DEVICE.CanDo(cmd.Key))
                                {
                                    EV.PostMessage(Module, EventEnum.SkipUnsupportCommand, Module, cmd.Key);
                                    continue;
                                }

                                int timeMs = (int)(_recipeStepList[CurStepNum].StepTime * 1000);
                                if (_recipeStepList[CurStepNum].IsJumpStep) timeMs = 0;
                                DEVICE.Do(cmd.Key, timeMs, false, _recipeStepList[CurStepNum].RecipeCommands[cmd.Key]);
                            }
                            // After all commands are issued, the step waits on its timer.
                            _state = RecipeEngineState.TimeWait;

                            break;
                        case RecipeEngineState.TimeWait:
                            CheckPressureStability();
                            // The step completes only when the timer runs out;
                            // SkipCurrentRecipeStep can force completion earlier.
                            if (StepTimer.IsTimeout())
                            {
                                _state = RecipeEngineState.StepCompleted;
                            }
                            break;
                        // Moves straight to StepCompleted on the next pass.
                        case RecipeEngineState.ConditionWait:
                            _state = RecipeEngineState.StepCompleted;
                            break;
                        // Nothing happens until ResumeRecipe or AbortRecipe replaces the state.
                        case RecipeEngineState.Paused:
                            break;
                        case RecipeEngineState.StepCompleted:
                            EV.PostMessage(Module, EventEnum.RecipeEndStep, Module, CurrentRecipeRunningName, CurStepNum + 1);
                            ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunEndStep, (CurStepNum + 1).ToString(), string.Format("recipe running：end step {0}", CurStepNum + 1));

                            // At a loop end, the loop count is re-read from the nearest loop start
                            // at or before this step, in case the list was replaced mid-loop.
                            if (_recipeStepList[CurStepNum].IsLoopEndStep)
                            {
                                for (int i = CurStepNum; i >= 0; i--)
                                {
                                    if (_recipeStepList[i].IsLoopStartStep)
                                    {
                                        CurStepTotalLoopCount = _recipeStepList[i].LoopCount;
                                        break;
                                    }
                                }

                                // Once CurrentLoopCount reaches the count, the counters are
                                // cleared and the run moves past the loop end. Otherwise it jumps
                                // back to the loop start found below, where ExecStep adds one
                                // pass. If no start exists, the throw is caught below and Monitor
                                // returns TMO.
                                if (CurrentLoopCount >= CurStepTotalLoopCount)
                                {
                                    CurStepTotalLoopCount = 0;
                                    CurrentLoopCount = 0;
                                    CurStepNum++;
                                }
                                else
                                {
                                    int j = CurStepNum - 1;
                                    int idxLoopStartStep = -1;

                                    while (j >= 0)
                                    {
                                        if (_recipeStepList[j].IsLoopStartStep)
                                        {
                                            idxLoopStartStep = j;
                                            break;
                                        }
                                        j--;
                                    }

                                    if (idxLoopStartStep == -1) throw new Exception("Loop End control error");

                                    CurStepNum = idxLoopStartStep;
                                }
                            }
                            else
                            {
                                CurStepNum++;
                            }

                            // Stepping past the last step clamps CurStepNum back to the last
                            // index, so the index-based properties stay in range. CLEAR is
                            // returned on this same call.
                            if (CurStepNum >= _recipeStepList.Count)
                            {
                                CurStepNum = _recipeStepList.Count - 1;
                                _state = RecipeEngineState.RecipeCompleted;
                                return Result.CLEAR;
                            }
                            else
                            {
                                _state = RecipeEngineState.ExecStep;
                            }

                            break;
                        // Both end states repeat their result on every later call.
                        case RecipeEngineState.RecipeCompleted:
                            return Result.CLEAR;
                        case RecipeEngineState.Error:
                            return Result.TMO;
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and reported with the 1-based step, and _state is left
                    // as it was.
                    EV.PostMessage(Module, EventEnum.RecipeStopInError, Module, CurStepNum + 1, "语法错误");
                    LOG.Write(e);
                    return Result.TMO;
                }
            }

            return Result.RUN;
        }

        /// <summary>
        /// Only TimeWait and ConditionWait can pause, so a call during ExecStep or StepCompleted is
        /// ignored. A second call while already paused is also ignored.
        /// </summary>
        public void PauseRecipe()
        {
            if (_state != RecipeEngineState.TimeWait && _state != RecipeEngineState.ConditionWait)
                return;

            if (!IsPaused)
            {
                IsPaused = true;

                _pausedState = _state;
                _state = RecipeEngineState.Paused;

                // Starting at 0 makes its elapsed time the exact pause length.
                _beginPauseTimer.Start(0);

                // The record's data field holds the 0-based step, while the message shows the
                // 1-based step.
                ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunPause, CurStepNum.ToString(), string.Format(Torrozo.RT.Properties.Resources.Process_PauseRecipe_工艺运行中当前第0步暂停, CurStepNum + 1));
                EV.PostMessage(Module, EventEnum.RecipePaused, Module, CurrentRecipeRunningName, CurStepNum + 1);

                StopRamp();
            }
        }

        /// <summary>
        /// Does nothing unless paused. The recipe XML is rewritten before IsPaused is cleared,
        /// because PausedTime reads 0 once IsPaused is false. The saved state is then restored,
        /// StepTimer extended, and the step's commands issued again.
        /// </summary>
        public void ResumeRecipe()
        {
            if (IsPaused)
            {
                //当NX接收到PausedTime信号时，将配方中第N步的时间增加PausedTime的时长，并将修改后的配方保存为当前正在运行的配方，以此达到step time = total time - remain time
                string recipeContent = CurrentRecipeContent;
                // The XML Step node at the same index as CurStepNum is taken to be the current
                // step.
                int currentStep = CurStepNum;
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(recipeContent);
                var stepList = xmldoc.SelectNodes("/TableRecipeData/Step");

                if (currentStep >= 0 && currentStep < stepList.Count)
                {
                    var xmlElement = stepList[currentStep] as XmlElement;
                    // Configured time plus pause length, formatted as hours:minutes:seconds with
                    // the fraction dropped. For example, 60000 plus 15000 gives 75000 ms and
                    // "00:01:15".
                    double tmpSpan = CurStepTotalTime + PausedTime;
                    if (tmpSpan < 0) tmpSpan = 0;
                    TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, (int)tmpSpan);
                    var strTime = string.Format("{0}:{1}:{2}",
                                  ((int)timeSpan.TotalHours).ToString("00"),
                                  timeSpan.Minutes.ToString("00"),
                                  timeSpan.Seconds.ToString("00"));

                    xmlElement.SetAttribute("Time", strTime);

                    LOG.Write(string.Format("执行Resume命令，将当前第{0}步时间修改为{1}", currentStep, strTime));

                    // UpdateRecipe renames the running recipe and replaces the step list, so the
                    // commands re-issued below carry the lengthened step time.
                    UpdateRecipe(xmldoc.OuterXml);
                }

                IsPaused = false;
                _state = _pausedState;

                ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunContinue, CurStepNum.ToString(), string.Format("工艺运行中：当前第{0}步，取消暂停", CurStepNum + 1));
                EV.PostMessage(Module, EventEnum.RecipeResumed, Module, CurrentRecipeRunningName, CurStepNum + 1);

                // Extends the step timer by the pause length, so the time already run before the
                // pause still counts toward the step.
                StepTimer.Restart(StepTimer.GetTotalTime() + _beginPauseTimer.GetElapseTime());



                // Commands are re-sent because PauseRecipe stopped ramps; unsupported ones are
                // skipped as in Monitor.
                foreach (var cmd in _recipeStepList[CurStepNum].RecipeCommands)
                {
                    if (!DEVICE.CanDo(cmd.Key))
                    {
                        EV.PostMessage(Module, EventEnum.SkipUnsupportCommand, Module, cmd.Key);
                        continue;
                    }

                    int timeMs = (int)(_recipeStepList[CurStepNum].StepTime * 1000);
                    if (_recipeStepList[CurStepNum].IsJumpStep) timeMs = 0;
                    DEVICE.Do(cmd.Key, timeMs, false, _recipeStepList[CurStepNum].RecipeCommands[cmd.Key]);
                }
            }
        }

        /// <summary>
        /// Resumes first so a paused run leaves the Paused state, and its step time is rewritten as
        /// any resume would.
        /// </summary>
        public void AbortRecipe()
        {
            ResumeRecipe();

            // Setting RecipeCompleted makes Monitor return CLEAR on its next cycle. Exit still
            // reports an abort, because it reads _isAborted too.
            _state = RecipeEngineState.RecipeCompleted;
            // Exit reads this flag to report the run as aborted.
            _isAborted = true;
            // The estimate drops to 0 only when the throttle allows a recalculation.
            CalcEstimatedRecipeEndTime();

            StopRamp();

            // The step is recorded 0-based in the data field and 1-based in the text.
            ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunContinue, CurStepNum.ToString(), string.Format("recipe running：aborted in step {0}", CurStepNum + 1));
            EV.PostMessage(Module, EventEnum.RecipeAbort, Module, Torrozo.RT.Properties.Resources.Process_AbortRecipe_UserAbortedRecipe); //用户中断了工艺程序
        }

        /// <summary>
        /// 跳过当前步骤
        /// </summary>
        public void SkipCurrentRecipeStep()
        {
            //NX要求该接口在暂停时不可用,此处判断是对外来请求的保护
            if (_state == RecipeEngineState.Paused)
            {
                // Rejected while paused, and the request is reported as not valid in that state.
                EV.PostMessage(Module, EventEnum.JobActionNotValid, new object[] { Module, "Pause Recipe", "Skip to next step" });
                return;
            }

            //NX需要暂停时间和RF值，当NX接收到跳过信号时，需要将配方中第N步的时间减少剩余时间的时长(如果是暂停后跳过，剩余时间不准确(略大于已暂停的时间)，所以不能以暂停后的剩余时间为依据)

            try
            {
                //读取当前的配方，将当前步骤配方时间重置
                string recipeContent = CurrentRecipeContent;
                // The step's Time is rewritten to the time already run, clamped at 0. For example,
                // a total of 60000 with 45000 left gives 15000 and "00:00:15". A parse failure is
                // logged and the state check below still runs.
                int currentStep = CurStepNum;
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(recipeContent);
                var stepList = xmldoc.SelectNodes("/TableRecipeData/Step");

                if (currentStep >= 0 && currentStep < stepList.Count)
                {
                    var xmlElement = stepList[currentStep] as XmlElement;
                    //计算出当前步骤跳过后的剩余流转时间（配方上的剩余时间）= 已运行时间 = 当前步骤配方配置总时间 - 当前剩余时间
                    var diffspan = CurStepTotalTime - CurStepLeftTime;
                    if (diffspan < 0) diffspan = 0;
                    TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, (int)diffspan);
                    var strTime = string.Format("{0}:{1}:{2}", ((int)timeSpan.TotalHours).ToString("00"), timeSpan.Minutes.ToString("00"), timeSpan.Seconds.ToString("00"));
                    //回写配方
                    xmlElement.SetAttribute("Time", strTime);
                    LOG.Write(string.Format("step skipped，step {0} time changed to {1}", currentStep, strTime));
                    UpdateRecipe(xmldoc.OuterXml);
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }

            // Only the waiting states jump to StepCompleted. From other states the recipe is still
            // rewritten, but the step is not skipped.
            if (_state == RecipeEngineState.ConditionWait || _state == RecipeEngineState.TimeWait)
            {
                _state = RecipeEngineState.StepCompleted;

                EV.PostMessage(Module, EventEnum.RecipeSkip, Module, CurrentRecipeRunningName, CurStepNum + 1);
                ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunSkipStep, CurStepNum.ToString(), string.Format("Recipe Running：current step {0}，skip to next step", CurStepNum + 1));
            }
        }

        /// <summary>
        /// Parses under _recipeLocker; on failure it posts an error and returns false with nothing
        /// changed. On success it renames the run, swaps the step list and content, and records and
        /// saves the new version. CurStepNum is kept, so the run carries on at the same index in
        /// the new list.
        /// </summary>
        public bool UpdateRecipe(string newRecipeContent)
        {
            lock (_recipeLocker)
            {
                RecipeHead newRecipeHead;
                List<RecipeStep> newRecipeStepList;

                var parseResult = Recipe.Parse(newRecipeContent, out newRecipeHead, out newRecipeStepList);
                if (!parseResult)
                {
                    EV.PostMessage(Module, EventEnum.RecipeRunningUpdateError, Module, CurrentRecipeRunningName);
                    return false;
                }

                string currentRunningRecipeName = CurrentRecipeRunningName;

                // The name is a timestamp, the base name and the change number. Post-increment
                // puts the old number in the name and leaves RecipeChangeNo one higher.
                CurrentRecipeRunningName = $"{DateTime.Now.ToString("yyyyMMddHHmmss")}-{CurrentRecipeBaseName}-({RecipeChangeNo++})";
                _recipeStepList = newRecipeStepList;
                CurrentRecipeContent= newRecipeContent;

                ProcessRecorder.Instance.UpdateProcessRecipeName(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CurrentRecipeRunningName);

                EV.PostMessage(Module, EventEnum.RecipeRunningUpdated, Module, currentRunningRecipeName, CurStepNum + 1, CurrentRecipeRunningName);
                ProcessRecorder.Instance.AddRecord(PMEntity.Instance.CurrentRunningJob.RecipeRunId, CarrierDataType.FormulatedRunUpdateRecipe, CurStepNum.ToString(), string.Format("工艺运行中：当前第{0}步，更新程序：{1}", CurStepNum + 1, CurrentRecipeRunningName));
                // History is saved under ModuleName.PM1 with the new name and content.
                RecipeFileManager.Instance.SaveRecipeHistory(ModuleName.PM1.ToString(), CurrentRecipeRunningName, CurrentRecipeContent, true);
            }
            return true;
        }

        public override string ToString()
        {
            return "recipe running";
        }

        protected void sendRecipeStopToSmart()
        {
        }

        /// <summary>
        /// 预估工艺运行剩余总时间
        /// </summary>
        /// <returns></returns>
        protected void CalcEstimatedRecipeEndTime()
        {
            // Recalculates at most once a second, since the timer is re-armed on each pass that
            // gets through. The estimate is reset to 0 and stays 0 after completion or with an
            // out-of-range step.
            try
            {
                if (!_estimatedTimeCalcTimer.IsTimeout()) return;
                _estimatedTimeCalcTimer.Start(1000);

                EstimatedTotalLeftTime = 0;

                if (_state == RecipeEngineState.RecipeCompleted) return;

                if (CurStepNum < 0 || CurStepNum > _recipeStepList.Count - 1) return;

                //从当前剩余时间开始计算
                if (CurStepLeftTime > 0)
                {
                    EstimatedTotalLeftTime = CurStepLeftTime;
                }

                // The estimate starts from the current step's remaining time when that is
                // positive. The forward scan then counts the step as inside a loop if a loop end
                // comes before any later loop start; reaching the list's end counts as not inside.
                int beginStep = CurStepNum;
                bool looped = false;

                int idxStart = 0;
                int idxEnd = 0;

                //循环判断当前步骤是否已经处于一个循环范围之内
                for (int i = CurStepNum; i < _recipeStepList.Count; i++)
                {
                    if (_recipeStepList[i].IsLoopEndStep)
                    {
                        idxEnd = i;
                        looped = true;
                        break;
                    }
                    if (i > CurStepNum && _recipeStepList[i].IsLoopStartStep)
                    {
                        looped = false;
                        break;
                    }
                }

                //如果当前处于循环范围内
                if (looped)
                {
                    // Steps after the current one, up to the loop end, are counted for this pass
                    // plus the passes left. Steps from the loop start through the current one are
                    // counted only for passes left. For example, with LoopCount 3, pass 1 and 10 s
                    // steps, a later step adds 30000 and an earlier one 20000.
                    idxStart = CurStepNum;

                    for (int i = CurStepNum; i >= 0; i--)
                    {
                        if (_recipeStepList[i].IsLoopStartStep)
                        {
                            idxStart = i;
                            break;
                        }
                    }

                    for (int i = CurStepNum + 1; i <= idxEnd; i++)
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000 * (_recipeStepList[idxStart].LoopCount - CurrentLoopCount + 1);
                    }
                    for (int i = idxStart; i <= CurStepNum; i++)
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000 * (_recipeStepList[idxStart].LoopCount - CurrentLoopCount);
                    }

                    // The remaining steps are then summed from just past this loop's end.
                    beginStep = idxEnd + 1;
                }
                else
                {
                    beginStep = CurStepNum + 1;
                }

                // Top-level loops after that point add the sum of their steps from start through
                // end, times LoopCount, and i jumps to the loop end. Plain steps add their time
                // once.
                for (int i = beginStep; i < _recipeStepList.Count; i++)
                {
                    if (_recipeStepList[i].IsLoopStartStep)
                    {
                        idxStart = i;
                        idxEnd = i + 1;
                        double subtotal = 0;

                        for (int j = i; j < _recipeStepList.Count; j++)
                        {
                            subtotal += _recipeStepList[j].StepTime * 1000;

                            if (_recipeStepList[j].IsLoopEndStep)
                            {
                                idxEnd = j;
                                break;
                            }
                        }

                        EstimatedTotalLeftTime += subtotal * _recipeStepList[idxStart].LoopCount;
                        i = idxEnd;
                        continue;
                    }
                    EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000;
                }

            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

    }
}
