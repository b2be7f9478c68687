/*
 * Runs the process chamber as a message-driven state machine: each operation (vent, pump down,
 * stop pump, gas flow, stop gas flow, RF power, cycle purge, leak check, and the recipe path from
 * load through pre-process, process and post-process) pairs a start handler with a TIME_OUT
 * handler that polls the matching routine until it ends. Handlers often call PostMsg to queue the
 * next message, so a recipe moves through its states by chaining messages. The constructor builds
 * the transition table and publishes live values to the data center. It also registers host events
 * and two operator commands. Alarms, resets and auto/manual switching are handled here, and MES
 * job records and error reports are sent from background tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.MES;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Job;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Utilities;
using Torrozo.RT.FactoryAutomation;
using Torrozo.RT.Properties;
using Torrozo.Triton160.Common;
using Torrozo.Triton160.RT.Device;
using Torrozo.Triton160.RT.Routine.PM;
using Torrozo.Triton160.RT.Routine.Process;

namespace Torrozo.Triton160.RT.Module
{
    /// <summary>
    /// Chamber entity registered as a singleton; all state lives in fsm and the routine fields, and
    /// every public value is read through the data-center getters or the properties below.
    /// </summary>
    public class PMEntity : Entity
    {
        /// <summary>
        /// Messages the state machine accepts; each value is cast to int for the transition table
        /// and mapped to its name in the constructor.
        /// </summary>
        public enum MSG
        {
            Idle,
            SetAutoMode,
            SetManualMode,
            Abort,
            Vent,
            PumpDown,
            StopPumpDown,
            GasFlow,
            StopGasFlow,
            RfPower,
            CyclePurge,
            LeakCheck,
            RunRecipe,
            Process,
            PreProcess,
            PostProcess,
            RecipeAbort,
            RecipeSkipStep,
            RecipePause,
            RecipeResume,
            RecipeUpdate,
            Error,
            Reset
        }

        /// <summary>
        /// Start times and last measured spans for the three clocks. The spans are only refreshed
        /// while the matching states are active, so after leaving them the published time freezes
        /// at its last value until the next start time is set.
        /// </summary>
        private DateTime _pumpStartTime = new DateTime();
        private TimeSpan _pumpElapsedTime = new TimeSpan();
        private DateTime _recipeStartTime = new DateTime();
        private TimeSpan _recipeElapsedTime = new TimeSpan();
        private DateTime _leakCheckStartTime = new DateTime();
        private TimeSpan _leakCheckElapsedTime = new TimeSpan();

        // Event names
        const string EventCarrierLoaded = "CarrierLoaded";
        const string EventCarrierUnloaded = "CarrierUnloaded";
        const string EventLotStart = "LotStart";
        const string EventLotFinished = "LotFinished";
        const string EventEquipmentStatusChanged = "EquipmentStatusChanged";
        const string EventEquipmentModeChanged = "EquipmentModeChanged";
        /// <summary>
        /// Last EquipmentStatus code returned to the data center, used to detect a change and raise
        /// EquipmentStatusChanged once per change.
        /// </summary>
        private int _preEquipmentState;

        /// <summary>
        /// Shared instance from the generic singleton holder; the same object serves the data
        /// center callbacks and operator commands registered in the constructor.
        /// </summary>
        public static PMEntity Instance => Singleton<PMEntity>.Instance;

        public string Name { get; set; }

        public bool IsIdle => fsm.State == (int)PMState.IDLE;

        public string Status => fsm.State.ToString();

        public bool IsAutoMode { get; private set; } = false;
        /// <summary>
        /// True in all four recipe states, from RUNRECIPE through PostProcess; fEnterError reads it
        /// to decide whether to report the lot as finished.
        /// </summary>
        public bool IsProcessMode => fsm.State == (int)PMState.RUNRECIPE ||
                                     fsm.State == (int) PMState.PROCESS || 
                                     fsm.State == (int)PMState.PRE_PROCESS || 
                                     fsm.State == (int)PMState.PostProcess;

        /// <summary>
        /// Only PROCESS counts here, so this stays false during recipe loading, pre-process and
        /// post-process even though IsProcessMode is true then.
        /// </summary>
        public bool IsRunRecipe => fsm.State == (int)PMState.PROCESS;
        public JobInfo CurrentRunningJob { get; set; }

        /// <summary>
        /// Formats the pump clock as hours:minutes:seconds, with hours taken from TotalHours so
        /// they can exceed 24; for example 1 day 2 h 5 min 7 s gives "26:05:07".
        /// </summary>
        private string PumpTime
        {
            get
            {
                // PRE_PROCESS also advances the clock because fStartPreProcess resets
                // _pumpStartTime, so pumping done for a recipe is timed too.
                if (fsm.State == (int)PMState.PUMP || fsm.State == (int)PMState.PRE_PROCESS)
                    _pumpElapsedTime = DateTime.Now - _pumpStartTime;
                return $"{((int)_pumpElapsedTime.TotalHours).ToString("00")}:{_pumpElapsedTime.Minutes.ToString("00")}:{_pumpElapsedTime.Seconds.ToString("00")}";
            }
        }

        /// <summary>
        /// Pressure is treated as ready when the main pump runs and the chamber pumping valve
        /// reports open; this also gates IsGasFlowingOkForProcess.
        /// </summary>
        private bool IsPumpingOkForProcess => DeviceModel.MainPump.IsRunning && DeviceModel.ValveChamberPumping.Status;

        /// <summary>
        /// Gas flow counts as stable only when all four conditions hold in order: pumping ready,
        /// final process gas valve open, at least one of the five MFC valves open, and at least one
        /// of the five MFCs reading above 0.1. The open valve and the flowing MFC need not be the
        /// same channel.
        /// </summary>
        private bool IsGasFlowingOkForProcess
        {
            get
            {
                if (!IsPumpingOkForProcess)
                    return false;
                if (DeviceModel.ValveProcessGasFinal == null || !DeviceModel.ValveProcessGasFinal.Status) return false;
                IoValve[] gasValves =
                {
                    DeviceModel.ValveMfc1, DeviceModel.ValveMfc2, DeviceModel.ValveMfc3, DeviceModel.ValveMfc4,
                    DeviceModel.ValveMfc5
                };
                // Null valves are skipped, so a chamber with fewer fitted gas lines still passes
                // as long as one fitted valve is open.
                if (!Array.Exists(gasValves, v => v != null && v.Status)) return false;

                IoMfc[] mfcs =
                {
                    DeviceModel.MfcGas1, DeviceModel.MfcGas2, DeviceModel.MfcGas3, DeviceModel.MfcGas4,
                    DeviceModel.MfcGas5
                };
                // Feedback must be strictly above 0.1; a reading of exactly 0.1 does not count as
                // flowing.
                if (!Array.Exists(mfcs, m => m != null && m.FeedBack > 0.1)) return false;

                return true;
            }
        }

        /// <summary>
        /// Recipe clock, started in fProcessLoadRecipe, so it includes loading, pre-process
        /// pumping, the process itself and post-process.
        /// </summary>
        public string RecipeElapsedTime //run
        {
            get
            {
                if (fsm.State == (int)PMState.RUNRECIPE ||
                     fsm.State == (int)PMState.PRE_PROCESS ||
                     fsm.State == (int)PMState.PROCESS || 
                     fsm.State == (int)PMState.PostProcess)
                    _recipeElapsedTime = DateTime.Now - _recipeStartTime;
                return $"{((int)_recipeElapsedTime.TotalHours).ToString("00")}:{_recipeElapsedTime.Minutes.ToString("00")}:{_recipeElapsedTime.Seconds.ToString("00")}";
            }
        }

        /// <summary>
        /// Leak check clock, started in fStartLeakCheck and advanced only while in LEAKCHECK; same
        /// hour-overflow format as PumpTime.
        /// </summary>
        private string LeakCheckElapseTime
        {
            get
            {
                if (fsm.State == (int)PMState.LEAKCHECK)
                    _leakCheckElapsedTime = DateTime.Now - _leakCheckStartTime;
                return $"{((int)_leakCheckElapsedTime.TotalHours).ToString("00")}:{_leakCheckElapsedTime.Minutes.ToString("00")}:{_leakCheckElapsedTime.Seconds.ToString("00")}";
            }
        }

        /// <summary>
        /// One routine per operation, all created with the PM module name; each must be initialized
        /// in Init before its Start is called by the handlers below.
        /// </summary>
        private VentRoutine _ventRoutine = new VentRoutine(ModuleName.PM.ToString(), "Vent");
        private PumpDownRoutine _pumpRoutine = new PumpDownRoutine(ModuleName.PM.ToString(), "Pump");
        private StopPumpRoutine _stopPumpRoutine = new StopPumpRoutine(ModuleName.PM.ToString(), "Stop Pump");
        private GasFlowRoutine _gasFlowRoutine = new GasFlowRoutine(ModuleName.PM.ToString(), "Gas Flow");
        private StopGasFlowRoutine _stopGasFlowRoutine = new StopGasFlowRoutine(ModuleName.PM.ToString(), "Stop Gas Flow");
        private RfPowerRoutine _rfPowerRoutine = new RfPowerRoutine(ModuleName.PM.ToString(), "Rf PowerOn");
        private CyclePurgeRoutine cyclePurgeRoutine = new CyclePurgeRoutine(ModuleName.PM.ToString(), "Cycle Purge");
        private Process processRoutine = new Process(ModuleName.PM.ToString(), "Process");
        private PreProcess preProcessRoutine = new PreProcess(ModuleName.PM.ToString(), "PreProcess");
        private PostProcess postProcessRoutine = new PostProcess(ModuleName.PM.ToString(), "PostProcess");
        private LeakCheckRoutine _leakCheckRoutine = new LeakCheckRoutine(ModuleName.PM.ToString(), "Leak Check");

        /// <summary>
        /// Text shown for the recipe run, set by the recipe handlers at each step and published as
        /// StateData.Status.
        /// </summary>
        private string _processStatus = string.Empty;

        public PMEntity()
        {
            Running = false;
            IsAutoMode = false;

            // module init
            Name = "Chamber";
            // Starts in INIT; the row below moves to IDLE on MSG.Idle, and both handlers for that
            // step always return true.
            fsm = new StateMachine<PMEntity>(Name, (int)PMState.INIT, 50);

            #region  state machine

            // Init - Idle
            EnterExitTransition((int)PMState.INIT, fEnterInit, (int)MSG.Idle);
            Transition((int)PMState.INIT, (int)MSG.Idle, fInit, (int)PMState.IDLE);

            // The ERROR row runs fEnterError when the state is entered.
            EnterExitTransition((int)PMState.ERROR, fEnterError, (int)FSM_MSG.NONE);
            // WARNING is accepted in any state and keeps the current state; ALARM is accepted in
            // any state and targets ERROR, with fAlarm deciding per state.
            AnyStateTransition((int)FSM_MSG.WARNING, fWarning, (int)FSM_STATE.SAME_STATE);
            AnyStateTransition((int)FSM_MSG.ALARM, fAlarm, (int)PMState.ERROR);

            // ResetError
            AnyStateTransition((int)MSG.Reset, fReset, (int)PMState.IDLE);

            // Auto/Manual
            Transition((int)PMState.IDLE, (int)MSG.SetAutoMode, fSetAutoMode, (int)PMState.IDLE);
            Transition((int)PMState.IDLE, (int)MSG.SetManualMode, fSetManualMode, (int)PMState.IDLE);

            // Vent
            Transition((int)PMState.IDLE, (int)MSG.Vent, fStartVent, (int)PMState.VENT);
            // Each operation follows the same shape: IDLE plus a command message runs a start
            // handler and targets the busy state, TIME_OUT in that state runs a monitor handler
            // targeting IDLE, and Abort runs an abort handler targeting IDLE.
            Transition((int)PMState.VENT, (int)FSM_MSG.TIME_OUT, fVent, (int)PMState.IDLE);
            Transition((int)PMState.VENT, (int)MSG.Abort, fAbortVent, (int)PMState.IDLE);
            // Vent and pump can switch directly into each other without passing through IDLE; the
            // handlers abort the running routine first.
            Transition((int)PMState.VENT, (int)MSG.PumpDown, fVentToPumping, (int)PMState.PUMP);

            // Pump Down
            Transition((int)PMState.IDLE, (int)MSG.PumpDown, fStartPumpDown, (int)PMState.PUMP);
            Transition((int)PMState.PUMP, (int)FSM_MSG.TIME_OUT, fPumpDown, (int)PMState.IDLE);
            Transition((int)PMState.PUMP, (int)MSG.Abort, fAbortPumping, (int)PMState.IDLE);
            Transition((int)PMState.PUMP, (int)MSG.Vent, fPumpingToVent, (int)PMState.VENT);

            // Stop Pump Down
            Transition((int)PMState.IDLE, (int)MSG.StopPumpDown, fStartStopPump, (int)PMState.STOP_PUMP);
            Transition((int)PMState.STOP_PUMP, (int)FSM_MSG.TIME_OUT, fStopPump, (int)PMState.IDLE);
            Transition((int)PMState.STOP_PUMP, (int)MSG.Abort, fAbortStopPump, (int)PMState.IDLE);

            // Gas flow
            Transition((int)PMState.IDLE, (int)MSG.GasFlow, fStartGasFlow, (int)PMState.GAS_FLOW);
            Transition((int)PMState.GAS_FLOW, (int)FSM_MSG.TIME_OUT, fGasFlow, (int)PMState.IDLE);
            Transition((int)PMState.GAS_FLOW, (int)MSG.Abort, fAbortGasFlow, (int)PMState.IDLE);

            // Stop gas flow
            Transition((int)PMState.IDLE, (int)MSG.StopGasFlow, fStartStopGasFlow, (int)PMState.STOP_GAS_FLOW);
            Transition((int)PMState.STOP_GAS_FLOW, (int)FSM_MSG.TIME_OUT, fStopGasFlow, (int)PMState.IDLE);
            Transition((int)PMState.STOP_GAS_FLOW, (int)MSG.Abort, fAbortStopGasFlow, (int)PMState.IDLE);

            // RF Power
            Transition((int)PMState.IDLE, (int)MSG.RfPower, fStartRfPower, (int)PMState.RFPOWER);
            Transition((int)PMState.RFPOWER, (int)FSM_MSG.TIME_OUT, fRfPower, (int)PMState.IDLE);
            Transition((int)PMState.RFPOWER, (int)MSG.Abort, fAbortRfPower, (int)PMState.IDLE);

            // LeakCheck
            Transition((int)PMState.IDLE, (int)MSG.LeakCheck, fStartLeakCheck, (int)PMState.LEAKCHECK);
            Transition((int)PMState.LEAKCHECK, (int)FSM_MSG.TIME_OUT, fLeakCheck, (int)PMState.IDLE);
            Transition((int)PMState.LEAKCHECK, (int)MSG.Abort, fAbortLeakCheck, (int)PMState.IDLE);

            // Cycle Purge
            Transition((int)PMState.IDLE, (int)MSG.CyclePurge, fStartCyclePurge, (int)PMState.CYCLE_PURGE);
            Transition((int)PMState.CYCLE_PURGE, (int)FSM_MSG.TIME_OUT, fCyclePurge, (int)PMState.IDLE);
            Transition((int)PMState.CYCLE_PURGE, (int)MSG.Abort, fAbortCyclePurge, (int)PMState.IDLE);

            // Run Recipe
            Transition((int)PMState.IDLE, (int)MSG.RunRecipe, fProcessLoadRecipe, (int)PMState.RUNRECIPE);
            Transition((int)PMState.RUNRECIPE, (int)MSG.PreProcess, fStartPreProcess, (int)PMState.PRE_PROCESS);
            Transition((int)PMState.RUNRECIPE, (int)MSG.Abort, null, (int)PMState.IDLE);
            // In RUNRECIPE, Abort and Error have no handler and go straight back to IDLE;
            // fStartPreProcess posts Error when the routine fails to start.
            Transition((int)PMState.RUNRECIPE, (int)MSG.Error, null, (int)PMState.IDLE);
            Transition((int)PMState.PRE_PROCESS, (int)FSM_MSG.TIME_OUT, fPreProcess, (int)PMState.PRE_PROCESS);
            Transition((int)PMState.PRE_PROCESS, (int)MSG.Abort, fAbortPreProcess, (int)PMState.IDLE);
            Transition((int)PMState.PRE_PROCESS, (int)MSG.RecipeAbort, fAbortPreProcess, (int)PMState.IDLE);
            // Error during pre-process goes to ERROR, while Abort and RecipeAbort go to IDLE; all
            // three stop the routine and the pump the same way.
            Transition((int)PMState.PRE_PROCESS, (int)MSG.Error, fAbortPreProcess, (int)PMState.ERROR);
            Transition((int)PMState.PRE_PROCESS, (int)MSG.Process, fStartProcess, (int)PMState.PROCESS);

            Transition((int)PMState.PROCESS, (int)FSM_MSG.TIME_OUT, fProcess, (int)PMState.PROCESS);
            Transition((int)PMState.PROCESS, (int)MSG.Error, fAbortProcess, (int)PMState.ERROR);
            // An aborted recipe passes through PostProcess so post-process steps still run, while
            // an error during PROCESS goes directly to ERROR.
            Transition((int)PMState.PROCESS, (int)MSG.RecipeAbort, fAbortProcess, (int)PMState.PostProcess);
            Transition((int)PMState.PROCESS, (int)MSG.RecipePause, fPauseProcess, (int)PMState.PROCESS);
            Transition((int)PMState.PROCESS, (int)MSG.RecipeResume, fResumeRecipe, (int)PMState.PROCESS);
            Transition((int)PMState.PROCESS, (int)MSG.RecipeUpdate, fUpdateRecipe, (int)PMState.PROCESS);
            Transition((int)PMState.PROCESS, (int)MSG.RecipeSkipStep, fSkipStep, (int)PMState.PROCESS);
            // fExitProcess runs on any exit from PROCESS, whether by completion, abort or error,
            // so processRoutine.Exit is never skipped.
            EnterExitTransition((int)PMState.PROCESS, fEnterProcess, (int)FSM_MSG.NONE, fExitProcess);

            Transition((int)PMState.PROCESS, (int)MSG.PostProcess, fStartPostProcess, (int)PMState.PostProcess);
            Transition((int)PMState.PostProcess, (int)FSM_MSG.TIME_OUT, fPostProcess, (int)PMState.IDLE);
            Transition((int)PMState.PostProcess, (int)MSG.Abort, fAbortPostProcess, (int)PMState.IDLE);
            Transition((int)PMState.PostProcess, (int)MSG.RecipeAbort, fAbortPostProcess, (int)PMState.IDLE);
            // PostProcess has only an exit handler, which reports the lot finished and closes the
            // job record on every way out of the state.
            EnterExitTransition((int)PMState.PostProcess, null, (int)FSM_MSG.NONE, fExitPostProcess);

            #endregion

            // Publish data to data center
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.AutoMode.ToString(), () => IsAutoMode);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.State.ToString(), () => fsm.State);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.IsPressureOkForProcess.ToString(), () => IsPumpingOkForProcess);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.IsGasFlowStable.ToString(), () => IsGasFlowingOkForProcess);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.PumpTime.ToString(), () => PumpTime);
            // Routine times are divided by 1000 and shown without decimals; for example 12345 is
            // published as "12".
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.StepTotalRfTime.ToString(), () => (processRoutine.CurStepTotalRfTime / 1000.0).ToString("F0"));
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.StepCurrentTime.ToString(), () =>(processRoutine.CurStepElapsedTime/1000.0).ToString("F0"));
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.StepTotalTime.ToString(), () => (processRoutine.CurStepTotalTime/1000.0).ToString("F0"));
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.Status.ToString(), () => _processStatus);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.RecipeTime.ToString(), () => RecipeElapsedTime);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.LeakCheckTime.ToString(), () => LeakCheckElapseTime);
            // This key is built as "PM.LastEvent" in one string, unlike the others that pass
            // module and key separately, and returns the alarm event through EV.GetAlarmEvent.
            DATA.Subscribe(string.Format("{0}.{1}", ModuleName.PM.ToString(), StateData.LastEvent), EV.GetAlarmEvent);
            // Adds one to the routine's step number, so a CurStepNum of 0 is published as step 1.
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.RecipeStep.ToString(), () => processRoutine.CurStepNum + 1);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.RecipeBaseName.ToString(), () =>
            {
                // While pre-processing, the process routine has not yet received the recipe, so
                // the name comes from preProcessRoutine; every other state reads processRoutine.
                switch ((PMState)fsm.State)
                {
                    case PMState.PRE_PROCESS: return preProcessRoutine.CurrentRecipeBaseName;
                }
                return processRoutine.CurrentRecipeBaseName;
            });
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.RecipeCycleLeft.ToString(), () => processRoutine.TotalCycle);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.RecipeRunningName.ToString(), () => processRoutine.CurrentRecipeRunningName);
            DATA.Subscribe(ModuleName.PM.ToString(), StateData.CurrentLotName.ToString(), () =>
            {
                switch ((PMState)fsm.State)
                {
                    case PMState.PRE_PROCESS:return preProcessRoutine.CurrentLotName;
                }
                return processRoutine.CurrentLotName;
            });

            // Published recipe list from the recipe file manager, read fresh on every request.
            DATA.Subscribe("RecipeList", () => Singleton<RecipeFileManager>.Instance.GetRecipes("System", false).ToList());
            DATA.Subscribe("EquipmentMode", () =>
            {
                // Published as 0 for auto and 1 for manual.
                return IsAutoMode ? 0 : 1;
            });
            // Maps the state to a status code: ERROR 3, INIT 0, IDLE 1, anything else 2. The
            // change event is raised from inside the getter, so a change is only detected when the
            // data center reads this value; for example IDLE to PUMP moves the code from 1 to 2
            // and notifies once, and later reads in PUMP stay silent.
            DATA.Subscribe("EquipmentStatus", () =>
            {
                var s = 0;
                switch ((PMState)fsm.State)
                {
                    case PMState.ERROR: s = 3; break;
                    case PMState.INIT: s = 0; break;
                    case PMState.IDLE: s = 1; break;
                    default: s = 2; break;
                }

                if (_preEquipmentState != s)
                {
                    EV.Notify(EventEquipmentStatusChanged, new SerializableDictionary<string, string>());
                }
                _preEquipmentState = s;
                return s;
            });

            // map the state name in state machine
            EnumLoop<PMState>.ForEach(item => { fsm.MapState((int)item, item.ToString()); });
            EnumLoop<MSG>.ForEach(item => fsm.MapMessage((int)item, item.ToString()));

            // Event subscription
            EV.Subscribe(new EventItem("Event", EventCarrierLoaded, "Event Carrier Loaded"));
            EV.Subscribe(new EventItem("Event", EventCarrierUnloaded, "Event Carrier Unloaded"));
            EV.Subscribe(new EventItem("Event", EventLotStart, "EventLotStart"));
            EV.Subscribe(new EventItem("Event", EventLotFinished, "EventLotFinished"));
            EV.Subscribe(new EventItem("Event", EventEquipmentStatusChanged, "EventEquipmentStatusChanged"));
            EV.Subscribe(new EventItem("Event", EventEquipmentModeChanged, "EventEquipmentModeChanged"));

            // Operator command that only raises CarrierLoaded with no parameters and always
            // reports success.
            OP.Subscribe("CarrierLoad", (cmd, args) =>
            {
                var parameters = new SerializableDictionary<string, string>();
                EV.Notify(EventCarrierLoaded, parameters);
                return true;
            });

            // Unload reports the lot, job and recipe base name held by preProcessRoutine, which
            // keeps the values of the last loaded recipe after the run ends.
            OP.Subscribe("CarrierUnload", (cmd, args) =>
            {
                var parameters = new SerializableDictionary<string, string>
                {
                    { "LotId", preProcessRoutine.CurrentLotName },
                    { "JobId", preProcessRoutine.CurrentJobName },
                    { "RecipeId", preProcessRoutine.CurrentRecipeBaseName }
                };
                EV.Notify(EventCarrierUnloaded, parameters);
                return true;
            });
        }

        /// <summary>
        /// Returns the running recipe name and content from whichever routine holds them in the
        /// current state, or two empty strings outside PRE_PROCESS and PROCESS.
        /// </summary>
        public Tuple<string, string> GetRecipeInfo()
        {
            if (fsm.State == (int)PMState.PRE_PROCESS)
                return new Tuple<string, string>(preProcessRoutine.CurrentRecipeRunningName, preProcessRoutine.CurrentRecipeContent);
            else if (fsm.State == (int)PMState.PROCESS)
                return new Tuple<string, string>(processRoutine.CurrentRecipeRunningName, processRoutine.CurrentRecipeContent);
            return new Tuple<string, string>(string.Empty, string.Empty);
        }

        /// <summary>
        /// Validates a message before it is posted. Any message with no transition from the current
        /// state is refused first; then RunRecipe must come from IDLE and the recipe control
        /// messages must come while in PROCESS. On success reason is empty and true is returned.
        /// </summary>
        public override bool Check(int msg, out string reason, params object[] args)
        {
            bool ret = true;

            if (!fsm.FindTransition(fsm.State, msg))
            {
                // The reason text here uses a full-width comma, matching the other messages below.
                reason = $"{Name} is in {(PMState)fsm.State}，can not do {(MSG)msg}";
                return false;
            }

            reason = "";
            switch (msg)
            {
                // The table already allows RunRecipe only from IDLE, so this check repeats that
                // rule with its own reason text.
                case (int)MSG.RunRecipe:
                    if (fsm.State != (int)PMState.IDLE)
                    {
                        reason = $"{Name} Is In {((PMState)fsm.State).ToString()}，Can not do {((MSG)msg).ToString()}";
                        ret = false;
                    }
                    break;
                case (int)MSG.RecipeSkipStep:
                case (int)MSG.RecipePause:
                case (int)MSG.RecipeResume:
                case (int)MSG.RecipeUpdate:
                    if (fsm.State != (int)PMState.PROCESS)
                    {
                        reason = $"{Name} not running recipe，can not do {((MSG)msg).ToString()}";
                        ret = false;
                    }
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Initializes all eleven routines before any handler can start one, then marks the entity
        /// running and calls Default.
        /// </summary>
        protected override bool Init()
        {
            _rfPowerRoutine.Initialize();
            _gasFlowRoutine.Initialize();
            _stopGasFlowRoutine.Initialize();
            _pumpRoutine.Initialize();
            _stopPumpRoutine.Initialize();
            cyclePurgeRoutine.Initialize();
            _ventRoutine.Initialize();
            processRoutine.Initialize();
            preProcessRoutine.Initialize();
            postProcessRoutine.Initialize();
            _leakCheckRoutine.Initialize();

            Running = true;
            Default();
            return true;
        }

        #region Auto/Manual

        /// <summary>
        /// Switching to auto when already in auto returns at once without raising
        /// EquipmentModeChanged, so the event only fires on a real change.
        /// </summary>
        private bool fSetAutoMode(object[] objs)
        {
            if (IsAutoMode == true) return true;

            IsAutoMode = true;
            EV.Notify(EventEquipmentModeChanged, new SerializableDictionary<string, string>());
            EV.PostMessage("System", Triton160EventEnum.UI_NOTIFY, Resources.GlobalLableAutoMode);

            return true;
        }

        /// <summary>
        /// Leaves auto mode unless factory automation is enabled and the host link is both in
        /// OnlineRemote control and EnabledCommunicating; in that case a warning is logged and the
        /// mode stays auto. The handler returns true either way, and the target state is IDLE in
        /// both cases.
        /// </summary>
        private bool fSetManualMode(object[] objs)
        {
            if (IsAutoMode == false) return true;

            if (SC.GetValue<bool>("System_EnableFa") &&
                Singleton<FaManager>.Instance.FaControlState == "OnlineRemote" &&
                Singleton<FaManager>.Instance.FaCommunicationState == "EnabledCommunicating")
            {
                EV.PostWarningLog("System", Resources.SystemInOnlineRemoteModeCanNotSwitchToManualSwitchOffHostControlFirst, 2);
                return true;
            }
            IsAutoMode = false;
            EV.Notify(EventEquipmentModeChanged, new SerializableDictionary<string, string>());
            EV.PostMessage("System", Triton160EventEnum.UI_NOTIFY, Resources.GlobalLableManualMode);

            return true;
        }

        #endregion

        #region Init

        private bool fEnterInit(object[] objs)
        {
            return true;
        }

        private bool fInit(object[] objs)
        {
            return true;
        }

        #endregion

        #region Error

        /// <summary>
        /// Entering ERROR during a recipe reports the lot as finished, using the lot, job and
        /// recipe names from preProcessRoutine.
        /// </summary>
        private bool fEnterError(object[] objs)
        {
            if (IsProcessMode)
            {
                EV.Notify(EventLotFinished, new SerializableDictionary<string, string>
                {
                    { "LotId", preProcessRoutine.CurrentLotName },
                    { "JobId", preProcessRoutine.CurrentJobName },
                    { "RecipeId", preProcessRoutine.CurrentRecipeBaseName }
                });
            }
            return true;
        }

        private bool fWarning(object[] objs)
        {
            return true;
        }

        /// <summary>
        /// Every alarm first closes the MES job record, even in states with no open job. In INIT
        /// the alarm is refused with false. In PROCESS it posts Error, which the PROCESS row
        /// handles through fAbortProcess into ERROR, reports the alarm to MES and returns false. In
        /// every other state it returns true toward ERROR.
        /// </summary>
        private bool fAlarm(object[] objs)
        {
            StartJobRecord(false); //资源统计遇到报警异常正常关闭

            if (fsm.State == (int)PMState.INIT)
                return false;

            if (fsm.State == (int)PMState.PROCESS)
            {
                PostMsg(MSG.Error);
                MESErrorRecordAlarm(processRoutine.CurrentLotName, processRoutine.CurrentRecipeBaseName, objs); //异常时上报MES
                return false;
            }
            if (fsm.State == (int)PMState.ERROR)
            {
                return true;
            }
            return true;

        }
        #endregion
        /// <summary>
        /// Sends the alarm to MES on a background task so the state machine thread does not wait.
        /// The alarm arguments are joined with "|", so ["A", 5] becomes "A|5". The lot string is
        /// split on "/" to write one record per lot, for example "L1/L2/" gives records for L1 and
        /// L2. Nothing is sent unless the configured System_Company value parses to the one Fab
        /// value handled here.
        /// </summary>
        async private void MESErrorRecordAlarm(string lotId, string recipeName, object[] objs)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                string alarmStr = string.Empty;
                if (objs != null && objs.Length > 0)
                {
                    foreach (var item in objs)
                    {
                        alarmStr += item.ToString() + "|";
                    }
                }
                alarmStr = alarmStr.TrimEnd('|');

                // System_Company is stored as an int and converted to the Fab enum through its
                // string form.
                Fab fab = (Fab)Enum.Parse(typeof(Fab), SC.GetValue<int>("System_Company").ToString());
                if (fab == Fab.SELDELIN)
                {
                    List<Core.MES.SELDELIN.RequestMachineErrorRecord> errorRecordList = new List<Core.MES.SELDELIN.RequestMachineErrorRecord>();

                    var fabAutoComm = new Core.MES.SELDELIN.SELDELINFabAuto();
                    lotId = lotId.TrimEnd('/');//删除结尾可能的第一个"/"
                    string[] lotIdArray = lotId.Split('/');
                    foreach (string str in lotIdArray)
                    {
                        var errorRecord = new Core.MES.SELDELIN.RequestMachineErrorRecord();
                        errorRecord.LotId = str;
                        errorRecord.RecipeName = recipeName;
                        errorRecord.MachineNumber = SC.GetSCString("System_SELDELINMachineNumber").Value;
                        errorRecord.MachineType = SC.GetSCString("System_SELDELINMachineType").Value;
                        errorRecord.ErrorMessage = alarmStr;
                        errorRecordList.Add(errorRecord);
                    }
                    fabAutoComm.SaveMachineErrorRecord(errorRecordList);
                }
            });
        }
        #region Reset
        /// <summary>
        /// Reset is accepted from any state but only succeeds in ERROR, where it returns the
        /// chamber to IDLE.
        /// </summary>
        private bool fReset(object[] objs)
        {
            if (fsm.State != (int)PMState.ERROR)
                return false;
            return true;
        }
        #endregion

        public void ToggleChamberStatus()
        {
        }

        public void Default()
        {
        }

        public void AlarmEvent()
        {
        }

        #region Vent

        /// <summary>
        /// Returns false if the routine finishes or fails on its first call and true only while it
        /// is still running; the same pattern is used by the other start handlers below.
        /// </summary>
        private bool fStartVent(object[] objs)
        {
            // start vent routine
            var state = _ventRoutine.Start();
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL)
                return false;
            return true;
        }

        /// <summary>
        /// Polled on TIME_OUT; returns true on DONE or FAIL, which matches the VENT to IDLE row,
        /// and false while the routine still runs, so a failed vent also ends in IDLE.
        /// </summary>
        private bool fVent(object[] objs)
        {
            // monitor vent routine state
            var state = _ventRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL)
            {
                return true;
            }
            return false;
        }

        private bool fAbortVent(object[] objs)
        {
            //stop the vent routine
            _ventRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Switches from venting to pumping: if the vent routine does not abort cleanly it posts
        /// Error, otherwise it starts the pump routine directly. In both branches the handler
        /// returns true toward PUMP, and the pump start result is not checked.
        /// </summary>
        private bool fVentToPumping(object[] objs)
        {
            var state = _ventRoutine.Abort();
            if (state != Result.DONE)
            {
                PostMsg(MSG.Error);     //change to error
                return true;
            }
            // start pumping down routine
            fStartPumpDown(null);
            return true;
        }

        #endregion

        #region Pump Down

        /// <summary>
        /// Resets the pump clock before starting, so PumpTime counts from this call even if the
        /// routine ends at once.
        /// </summary>
        private bool fStartPumpDown(object[] objs)
        {
            _pumpStartTime = DateTime.Now;

            // start pumping down routine
            var state = _pumpRoutine.Start();
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Besides DONE and FAIL, TIMEOUT also ends the pump state in IDLE; the vent and cycle
        /// purge handlers do not test TIMEOUT.
        /// </summary>
        private bool fPumpDown(object[] objs)
        {
            var state = _pumpRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        private bool fAbortPumping(object[] objs)
        {
            //stop the pumping routine
            _pumpRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Mirror of fVentToPumping: aborts pumping and, only if that returns DONE, starts the vent
        /// routine.
        /// </summary>
        private bool fPumpingToVent(object[] objs)
        {
            var state = _pumpRoutine.Abort();
            if (state != Result.DONE)
            {
                PostMsg(MSG.Error);     //change to error
                return true;     
            }
            fStartVent(null);
            return true;
        }

        #endregion

        #region StopPumpDown

        /// <summary>
        /// Unlike pump down, the stop pump routine receives the message arguments.
        /// </summary>
        private bool fStartStopPump(object[] objs)
        {
            // start stop pump down routine
            var state = _stopPumpRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        private bool fStopPump(object[] objs)
        {
            var state = _stopPumpRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        private bool fAbortStopPump(object[] objs)
        {
            _stopPumpRoutine.Abort();
            return true;
        }

        #endregion

        #region Gas flow

        /// <summary>
        /// The gas flow routine receives the message arguments passed with MSG.GasFlow.
        /// </summary>
        private bool fStartGasFlow(object[] objs)
        {
            // start gas flow 
            var state = _gasFlowRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        private bool fGasFlow(object[] objs)
        {
            var state = _gasFlowRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        private bool fAbortGasFlow(object[] objs)
        {
            _gasFlowRoutine.Abort();
            return true;
        }

        #endregion

        #region Stop gas flow

        private bool fStartStopGasFlow(object[] objs)
        {
            // start stop gas flow 
            var state = _stopGasFlowRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        private bool fStopGasFlow(object[] objs)
        {
            var state = _stopGasFlowRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        private bool fAbortStopGasFlow(object[] objs)
        {
            _stopGasFlowRoutine.Abort();
            return true;
        }

        #endregion

        #region RfPower

        /// <summary>
        /// The RF routine receives the message arguments passed with MSG.RfPower.
        /// </summary>
        private bool fStartRfPower(object[] objs)
        {
            // start rf power routine
            var state = _rfPowerRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        private bool fRfPower(object[] objs)
        {
            var state = _rfPowerRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calls AbortRf before the generic Abort, so RF output is handled before the routine
        /// itself stops.
        /// </summary>
        private bool fAbortRfPower(object[] objs)
        {
            _rfPowerRoutine.AbortRf();
            _rfPowerRoutine.Abort();
            return true;
        }

        #endregion

        #region Cycle Purge

        /// <summary>
        /// Cycle purge does not test TIMEOUT here; any other non-DONE, non-FAIL result counts as
        /// still running.
        /// </summary>
        private bool fStartCyclePurge(object[] objs)
        {
            // start cycle purge routine
            var state = cyclePurgeRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL)
                return false;
            return true;
        }

        private bool fCyclePurge(object[] objs)
        {
            var state = cyclePurgeRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if (state == Result.FAIL)
            {
                return true;
            }
            return false;
        }

        private bool fAbortCyclePurge(object[] objs)
        {
            cyclePurgeRoutine.Abort();
            return true;
        }

        #endregion

        #region Process

        /// <summary>
        /// Loads the recipe through preProcessRoutine and starts the recipe clock. On DONE it posts
        /// PreProcess, which the RUNRECIPE row turns into fStartPreProcess. On FAIL it returns
        /// false after setting the failure status. Any other result also returns true toward
        /// RUNRECIPE.
        /// </summary>
        private bool fProcessLoadRecipe(object[] objs)
        {
            _processStatus = Resources.PMEntity_fProcessLoadRecipe_LoadingRecipeFile;
            _recipeStartTime = DateTime.Now;
            var state = preProcessRoutine.LoadRecipe(objs);
            if (state == Result.DONE)
            {
                // start preprocess
                PostMsg(MSG.PreProcess);
                return true;
            }
            else if (state == Result.FAIL)
            {
                _processStatus = Resources.PMEntity_fProcessLoadRecipe_LoadingRecipeFileFailed;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets the pump clock so PumpTime measures pre-process pumping. On a successful start it
        /// raises LotStart and opens the MES job record with the lot, recipe, job and user from
        /// preProcessRoutine. A failed start posts Error, which the RUNRECIPE row sends back to
        /// IDLE.
        /// </summary>
        private bool fStartPreProcess(object[] objs)
        {
            _pumpStartTime = DateTime.Now;
            _processStatus = Resources.PMEntity_fStartPreProcess_PreparingRunningRecipe;
            var state = preProcessRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL)
            {
                _processStatus = Resources.PMEntity_fStartPreProcess_PreparingRunningRecipeFailed;
                PostMsg(MSG.Error);
                return false;
            }

            EV.Notify(EventLotStart, new SerializableDictionary<string, string>
            {
                { "LotId", preProcessRoutine.CurrentLotName },
                { "RecipeId", preProcessRoutine.CurrentRecipeBaseName },
                { "JobId", preProcessRoutine.CurrentJobName }
            });
            StartJobRecord(true, preProcessRoutine.CurrentLotName, preProcessRoutine.CurrentRecipeBaseName, preProcessRoutine.CurrentJobName, preProcessRoutine.CurrentUserId); //资源时间统计

            return true;
        }

        /// <summary>
        /// Opens the job record when startEnd is true and closes it when false, on a background
        /// task and only for the one Fab value handled here. Closing takes no arguments, so the
        /// optional parameters matter only when opening.
        /// </summary>
        async private void StartJobRecord(bool startEnd, string lotId = "", string recipeName = "", string operation = "", string operatorId = "")
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                Fab fab = (Fab)Enum.Parse(typeof(Fab), SC.GetValue<int>("System_Company").ToString());
                if (fab == Fab.SELDELIN)
                {
                    var fabAutoComm = new Core.MES.SELDELIN.SELDELINFabAuto();
                    if (startEnd) fabAutoComm.StartJobRecord(lotId, recipeName, operation, operatorId);
                    else fabAutoComm.EndJobRecord();
                }
            });
        }
        /// <summary>
        /// Polled in PRE_PROCESS. On DONE it posts Process with eight arguments in a fixed order:
        /// base name, running name, 0, lot, content, head, step list and job. These become the
        /// arguments of processRoutine.Start, so the order must match what that routine reads.
        /// </summary>
        private bool fPreProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fPreProcess_RunRecipePumpingDown;
            var state = preProcessRoutine.Monitor();
            if (state == Result.DONE)
            {
                var recipeName = preProcessRoutine.CurrentRecipeBaseName;
                var runningName = preProcessRoutine.CurrentRecipeRunningName;

                PostMsg(MSG.Process, recipeName, runningName, 0, preProcessRoutine.CurrentLotName, preProcessRoutine.CurrentRecipeContent, 
                    preProcessRoutine.CurrentRecipeHead, preProcessRoutine.CurrentRecipeStepList,preProcessRoutine.CurrentJobName);
                return true;
            }
            else if (state == Result.FAIL)
            {
                _processStatus = Resources.PMEntity_fPreProcess_RunRecipePumpingDownFailed;
                PostMsg(MSG.Error);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used for Abort, RecipeAbort and Error during pre-process: stops the routine, then starts
        /// the stop pump routine and polls it once.
        /// </summary>
        private bool fAbortPreProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fAbortPreProcess_RunRecipePumpingDownAborted;
            preProcessRoutine.Abort();
            _stopPumpRoutine.Start(objs);
            _stopPumpRoutine.Monitor();
            return true;
        }

        /// <summary>
        /// Returns true for every result, so the move into PROCESS happens even on failure; the
        /// posted Error is then handled by the PROCESS row that leads to ERROR.
        /// </summary>
        private bool fStartProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fStartProcess_StartRunningRecipe;
            // start process  
            var state = processRoutine.Start(objs);
            if (state == Result.DONE)
            {
                return true;
            }
            else if (state == Result.FAIL)
            {
                _processStatus = Resources.PMEntity_fStartProcess_RunRecipeFailed;
                PostMsg(MSG.Error);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Polled in PROCESS. On DONE it posts PostProcess with the running name and content, which
        /// become the arguments of postProcessRoutine.Start.
        /// </summary>
        private bool fProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fProcess_RunningRecipe;
            var state = processRoutine.Monitor();
            if (state == Result.DONE)
            {
                PostMsg(MSG.PostProcess, processRoutine.CurrentRecipeRunningName, processRoutine.CurrentRecipeContent);
                return true;
            }
            else if (state == Result.FAIL)
            {
                _processStatus = Resources.PMEntity_fStartProcess_RunRecipeFailed;
                PostMsg(MSG.Error);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shared by RecipeAbort and Error. It stops the recipe, then starts post-process with the
        /// same two arguments as a normal finish. DONE or FAIL returns false; FAIL also posts
        /// Error. If post-process is still running, the stop pump routine is started and polled
        /// once, and the handler returns true.
        /// </summary>
        private bool fAbortProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fAbortProcess_RunningRecipeAborted;
            processRoutine.AbortRecipe();
            var state = postProcessRoutine.Start(new object[]{processRoutine.CurrentRecipeRunningName, processRoutine.CurrentRecipeContent});
            if (state == Result.DONE)
            {
                return false;
            }
            else if (state == Result.FAIL)
            {
                PostMsg(MSG.Error);
                _processStatus = Resources.PMEntity_fAbortProcess_RunRecipeAborted;
                return false;
            }
            else
            {
                _stopPumpRoutine.Start(objs);
                _stopPumpRoutine.Monitor();
                return true;
            }
        }

        private bool fEnterProcess(object[] objs)
        {
            return true;
        }

        /// <summary>
        /// Runs whenever PROCESS is left, by any message.
        /// </summary>
        private bool fExitProcess(object[] objs)
        {
            processRoutine.Exit();
            return true;
        }

        /// <summary>
        /// Runs on every exit from PostProcess, normal or aborted. It raises LotFinished with the
        /// pre-process names and closes the MES job record.
        /// </summary>
        private bool fExitPostProcess(object[] objs)
        {
            postProcessRoutine.Exit();
            EV.Notify(EventLotFinished, new SerializableDictionary<string, string>
            {
                { "LotId", preProcessRoutine.CurrentLotName },
                { "JobId", preProcessRoutine.CurrentJobName },
                { "RecipeId", preProcessRoutine.CurrentRecipeBaseName }
            });
            StartJobRecord(false); //资源统计正常结束
            return true;
        }

        /// <summary>
        /// Pause, resume and skip act on the routine in place and return false; the table keeps
        /// PROCESS as the target for all three.
        /// </summary>
        private bool fPauseProcess(object[] objs)
        {
            _processStatus = "run recipe paused";
            processRoutine.PauseRecipe();
            return false;
        }
        private bool fResumeRecipe(object[] objs)
        {
            _processStatus = "run recipe resumed";
            processRoutine.ResumeRecipe();
            return false;
        }
        private bool fSkipStep(object[] objs)
        {
            _processStatus = Resources.PMEntity_fSkipStep_RunRecipeSkipped;
            processRoutine.SkipCurrentRecipeStep();
            return false;
        }

        /// <summary>
        /// Expects the new recipe as a string in the first argument; posting RecipeUpdate with no
        /// arguments fails at the index.
        /// </summary>
        private bool fUpdateRecipe(object[] objs)
        {
            processRoutine.UpdateRecipe((string)objs[0]);
            return false;
        }

        /// <summary>
        /// Starts post-process with the two arguments from fProcess or fAbortProcess. A DONE or
        /// FAIL result on start returns false, and FAIL also posts Error.
        /// </summary>
        private bool fStartPostProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fStartPostProcess_RunRecipePostProcess;
            var state = postProcessRoutine.Start(objs); 
            if (state == Result.DONE)
            {
                return false;
            }
            else if (state == Result.FAIL)
            {
                PostMsg(MSG.Error);    // post error
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polled in PostProcess. DONE and FAIL both return true toward IDLE; FAIL also posts
        /// Error. The reminder flag is read as a double and truncated, so 0.5 counts as off and 1
        /// shows the end dialog.
        /// </summary>
        private bool fPostProcess(object[] objs)
        {

            _processStatus = Resources.PMEntity_fPostProcess_RunRecipeCyclePurge;
            var state = postProcessRoutine.Monitor();
            if (state == Result.DONE)
            {
                _processStatus = Resources.PMEntity_fPostProcess_RecipeCompleted;
                if ((int)SC.GetValue<double>("ProcessConfig_ProcessFinishedReminderFlag") != 0)
                {
                    //show end recipe dialog 
                    processRoutine.PopProcessEndDialog();
                }
                return true;
            }
            else if (state == Result.FAIL)
            {
                _processStatus = Resources.PMEntity_fPostProcess_RunRecipeCyclePurgeError;
                PostMsg(MSG.Error);
                return true;
            }
            return false;
        }

        private bool fAbortPostProcess(object[] objs)
        {
            _processStatus = Resources.PMEntity_fAbortPostProcess_RecipeAborted;
            postProcessRoutine.Abort();
            return true;
        }
        #endregion
        #region Leak Check

        /// <summary>
        /// Starts the leak check clock before the routine, so LeakCheckElapseTime counts from this
        /// call.
        /// </summary>
        private bool fStartLeakCheck(object[] objs)
        {
            //start leak check routine
            _leakCheckStartTime = DateTime.Now;
            var state = _leakCheckRoutine.Start(objs);
            if (state == Result.DONE)
                return false;
            else if (state == Result.FAIL || state == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the other monitors, a failure or timeout here also posts Error and raises a
        /// default alarm with a fixed message, while the handler still returns true toward IDLE.
        /// </summary>
        private bool fLeakCheck(object[] objs)
        {
            var state = _leakCheckRoutine.Monitor();
            if (state == Result.DONE)
                return true;
            else if(state == Result.FAIL || state == Result.TIMEOUT)
            {

                PostMsg(MSG.Error);
                EV.PostMessage("System", EventEnum.DefaultAlarm, "Leak check stopped due to error");
                return true;

            }
            return false;
        }

        /// <summary>
        /// Uses the routine's AbortLeakCheck instead of the generic Abort used by the other abort
        /// handlers.
        /// </summary>
        private bool fAbortLeakCheck(object[] objs)
        {
            _leakCheckRoutine.AbortLeakCheck();
            return true;
        }

        #endregion

    }
}
