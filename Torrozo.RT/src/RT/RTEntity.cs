/*
 * Routes operator commands and system events to the process-module and device state machines.
 * Initialize sets up the route manager, subscribes Invoke under every TritonOperation name and
 * hooks two EventManager events: alarms are posted to PMEntity, and every fired event is forwarded
 * to FaManager. Invoke logs the call, parses the name and blocks manual-only commands in auto
 * mode. It then either posts a message through the checked PostMsg overload or calls devices and
 * settings directly. The checked overload asks the target entity's Check first and reports a
 * refusal as a GuiCmdExecFailed event.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.RT.FactoryAutomation;
using Torrozo.Triton160.Common;
using Torrozo.Triton160.RT.Device;
using Torrozo.Triton160.RT.Module;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrozo.RT
{
    using Core.Common.DeviceData;
    using Module;

    public class RTEntity : Singleton<RTEntity>
    {

        /// <summary>
        /// Set by Initialize; stays null until then, which is why Terminate tests it.
        /// </summary>
        RouteManager rm = null;

        public RTEntity()
        {
        }

        /// <summary>
        /// Returns true whenever no exception escapes. The route manager is initialized before the
        /// operation subscriptions and event handlers are attached.
        /// </summary>
        public bool Initialize()
        {
            rm = Singleton<RouteManager>.Instance;

            rm.Initialize();

            RegisterMethod();

            Singleton<EventManager>.Instance.OnAlarmEvent += Instance_OnAlarmEvent;

            Singleton<EventManager>.Instance.FireEvent += InstanceOnOnEvent;

            TestSuit();
            return true;
        }

        /// <summary>
        /// Forwards each fired event's enum and data value to factory automation unchanged.
        /// </summary>
        private void InstanceOnOnEvent(EventItem obj)
        {
            Singleton<FaManager>.Instance.NotifyEvent(obj.EventEnum, obj.dvid);
        }

        /// <summary>
        /// Post alarm event to the process module entity
        /// </summary>
        /// <param name="obj"></param>
        private void Instance_OnAlarmEvent(EventItem obj)
        {
            // Levels other than Alarm and Error map to NOTIFY.
            FSM_MSG alarmMsg = FSM_MSG.NOTIFY;
            if (obj.Level == EventLevel.Alarm)
                alarmMsg = FSM_MSG.ALARM;
            else if (obj.Level == EventLevel.Error)
                alarmMsg = FSM_MSG.ERROR;

            // No out argument is given, so this binds to the unchecked PostMsg overload and posts
            // without asking PMEntity's Check first.
            this.PostMsg<PMEntity, FSM_MSG>(alarmMsg, obj.Id, obj.Description);
        }

        private void RegisterMethod()
        {
            // Each enum name becomes an operation name handled by Invoke, so cmd arrives as that
            // name, for example "OP_VENT".
            foreach (string cmd in Enum.GetNames(typeof(TritonOperation)))
                OP.Subscribe(cmd, Invoke);
        }

        public void Terminate()
        {

            if (rm != null)
            {
                rm.Terminate();
            }

        }

        /// <summary>
        /// Returns false for an unknown name, an auto-mode refusal, a failed entity check, a recipe
        /// load or validation failure, or any exception. Cases that call devices or settings
        /// directly leave result true.
        /// </summary>
        public bool Invoke(string cmd, params object[] args)
        {
            bool result = true;
            string strArgs = "";

            // Builds a readable argument list for the log. For example, ("MFC1", 5, null) gives
            // "(MFC1, 5, NULL)".
            if (args.Length == 0) strArgs = "()";
            else
            {
                strArgs += "(";
                foreach (var arg in args)
                {
                    if (arg == null) { strArgs += "NULL, "; continue; }
                    strArgs += arg.ToString();
                    strArgs += ", ";
                }

                // Strips the trailing ", " left by the last argument.
                if (strArgs.Length > 2) strArgs = strArgs.Remove(strArgs.Length - 2, 2);

                strArgs += ")";
            }

            // OP_INVOKE, the reset command, is not logged as an operation.
            if (cmd != TritonOperation.OP_INVOKE.ToString())
                EV.PostMessage(ModuleName.System.ToString(),
                  EventEnum.DefaultInformation, string.Format(Torrozo.RT.Properties.Resources.RTEntity_Invoke_Operation01, cmd, strArgs));

            TritonOperation tritonCmd;
            // Parsing ignores case, so "op_vent" also selects OP_VENT.
            if (!Enum.TryParse(cmd, true, out tritonCmd))
            {
                EV.PostMessage(ModuleName.System.ToString(),
                  EventEnum.DefaultInformation, string.Format(Torrozo.RT.Properties.Resources.RTEntity_Invoke_UndefinedOperation0, cmd));
                return false;
            }

            try
            {
                bool isAutoMode = Singleton<PMEntity>.Instance.IsAutoMode;
                string reason = string.Empty;
                if (isAutoMode)
                {
                    // In auto mode these commands are refused before the switch runs. Commands not
                    // listed, such as OP_RUNRECIPE or OP_ABORT, still go through.
                    List<TritonOperation> autoDenyCmd = new List<TritonOperation>()
                    {
                        TritonOperation.OP_DEVICE,
                        TritonOperation.OP_GAS_FLOW,
                        TritonOperation.OP_LEAKCHECK,
                        TritonOperation.OP_DOWN,
                        TritonOperation.OP_PURGE,
                        TritonOperation.OP_RF_POWER,
                        TritonOperation.OP_STOP_GAS_FLOW,
                        TritonOperation.OP_STOP_DOWN,
                        TritonOperation.OP_VENT,
                    };
                    // Built here only for the refusal message; the PostMsg calls below overwrite
                    // it with the entity's own reason.
                    reason = $"System in auto mode, can not do {tritonCmd.ToString()}";
                    if (autoDenyCmd.Contains(tritonCmd))
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.GuiCmdExecFailed, reason);
                        return false;
                    }
                }

                switch (tritonCmd)
                {
                    case TritonOperation.OP_DEVICE:
                        // Expects the device name and the command name as the first two strings.
                        // Every later argument is passed on as its ToString() text. A missing or
                        // non-string argument throws, and the catch then returns false.
                        var device = (string)args[0];
                        var arg = (string)args[1];
                        var inArgs = new object[args.Length - 2];
                        for (int i = 2; i < args.Length; i++)
                            inArgs[i - 2] = args[i].ToString();
                        // For example, ("MainPump", "Pump_down", 1) becomes
                        // DEVICE.Do("MainPump.Pump_down", 0, true, "1").
                        DeviceCmd(device, arg, inArgs);
                        break;
                    case TritonOperation.OP_DOWN:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.PumpDown, out reason);
                        break;
                    case TritonOperation.OP_MANUAL_DOWN:
                        // Calls the pump device directly instead of going through PMEntity, so no
                        // entity Check is applied.
                        DEVICE.Do($"MainPump.{AITPumpOperation.Pump_down}", 0, true, args);
                        break;
                    case TritonOperation.OP_STOP_DOWN:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopPumpDown, out reason);
                        break;
                    case TritonOperation.OP_GAS_FLOW:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.GasFlow, out reason, args);
                        break;
                    case TritonOperation.OP_STOP_GAS_FLOW:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopGasFlow, out reason);
                        break;
                    case TritonOperation.OP_RF_POWER:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RfPower, out reason, args);
                        break;
                    case TritonOperation.OP_PURGE:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.CyclePurge, out reason);
                        break;
                    case TritonOperation.OP_VENT:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Vent, out reason);
                        break;
                    case TritonOperation.OP_SET_AUTO:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.SetAutoMode, out reason);
                        break;
                    case TritonOperation.OP_SET_MAN:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.SetManualMode, out reason);
                        break;
                    case TritonOperation.OP_ABORT:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Abort, out reason);
                        break;
                    case TritonOperation.OP_SC_SET:
                        // Writes the setting first, so the language test below reads the new
                        // value.
                        SC.SetItemValue((string)args[0], args[1]);
                        if ((string)args[0] == "System_Language")
                        {
                            // A stored language value of 2 selects zh-CN; any other value selects
                            // en-US.
                            RtApplication.UpdateCultureResource((int)SC.GetItemValue("System_Language") == 2 ? "zh-CN" : "en-US");
                        }
                        break;

                    case TritonOperation.OP_RUNRECIPE:
                        string recipeName = (string)args[0];
                        string recipeID = (string)args[1];
                        // Lot and wafer are optional trailing arguments and default to empty
                        // strings.
                        string sLot = args.Length > 2 ? (string)args[2] : "";
                        string sWafer = args.Length > 3 ? (string)args[3] : "";
                        // An empty or null result means the file could not be read; the command
                        // stops before any validation.
                        string recipeTrx = Singleton<RecipeFileManager>.Instance.LoadRecipe(ModuleName.System.ToString(), recipeName, true);
                        if (string.IsNullOrEmpty(recipeTrx))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.ParameterFileNotLoaded, ModuleName.System.ToString(), string.Format(Torrozo.RT.Properties.Resources.RTEntity_Invoke_ErrorDuringReadRecipeFile0, recipeName));
                            return false;
                        }

                        List<string> listRecipeErrors;
                        if (!Singleton<RecipeFileManager>.Instance.CheckRecipe(ModuleName.System.ToString(), recipeTrx, out listRecipeErrors))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.ParameterFileNotLoaded, ModuleName.System.ToString(), string.Format(Torrozo.RT.Properties.Resources.RTEntity_Invoke_RecipeFileContentNotValid0, recipeName));

                            string strErrMessage = "";
                            // Error texts are joined with no separator into the dialog detail.
                            foreach (var msg in listRecipeErrors)
                                strErrMessage += msg;

                            EV.PostPopDialogMessage(EventLevel.Error, string.Format(Torrozo.RT.Properties.Resources.RTEntity_Invoke_RecipeFileNotValid0, recipeName), strErrMessage);
                            return false;
                        }

                        // PMEntity receives the payload in this order: name, loaded content, ID,
                        // lot, wafer.
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RunRecipe, out reason, new object[] { recipeName, recipeTrx, recipeID, sLot, sWafer });
                        break;

                    case TritonOperation.OP_RECIPE_SKIP:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RecipeSkipStep, out reason);
                        break;
                    case TritonOperation.OP_RECIPE_ABORT:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RecipeAbort, out reason);
                        break;
                    case TritonOperation.OP_LEAKCHECK:
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.LeakCheck, out reason, args);
                        break;
                    case TritonOperation.OP_DELETE_LEAKCHECKRESULT:
                        Singleton<LeakCheckResultManager>.Instance.Delete(args[0].ToString());
                        break;
                    case TritonOperation.OP_INVOKE:
                        // Alarms are cleared first. Then both the process module and the device
                        // entity are asked to reset. The value returned is the outcome of the
                        // device-entity post, and the device reset is posted whatever the first
                        // post gives.
                        EV.ClearAlarmEvent();
                        result = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Reset, out reason);
                        result = PostMsg<DeviceEntity, DeviceEntity.MSG>(DeviceEntity.MSG.RESET, out reason);
                        break;
                    case TritonOperation.OP_BUZZER_STOP:
                        DeviceModel.SignalTower.BuzzerStop();
                        break;
                    case TritonOperation.DoSetWaterFlowAlarm:
                        // The first argument must be a boxed bool, otherwise the cast throws and
                        // the catch returns false.
                        DeviceModel.SensorWaterFlow.AlarmEnabled = (bool)args[0];
                        break;
                }
            }
            catch (Exception ex)
            {
                // A single catch covers every case, so a bad cast or argument count is logged
                // under the command name and reported as false.
                LOG.Error(string.Format(Torrozo.RT.Properties.Resources.RTEntity_Invoke_Invoke0Exception, cmd), ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Unchecked overload: posts straight to the singleton entity with no Check.
        /// </summary>
        private void PostMsg<TEntity, TMsg>(TMsg msg, params object[] objs)
            where TEntity : class, IEntity, new()
            where TMsg : struct
        {
            Singleton<TEntity>.Instance.PostMsg<TMsg>(msg, objs);
        }

        private bool PostMsg<TEntity, TMsg>(TMsg msg, out string reason, params object[] objs)
           where TEntity : class, IEntity, new()
           where TMsg : struct
        {
            // Check receives the message as its integer enum value. On refusal the entity's reason
            // is published and nothing is posted.
            if (!Singleton<TEntity>.Instance.Check(Convert.ToInt32(msg), out reason, objs))
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.GuiCmdExecFailed, reason);
                return false;
            }
            else
            {
                Singleton<TEntity>.Instance.PostMsg<TMsg>(msg, objs);
                return true;
            }
        }

        private void DeviceCmd(string name, string cmd, params object[] args)
        {
            // Joins device and command as "name.cmd", the same form that OP_MANUAL_DOWN builds by
            // hand.
            DEVICE.Do(string.Format("{0}.{1}", name, cmd), 0, true, args);
        }



        private void TestSuit()
        {
        }
    }


}
