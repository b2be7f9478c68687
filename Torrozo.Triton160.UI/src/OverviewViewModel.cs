/*
 * Drives the chamber overview screen of a WPF client. Properties tagged with Subscription receive
 * device readings and PM state, and read-only getters turn them into colours, row heights,
 * visibility and which buttons are enabled. Setpoints the operator types stay as plain text until
 * a Do* method parses and range-checks them. The checked values then go out as named operations
 * through Triton160UiSystem.Instance.WCF.Invoker, usually as a chain of device changes followed by
 * one start operation. In auto mode a rising-edge trigger blanks the setpoint texts, and the
 * device setters then refill them from the controller's readings. In the IsAuto path a recipe run
 * checks in with a fab communicator first, and a polling timer checks it out once the status text
 * reports completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.UI.Control.Message;
using Torrozo.Core.UI.MVVM;
using Torrozo.Core.Util;
using Torrozo.Core.Utilities;
using Torrozo.Core.Observer;
using Torrozo.Triton160.Common;
using Torrozo.Triton160.UI;
using Torrozo.Triton160.UI.ConfigModel;
using Torrozo.Triton160.UI.Properties;
using Torrozo.Triton160.UI.Views;
using System.Timers;
using System.Windows;
using System.Xml;
using System.Windows.Media;
using Torrozo.Triton160.UI.Dialogs;
using System.Windows.Input;
using Torrozo.Triton160.UI.Views.Hz;
using Torrozo.Triton160.UI.Wcf;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Log;
using System.Runtime.InteropServices;
using Torrozo.Core.MES;

namespace Triton160.UI.ViewModel
{
    /// <summary>
    /// Holds both the live readings and the operator's pending setpoints side by side. The readings
    /// are replaced whole on each subscription update, while the setpoint strings change only
    /// through operator input, the auto-mode refresh in the device setters, or the blanking done by
    /// IsAutoMode.
    /// </summary>
    class OverviewViewModel : UIViewModelBase
    {
        /// <summary>
        /// Win32 keybd_event from User32.dll. Only OperatorInputChanged calls it, passing the
        /// virtual key code in bVk and zero for the scan code, flags and extra info.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        /// <summary>
        /// Backing fields for the five MFC properties. They exist so each setter can copy the new
        /// reading's SetPoint into the matching MfcNSetPoint text while in auto mode.
        /// </summary>
        private AITMfcData _mfc1;
        private AITMfcData _mfc2;
        private AITMfcData _mfc3;
        private AITMfcData _mfc4;
        private AITMfcData _mfc5;

        /// <summary>
        /// Backing fields for the RF, booster pump and throttle valve readings. Like the MFC
        /// fields, their setters also refresh setpoint text while in auto mode.
        /// </summary>
        private AITRfData _rf;
        private AITBoostPumpData _boost;
        private AITThrottleValveData _tv;
        /// <summary>
        /// Last step RF time pushed from PM state. It is always stored here, but copied into
        /// RfTimeSetPoint only while in auto mode.
        /// </summary>
        private string _recipeStepRfTimeSetPoint;
        /// <summary>
        /// Auto-mode flag from PM state. Every device setter reads it, so whether a reading
        /// refreshes its setpoint text depends on this flag already holding its new value when the
        /// reading arrives.
        /// </summary>
        private bool _isAutoMode;
        private string _rfModeSetPoint;
        /// <summary>
        /// Marked IgnorePropertyChange. The SelectedRecipeName setter raises the change notice
        /// itself instead.
        /// </summary>
        [IgnorePropertyChange]
        private string _rcpName;

        /// <summary>
        /// Rising-edge trigger fed with the auto-mode flag in IsAutoMode's setter. Q is true only
        /// on the set where the flag goes from false to true, and that is the only time the
        /// setpoint texts are blanked.
        /// </summary>
        private R_TRIG _trigChangeToAuto = new R_TRIG();

        /// <summary>
        /// Forwards an object[] parameter from the view unchanged to DoDeviceOperation; see
        /// DeviceOperation for the expected shape.
        /// </summary>
        public ICommand DeviceOperationCommand { get; private set; }
        /// <summary>
        /// Valve readings bound by the Subscription attribute to system device keys. They are only
        /// stored here for the view; no method in this class reads them.
        /// </summary>
        [Subscription(TritonDevice.ValveGp1, "Device.System")]
        public AITValveData   GP1Valve { get; set; }

        [Subscription(TritonDevice.ValveGp2, "Device.System")]
        public AITValveData  GP2Valve { get; set; }

        [Subscription(TritonDevice.ValveGp3, "Device.System")]
        public AITValveData GP3Valve { get; set; }

        [Subscription(TritonDevice.ValveGp4, "Device.System")]
        public AITValveData GP4Valve { get; set; }

        [Subscription(TritonDevice.ValveGp5, "Device.System")]
        public AITValveData GP5Valve { get; set; }

        [Subscription(TritonDevice.ValveGasFinal, "Device.System")]
        public AITValveData GasFinalValve { get; set; }

        [Subscription(TritonDevice.ValveChamberPurge, "Device.System")]
        public AITValveData ChamberPurgeValve { get; set; }

        [Subscription(TritonDevice.ValveVent, "Device.System")]
        public AITValveData VentValve { get; set; }

        [Subscription(TritonDevice.ValveChamberIsolationOpen, "Device.System")]
        public AITValveData ChamberPumpingOpenValve { get; set; }

        [Subscription(TritonDevice.ValveChamberIsolationClose, "Device.System")]
        public AITValveData ChamberPumpingCloseValve { get; set; }

        [Subscription(TritonDevice.Gp1Mfc, "Device.System")]
        public AITMfcData GP1Mfc
        {
            get { return _mfc1; }
            set
            {
                // In auto mode the controller's setpoint replaces the operator's text, formatted
                // with one decimal, so a SetPoint of 12.345 shows as "12.3". In manual mode the
                // text keeps whatever the operator typed.
                _mfc1 = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    Mfc1SetPoint = _mfc1.SetPoint.ToString("F1");
                    InvokePropertyChanged("Mfc1SetPoint");
                }
            }
        }

        [Subscription(TritonDevice.Gp2Mfc, "Device.System")]
        public AITMfcData GP2Mfc 
        {
            get { return _mfc2; }
            set
            {
                // Same rule as GP1Mfc, writing Mfc2SetPoint with one decimal.
                _mfc2 = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    Mfc2SetPoint = _mfc2.SetPoint.ToString("F1");
                    InvokePropertyChanged("Mfc2SetPoint");
                }
            }
        }

        [Subscription(TritonDevice.Gp3Mfc, "Device.System")]
        public AITMfcData GP3Mfc
        {
            get { return _mfc3; }
            set
            {
                // Same rule as GP1Mfc, writing Mfc3SetPoint with one decimal.
                _mfc3 = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    Mfc3SetPoint = _mfc3.SetPoint.ToString("F1");
                    InvokePropertyChanged("Mfc3SetPoint");
                }
            }
        }

        [Subscription(TritonDevice.Gp4Mfc, "Device.System")]
        public AITMfcData GP4Mfc
        {
            get { return _mfc4; }
            set
            {
                // Same rule as GP1Mfc, writing Mfc4SetPoint with one decimal.
                _mfc4 = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    Mfc4SetPoint = _mfc4.SetPoint.ToString("F1");
                    InvokePropertyChanged("Mfc4SetPoint");
                }
            }
        }

        [Subscription(TritonDevice.Gp5Mfc, "Device.System")]
        public AITMfcData GP5Mfc
        {
            get { return _mfc5; }
            set
            {
                // Same rule as GP1Mfc, writing Mfc5SetPoint with one decimal.
                _mfc5 = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    Mfc5SetPoint = _mfc5.SetPoint.ToString("F1");
                    InvokePropertyChanged("Mfc5SetPoint");
                }
            }
        }

        /// <summary>
        /// Chamber pressure reading, kept for display only; no method in this class reads it.
        /// </summary>
        [Subscription(TritonDevice.ChamberPressure, "Device.System")]
        public AITPressureMeterData ChamberPressure { get; set; }

        //if isauto is true,need setpoint changed,called
        [Subscription(TritonDevice.Rf, "Device.System")]
        public AITRfData Rf
        {
            get { return _rf;}
            set
            {
                _rf = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    // Power, duty, frequency and both match positions are rounded to whole
                    // numbers, so a power of 150.6 shows as "151". The match process mode takes
                    // the device's display text as it is.
                    RfPowerSetPoint = _rf.PowerSetPoint.ToString("F0");
                    InvokePropertyChanged("RfPowerSetPoint");
                    RfDutySetPoint = _rf.DutySetPoint.ToString("F0");
                    InvokePropertyChanged("RfDutySetPoint");
                    RfFrequencySetPoint = _rf.FrequencySetPoint.ToString("F0");
                    InvokePropertyChanged("RfFrequencySetPoint");
                    RfMatchProcessModeSetPoint = _rf.TritonMatchProcessModeDisplay;
                    InvokePropertyChanged("RfMatchProcessModeSetPoint");
                    RfMatchPositionC1SetPoint = _rf.MatchPositionC1SetPoint.ToString("F0");
                    InvokePropertyChanged("RfMatchPositionC1SetPoint");
                    RfMatchPositionC2SetPoint = _rf.MatchPositionC2SetPoint.ToString("F0");
                    InvokePropertyChanged("RfMatchPositionC2SetPoint");

                    // Any WorkMode other than the Continuous value, not only the pulse value,
                    // shows as "Pulsing".
                    RfModeSetPoint = _rf.WorkMode == (int)RfMode.Continuous ? "Continuous" : "Pulsing";
                    InvokePropertyChanged("RfModeSetPoint");
                }
            }
        }
          
        /// <summary>
        /// Main pump reading, display only.
        /// </summary>
        [Subscription(TritonDevice.MainPump, "Device.System")]
        public AITPumpData Pump { get; set; }
        //if isauto is true,need setpoint changed,called
        [Subscription(TritonDevice.BoostPump, "Device.System")]
        public AITBoostPumpData BoostPump
        {
            get { return _boost; }
            set
            {
                _boost = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    // In auto mode the booster pressure setpoint text follows the device, rounded
                    // to a whole number, so 35.4 shows as "35".
                    BoostPumpPressureSetPoint = _boost.PressureSetPoint.ToString("F0");
                    InvokePropertyChanged("BoostPumpPressureSetPoint");
                }
            }
        }
        //if isauto is true,need setpoint changed,called
        [Subscription(TritonDevice.ThrottleValve, "Device.System")]
        public AITThrottleValveData Tv
        {
            get { return _tv; }
            set
            {
                _tv = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    // The mode text comes from the device's TextMode. DoGasFlow later compares
                    // that text against "Pressure" and "Position". The position and pressure
                    // setpoints are rounded to whole numbers.
                    ThrottleValveModeSetPoint = _tv.TextMode;
                    InvokePropertyChanged("ThrottleValveModeSetPoint");
                    ThrottleValvePositionSetPoint = _tv.PositionSetPoint.ToString("F0");
                    InvokePropertyChanged("ThrottleValvePositionSetPoint");
                    ThrottleValvePressureSetPoint = _tv.PressureSetPoint.ToString("F0");
                    InvokePropertyChanged("ThrottleValvePressureSetPoint");
                }
            }
        }

        /// <summary>
        /// Row height and visibility of the throttle valve, both set from configuration in
        /// InvokeBeforeUpdateProperty. The row is 26 high and Visible when the valve is enabled,
        /// and 0 high and Hidden otherwise.
        /// </summary>
        public double  TvHeight { get; set; }
        public Visibility TvVisible { get; set; }

        [Subscription(TritonDevice.SensorPmBackPanelDoor, "Device.System")]
        public AITSensorData SensorBackPanelDoor { get; set; }

        [Subscription(TritonDevice.SensorPmChamberDoor, "Device.System")]
        public AITSensorData SensorChamberDoor { get; set; }

        [Subscription(TritonDevice.SensorPmPumpDoor, "Device.System")]
        public AITSensorData SensorPumpDoor { get; set; }

        /// <summary>
        /// Uses Collapsed rather than Hidden, so the pump door row takes no space while no reading
        /// for that sensor has arrived.
        /// </summary>
        public Visibility IsHaveSensorPumpDoor
        {
            get
            {
                if (SensorPumpDoor == null)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// ProcessStatus is also read by MonitorEndTimer_Elapsed, which compares it against fixed
        /// completion texts.
        /// </summary>
        [Subscription(StateData.Status, "PM")]
        public string ProcessStatus { get; set; }

        [Subscription(StateData.StepCurrentTime, "PM")]
        public string RecipeStepTimeElapsed { get; set; }

        [Subscription(StateData.StepTotalTime, "PM")]
        public string RecipeStepTimeSetPoint { get; set; }

        [Subscription(StateData.StepTotalRfTime, "PM")]
        public string RecipeStepRfTimeSetPoint 
        { 
            get {return _recipeStepRfTimeSetPoint;}
            set
            {
                // Always stored, but pushed to RfTimeSetPoint only in auto mode, so in manual mode
                // the operator's typed time stays.
                _recipeStepRfTimeSetPoint = value;
                if (IsAutoMode)//auto场景下，界面刷新SetPoint
                {
                    RfTimeSetPoint = _recipeStepRfTimeSetPoint; InvokePropertyChanged("RfTimeSetPoint");
                }
            }
        }

        [Subscription(StateData.AutoMode, "PM")]
        public bool IsAutoMode
        {
            get { return _isAutoMode; }
            set
            {
               
                _isAutoMode = value;
        
                // The trigger is fed on every set, including repeated true values. That keeps its
                // edge detection current, so Q is true only once per false-to-true change.
                _trigChangeToAuto.CLK = _isAutoMode;
                // On entering auto mode every setpoint text is blanked and announced. This stops
                // manual entries from showing until the device setters refill them. No setter in
                // this class refills the vapor and electrode temperature texts, so those stay
                // blank.
                if (_trigChangeToAuto.Q)
                {
                    //initail these setpoint 
                    ThrottleValveModeSetPoint = ""; InvokePropertyChanged("ThrottleValveModeSetPoint");
                    ThrottleValvePositionSetPoint = ""; InvokePropertyChanged("ThrottleValvePositionSetPoint");
                    ThrottleValvePressureSetPoint = ""; InvokePropertyChanged("ThrottleValvePressureSetPoint");
                    BoostPumpPressureSetPoint = ""; InvokePropertyChanged("BoostPumpPressureSetPoint");
                    RfTimeSetPoint = ""; InvokePropertyChanged("RfTimeSetPoint");

                    RfModeSetPoint = ""; InvokePropertyChanged("RfModeSetPoint");
                    RfPowerSetPoint = ""; InvokePropertyChanged("RfPowerSetPoint");
                    RfFrequencySetPoint = ""; InvokePropertyChanged("RfFrequencySetPoint");
                    RfDutySetPoint = ""; InvokePropertyChanged("RfDutySetPoint");
                    RfMatchProcessModeSetPoint = ""; InvokePropertyChanged("RfMatchProcessModeSetPoint");
                    RfMatchPositionC1SetPoint = ""; InvokePropertyChanged("RfMatchPositionC1SetPoint");
                    RfMatchPositionC2SetPoint = ""; InvokePropertyChanged("RfMatchPositionC2SetPoint");

                    Mfc1SetPoint = ""; InvokePropertyChanged("Mfc1SetPoint");
                    Mfc2SetPoint = ""; InvokePropertyChanged("Mfc2SetPoint");
                    Mfc3SetPoint = ""; InvokePropertyChanged("Mfc3SetPoint");
                    Mfc4SetPoint = ""; InvokePropertyChanged("Mfc4SetPoint");
                    Mfc5SetPoint = ""; InvokePropertyChanged("Mfc5SetPoint");
                    Vapor1SetPoint = ""; InvokePropertyChanged("Vapor1SetPoint");
                    Vapor2SetPoint = ""; InvokePropertyChanged("Vapor2SetPoint");
                    ElectrodeTempSetPoint = ""; InvokePropertyChanged("ElectrodeTempSetPoint");
                }
            }
        }

        /// <summary>
        /// Derived on read, so it always follows IsAutoMode without storage of its own.
        /// </summary>
        public bool IsManualMode
        {
            get { return !IsAutoMode; }
        }

        public bool IsMatchPositionInputEnabled
        {
            // With an RF reading present, match positions can be typed only when the match mode
            // text is "Preset" and the screen is in manual mode. With no RF reading the mode text
            // is ignored and only manual mode counts. For example, RF present, mode "Hold" and
            // manual gives false.
            get { if (Rf != null && RfMatchProcessModeSetPoint != "Preset") return false; else return IsManualMode; }
        }

        [Subscription(StateData.RecipeStep, "PM")]
        public int RecipeStepNo { get; set; }

        [Subscription(StateData.RecipeTime, "PM")]
        public string RecipeProcessTime { get; set; }

        [Subscription(StateData.PumpTime, "PM")]
        public string PumpTime { get; set; }

        [Subscription(StateData.State, "PM")]
        public int PMStatus { get; set; }

        [Subscription(StateData.IsPressureOkForProcess, "PM")]
        public bool IsPumpingOkForProcess { get; set; }

        [Subscription(StateData.IsGasFlowStable, "PM")]
        public bool IsGasFlowingOkForProcess { get; set; }

        [Subscription(StateData.CurrentLotName, "PM")]
        public string LotName { get; set; }

        [Subscription("System.ControlStatus", 0, "")]
        public string HostControlStatus { get; set; }

        [Subscription("System.CommunicationStatus", 0, "")]
        public string HostCommunicationStatus { get; set; }

        public FACommunicationState FACommunicationState
        {
            // Empty status text gives Disabled. Otherwise the text must match a member name
            // exactly, because Enum.Parse without ignoreCase is case-sensitive and throws
            // ArgumentException for a name it does not know.
            get { return string.IsNullOrEmpty(HostCommunicationStatus) ? FACommunicationState.Disabled : (FACommunicationState)Enum.Parse(typeof(FACommunicationState), HostCommunicationStatus); }
        }

        public FAControlState FAControlState
        {
            // Same parsing rule as FACommunicationState, with Unknown for empty text.
            get { return string.IsNullOrEmpty(HostControlStatus) ? FAControlState.Unknown : (FAControlState)Enum.Parse(typeof(FAControlState), HostControlStatus); }
        }

        [Subscription(StateData.RecipeBaseName, "PM")]
        public string CurrentRecipeName { get; set; }

        [Subscription(StateData.RecipeCycleLeft, "PM")]
        public int TotalCycle { get; set; }

        public string TvText
        {
            get 
            {
                // Shows the throttle valve position as a whole percent, so 42.7 shows as "43%". It
                // shows nothing when there is no reading or the valve is disabled in
                // configuration.
                if (Tv == null || !SCLocal.PressureControlConfig.EnableThrottleValve) return "";
                else return string.Format("{0}%", Tv.PositionFeedback.ToString("F0"));
            }
        }

        public string TvTextBackground
        {
            get
            {
                // Transparent whenever the text is blank. Otherwise a State of exactly 1 gives
                // "Green" and any other value gives "Red".
                if (Tv == null || !SCLocal.PressureControlConfig.EnableThrottleValve) return "Transparent";
                else
                {
                    if (Tv.State != 1)
                        return "Red";
                    else
                        return "Green";
                }
            }
        }

        public Visibility VisibleLoadUnload
        {
            get
            {
                // Hidden rather than Collapsed, so the load/unload area keeps its space when FA is
                // off.
                return SCLocal.System.EnableFa ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool IsEnableLoad
        {
            // Load and unload share one rule: auto mode and a PM state of Idle.
            get { return IsAutoMode && PMStatus == (int)PMState.Idle; }
        }

        public bool IsEnableUnload
        {
            get { return IsAutoMode && PMStatus == (int)PMState.Idle; }
        }

        public bool IsEnableRecipeScan
        {
            // Recipe and lot scans are allowed in auto mode while no run stage listed in
            // IsProcessing is active.
            get { return IsAutoMode && !IsProcessing; }
        }

        public bool IsEnableLotScan
        {
            get { return IsAutoMode && !IsProcessing; }
        }

        public bool IsEnableSelectRecipe
        {
            get
            {
                // All three groups must hold. First, auto mode with no run active. Second, FA off,
                // or the host link not both communicating and online-remote. Third, barcodes off,
                // or selection allowed in auto run. For example, auto, idle, FA on, communicating
                // and OnlineRemote gives false whatever the barcode settings are.
                return (IsAutoMode && !IsProcessing)
                    && (!SCLocal.System.EnableFa
                    || FACommunicationState != FACommunicationState.EnabledCommunicating
                    || FAControlState != FAControlState.OnlineRemote)
                    && (!SCLocal.BarcodeConfig.EnableBarcode || SCLocal.BarcodeConfig.EnableSelectRecipeInAutoRun);
            }
        }

        public bool IsEnableStartRecipe
        {
            // Uses the same FA clause as IsEnableSelectRecipe but also needs a non-empty selected
            // recipe name; barcode settings play no part here.
            get { return IsAutoMode && (!SCLocal.System.EnableFa || FACommunicationState != FACommunicationState.EnabledCommunicating || FAControlState != FAControlState.OnlineRemote) && !string.IsNullOrEmpty(SelectedRecipeName) && !IsProcessing; }
        }

        public bool IsEnableNextStep
        {
            // Skip and stop are enabled only in auto mode while a run stage is active.
            get { return IsAutoMode && IsProcessing; }
        }

        public bool IsEnableStopRecipe
        {
            get { return IsAutoMode && IsProcessing; }
        }

        public bool IsBarcodeEnabled { get; set; }

        public bool IsRfPowerOn
        {
            // False until an RF reading has arrived.
            get { return Rf != null && Rf.IsRfOn;}
        }

        public bool SensorValue
        {
            get { return false; }
        }

        /// <summary>
        /// The Manual button is enabled in auto mode and the Auto button in manual mode, so only
        /// the switch to the other mode can be pressed.
        /// </summary>
        public bool IsManualButtonEnabled { get { return IsAutoMode; } }

        public bool IsAutoButtonEnabled { get { return !IsAutoMode; } }

        /// <summary>
        /// Each of these state checks compares PMStatus against a single PMState value. They drive
        /// both the Do* toggles and the blinking button colours.
        /// </summary>
        public bool IsPumping { get { return PMStatus == (int)PMState.Vacuum; } }

        /// <summary>
        /// The step number shows only while the state is Running; every other state shows "--".
        /// </summary>
        public string RecipeStepNoDisplay { get { return PMStatus == (int)PMState.Running ? RecipeStepNo.ToString() : "--"; } }

        /// <summary>
        /// Last colour returned while pumping. PumpButtonBackground flips it on every read.
        /// </summary>
        private string _pumpButtonBackground = "CadetBlue";

        public string PumpButtonBackground
        {
            get
            {
                // Each read while pumping flips between "#95B3D7" and "Blue", so repeated reads
                // make the button blink. From the initial "CadetBlue", successive reads give
                // "#95B3D7", "Blue", "#95B3D7". The field keeps its last value after pumping ends,
                // so the next blink can start on either colour.
                if (IsPumping)
                {
                    _pumpButtonBackground = _pumpButtonBackground == "#95B3D7" ? "Blue" : "#95B3D7";
                    return _pumpButtonBackground;
                }
                
                else if (IsPumpingOkForProcess)
                    return "#00C900";
                else
                    return "CadetBlue";
            }
        }

        public bool IsGasFlowing { get { return PMStatus == (int)PMState.GasFlow; } }

        private string _gasFlowButtonBackground = "CadetBlue";

        public string GasFlowButtonBackground
        {
            get
            {
                // Same blink as PumpButtonBackground. The not-flowing colour comes from
                // IsGasFlowingOkForProcess.
                if (IsGasFlowing)
                {
                    _gasFlowButtonBackground = _gasFlowButtonBackground == "#95B3D7" ? "Blue" : "#95B3D7";
                    return _gasFlowButtonBackground;
                }
                else if (IsGasFlowingOkForProcess)
                    return "#00C900";
                else
                    return "CadetBlue";
            }
        }

        public bool IsRfPowering { get { return PMStatus == (int)PMState.RfPower; } }

        private string _rfPowerButtonBackground = "CadetBlue";

        public string RfPowerButtonBackground 
        {
            get
            {
                // The RF, cycle purge and vent buttons blink only while their own state is active
                // and have no ready colour. Outside that state they show "CadetBlue".
                if (IsRfPowering)
                {
                    _rfPowerButtonBackground = _rfPowerButtonBackground == "#95B3D7" ? "Blue" : "#95B3D7";
                    return _rfPowerButtonBackground;
                }
                 
                else
                    return "CadetBlue";
            }
        }

        /// <summary>
        /// True only in the CyclePurge state. DoCyclePurge uses it to choose between aborting and
        /// starting.
        /// </summary>
        public bool IsCyclePurging { get { return PMStatus == (int)PMState.CyclePurge; } }

        private string _cyclePurgeButtonBackground = "CadetBlue";

        public string CyclePurgeButtonBackground
        {
            get
            {
                if (IsCyclePurging)
                 {
                    _cyclePurgeButtonBackground = _cyclePurgeButtonBackground == "#95B3D7" ? "Blue" : "#95B3D7";
                    return _cyclePurgeButtonBackground;
                 }   
                else
                    return "CadetBlue";
            }
        }
        
        /// <summary>
        /// True only in the Vent state. DoVent uses it the same way.
        /// </summary>
        public bool IsVenting { get { return PMStatus == (int)PMState.Vent; } }

        private string _ventButtonBackground = "CadetBlue";

        public string VentButtonBackground
        {
            get
            {
                if (IsVenting)
                {
                    _ventButtonBackground = _ventButtonBackground == "#95B3D7" ? "Blue" : "#95B3D7";
                    return _ventButtonBackground;
                }
                else
                    return "CadetBlue";
            }
        }
        
        /// <summary>
        /// Every stage of a run, from loading through post-process, counts as processing, so start
        /// and select stay disabled until the state leaves all four.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                return PMStatus == (int)PMState.RUNRECIPE ||
                       PMStatus == (int)PMState.PRE_PROCESS ||
                       PMStatus == (int)PMState.PROCESS ||
                       PMStatus == (int)PMState.PostProcess;
            }
        }

        /// <summary>
        /// The RF indicator on the chamber follows the RF reading alone, whatever the PM state.
        /// </summary>
        public Visibility RfPowerOnChamberVisibility { get { return IsRfPowerOn ? Visibility.Visible : Visibility.Hidden; } }

        /// <summary>
        /// Set from EnableBoosterPump in InvokeBeforeUpdateProperty. BoostPumpHeight is then
        /// derived from it.
        /// </summary>
        public Visibility BoostPumpVisibility { get; set; }

        /// <summary>
        /// For any RF reading exactly one of the on and off buttons is enabled. With no reading
        /// only On is enabled.
        /// </summary>
        public bool IsRfPowerOnEnabled { get { return !IsRfPowerOn; } }

        public bool IsRfPowerOffEnabled { get { return IsRfPowerOn; } }

        public SolidColorBrush ChamberDoorColor 
        {
            get
            {
                // Lime only when a sensor reading exists and its Value is true. A missing reading
                // shows gray, the same as a false one.
                return SensorChamberDoor == null || !SensorChamberDoor.Value ? Brushes.Gray : Brushes.Lime;
            }
        }

        public SolidColorBrush PumpDoorColor
        {
            get
            {
                return SensorPumpDoor == null || !SensorPumpDoor.Value ? Brushes.Gray : Brushes.Lime;
            }
        }

        public SolidColorBrush BackpanelDoorColor
        {
            get
            {
                return SensorBackPanelDoor == null || !SensorBackPanelDoor.Value ? Brushes.Gray : Brushes.Lime;
            }
        }

        public string ChamberStatus
        {
            // Joins the label from application resources with the enum name of the PM state. A
            // PMStatus that matches no member prints as its number.
            get { return string.Format("{0} : {1}", Application.Current.Resources["GlobalLableChamberStatus"], (PMState)PMStatus); }
        }

        public Brush ChamberStatusBkColor
        {
            get
            {
                // Alarm shows red and Idle blue. Every other state, including the running ones,
                // shows light green.
                switch ((PMState)PMStatus)
                {
                    case PMState.Alarm:
                        return Brushes.Red;
                    case PMState.Idle:
                        return Brushes.Blue;
                    default:
                        return Brushes.LightGreen;
                }
            }
        }

        public Brush ChamberStatusForeColor
        {
            get
            {
                return Brushes.Black;
            }
        }

        public double RfReflectPower { get; set; }

        public double RfForwardPower { get; set; }

        public object[] RfPowerOnCommandParameter
        {
            // Parameter arrays for DeviceOperation: device name, the Enable operation, and the
            // value as the text "true" or "false". A new array is built on every read.
            get { return new object[] { TritonDevice.Rf.ToString(), AITRfOperation.Enable.ToString(), "true" }; }
        }

        public object[] RfPowerOffCommandParameter
        {
            get { return new object[] { TritonDevice.Rf.ToString(), AITRfOperation.Enable.ToString(), "false" }; }
        }

        public double LotBarcodeHeight
        {
            get 
            { 
                // The lot and recipe barcode rows are 35 high when barcode input is enabled and 0
                // otherwise.
                return IsBarcodeEnabled ? 35 : 0; 
            }
        }

        public double DataLogHeight
        {
            get
            {
                // Barcodes off gives 35. Barcodes on gives 35 with FA on and 0 with FA off.
                if (IsBarcodeEnabled)
                {
                    return SCLocal.System.EnableFa ? 35 : 0;
                }
                else
                {
                    return 35;
                }
            }
        }

        public double RecipeBarcodeHeight
        {
            get 
            { 
                return IsBarcodeEnabled ? 35 : 0; 
            }
        }

        public string OperatorInputText{get;set;}

        /// <summary>
        /// Holds the lot numbers split from the last accepted lot barcode, last piece first.
        /// GetRecipeByMES copies it to form the lot list.
        /// </summary>
        private ObservableCollection<string> m_Barcodes = new ObservableCollection<string>();

        public ObservableCollection<string> Barcodes
        {
            get
            {
                return m_Barcodes;
            }
            set
            {
                m_Barcodes = value;
            }
        }

        public string RecipeBarcodeInputText{get;set;}

        /// <summary>
        /// Lengths and the lot count are copied from barcode configuration in
        /// InvokeBeforeUpdateProperty; no method in this class checks input against them.
        /// </summary>
        public int RecipeBarcodeLength{get;set;}

        public string LotBarcodeInputText{get;set;}

        public int LotBarcodeLength{get;set;}

        public int LotBarcodeMaxCount { get; set; }

        public ICommand RecipeSelectCommand { get; private set; }

        public ICommand RecipeRunCommand { get; private set; }

        public ICommand RecipeSkipToNextCommand { get; private set; }

        public ICommand RecipeAbortCommand { get; private set; }

        public ICommand RecipeBarcodeInputChangedCommand{get;set;}

        public ICommand LotBarcodeInputChangedCommand{get;set;}

        public ICommand OperatorInputChangedCommand { get; private set; }

        public ICommand GetRecipeByMESCommand { get; private set; }

        /// <summary>
        /// Operator setpoints are kept as text and marked IgnorePropertyChange, and code that
        /// changes them calls InvokePropertyChanged itself. The base pressure starts from the
        /// System_PumpBasePressure config in the constructor, and DoPump writes it back before
        /// StartPump.
        /// </summary>
        [IgnorePropertyChange]
        public string BasePressureSetPoint { get; set; }

        /// <summary>
        /// Starts from the System_PumpTimeLimit config in the constructor. DoPump range-checks it
        /// and writes it back.
        /// </summary>
        [IgnorePropertyChange]
        public string PumpLimitSetPoint { get; set; }

        [IgnorePropertyChange]
        public string ThrottleValveModeSetPoint { get; set; }

        [IgnorePropertyChange]
        public string ThrottleValvePositionSetPoint { get; set; }

        [IgnorePropertyChange]
        public string ThrottleValvePressureSetPoint { get; set; }

        [IgnorePropertyChange]
        public string BoostPumpPressureSetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfTimeSetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfMatchProcessModeSetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfModeSetPoint { get { return _rfModeSetPoint; } set { _rfModeSetPoint = value; } }

        [IgnorePropertyChange]
        public string RfPowerSetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfFrequencySetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfDutySetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfMatchPositionC1SetPoint { get; set; }

        [IgnorePropertyChange]
        public string RfMatchPositionC2SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Mfc1SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Mfc2SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Mfc3SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Mfc4SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Mfc5SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Vapor1SetPoint { get; set; }

        [IgnorePropertyChange]
        public string Vapor2SetPoint { get; set; }

        [IgnorePropertyChange]
        public string ElectrodeTempSetPoint { get; set; }

        public string SelectedRecipeName 
        { 
            get { return _rcpName; } 
            set
            {
                _rcpName = value;
                this.InvokePropertyChanged("SelectedRecipeName");
                if (!string.IsNullOrWhiteSpace(_rcpName))
                {
                    // Starts the 10 s timer whenever the new name is not blank.
                    _timer.Start();
                }
            }
        }

        public string RecipeStatusBackground
        {
            get
            {
                // Green during any run stage and blue otherwise.
                return this.IsProcessing ? "Green" : "Blue";
            }
        }

        /// <summary>
        /// Gas line rows are 26 high and Visible when the line is enabled in configuration, and 0
        /// high and Hidden otherwise.
        /// </summary>
        public double GP1Height { get; set; }

        public double GP2Height { get; set; }

        public double GP3Height { get; set; }

        public double GP4Height { get; set; }

        public double GP5Height { get; set; }

        public Visibility GP1Visible { get; set; }

        public Visibility GP2Visible { get; set; }

        public Visibility GP3Visible { get; set; }

        public Visibility GP4Visible { get; set; }

        public Visibility GP5Visible { get; set; }

        public double RFPulsingHeight { get; set; }

        public double BoostPumpHeight { get; set; }

        /// <summary>
        /// Starts with "Continuous" only. InvokeBeforeUpdateProperty adds or removes "Pulsing" to
        /// match EnablePulsingFunction.
        /// </summary>
        public ObservableCollection<string> RFModeItems { get; set; }

        /// <summary>
        /// True only when pulsing is enabled and the screen is in manual mode. It is recomputed on
        /// each update.
        /// </summary>
        public bool IsRFModeSelectable { get; set; }

        public bool IsFullControlPermission { get; set; }

        /// <summary>
        /// Device controls are enabled only in test mode.
        /// </summary>
        public bool EnableDeviceControl { get { return SCLocal.System.IsTestMode; } }

        /// <summary>
        /// Reset sets bSetWaterFlowAlarm to true, which makes this false and
        /// DisenableWaterFlowAlarm true; Set flips both back. The flag starts false, so this starts
        /// true.
        /// </summary>
        public bool EnableWaterFlowAlarm { get { return (!bSetWaterFlowAlarm); } }

        public bool DisenableWaterFlowAlarm { get { return (!EnableWaterFlowAlarm); } }

        private bool bSetWaterFlowAlarm = false;

        private Timer _timer = new Timer(10000);

        private List<string> _keys = new List<string>();

        /// <summary>
        /// Rising-edge trigger on "not processing". It clears the recipe and barcode inputs after a
        /// run, as explained in InvokeBeforeUpdateProperty.
        /// </summary>
        private R_TRIG _trigRecipeFinished = new R_TRIG();

        /// <summary>
        /// Polls every 5000 ms while enabled. RunRecipe enables it after a successful check-in, and
        /// it disables itself once it sees completion. System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        private Timer monitorEndTimer = new Timer(5000);

        /// <summary>
        /// Chosen in the constructor from the System_Company config value. Used for check-in,
        /// check-out and recipe lookup by lot.
        /// </summary>
        private FabAutoComm _fabAutoComm;

        public OverviewViewModel(HzOverviewView hzOverviewView)
            : base("OverviewViewModel")
        {
            DeviceOperationCommand = new DelegateCommand<object>(DeviceOperation);
            // InvokeCommand routes the single-word process button names through Invoke.
            InvokeCommand = new DelegateCommand<object>(Invoke);
            RecipeSelectCommand = new DelegateCommand<object>(SelectRecipe);
            RecipeRunCommand = new DelegateCommand<object>(RunRecipe);
            RecipeSkipToNextCommand = new DelegateCommand<object>(SkipRecipe);
            RecipeAbortCommand = new DelegateCommand<object>(AbortRecipe);
            RecipeBarcodeInputChangedCommand = new DelegateCommand<object>(RecipeBarcodeInputChanged);
            LotBarcodeInputChangedCommand = new DelegateCommand<object>(LotBarcodeInputChanged);
            OperatorInputChangedCommand = new DelegateCommand<object>(OperatorInputChanged);
            GetRecipeByMESCommand = new DelegateCommand<object>(GetRecipeByMES);
            // The config value is unboxed as double, which throws InvalidCastException unless the
            // boxed value is exactly a double. It is then narrowed to float, so the text has float
            // precision: 0.123456789012 becomes "0.1234568".
            BasePressureSetPoint = ((float)(double)Triton160UiSystem.Instance.WCF.Query.GetConfig("System_PumpBasePressure")).ToString();
            PumpLimitSetPoint = ((float)(double)Triton160UiSystem.Instance.WCF.Query.GetConfig("System_PumpTimeLimit")).ToString();
            bSetWaterFlowAlarm = false;

            // Local configuration is loaded here, before the SCLocal reads below and in the
            // getters.
            SCLocal.RetrieveAll();
            // One-time reads that seed the throttle valve and RF mode texts before any
            // subscription update arrives. Either result may be null, and its block is then
            // skipped.
            var tv = (AITThrottleValveData)Triton160UiSystem.Instance.WCF.Query.GetData("Device.System.ThrottleValve");
            var rf = (AITRfData)Triton160UiSystem.Instance.WCF.Query.GetData("Device.System.Rf");

            RFModeItems = new ObservableCollection<string>();
            RFModeItems.Add("Continuous");

            if (tv != null)
            {
                ThrottleValveModeSetPoint = tv.TextMode;
            }
            if (rf != null)
            {
                RfModeSetPoint = rf.TextWorkMode;
                InvokePropertyChanged("RfModeSetPoint");
                RfMatchProcessModeSetPoint = rf.TritonMatchProcessModeDisplay;
                InvokePropertyChanged("RfMatchProcessModeSetPoint");
            }
            _hzOverviewView = hzOverviewView;
            // Keeps IsAuto in step with the global auto event. IsAuto is separate from IsAutoMode,
            // which comes from PM state, and it alone gates the MES paths in RunRecipe and
            // GetRecipeByMES.
            GlobalObserver.Instance.OnIsAutoRaiseChanged += (isAuto) =>
            {
                IsAuto = isAuto;
            };
            // The handler is attached now, but the timer stays off until a run has been checked
            // in.
            monitorEndTimer.Elapsed += MonitorEndTimer_Elapsed;
            monitorEndTimer.Enabled = false;

            // The company text must name a Fab member, because Enum.Parse throws otherwise. The
            // result decides which fab communicator all MES calls use.
            object company = Torrozo.Core.Util.Singleton<WcfClient>.Instance.Query.GetConfig("System_Company");
            _fabAutoComm = tnt.SelectFab((Fab)Enum.Parse(typeof(Fab), company.ToString()));
        }

        private void MonitorEndTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on each timer tick. While the status matches neither completion text the timer
            // keeps polling every 5 s. On a match it checks out once and turns itself off.
            if (ProcessStatus == "recipe completed"
                ||ProcessStatus=="工艺完成")
            {
                _fabAutoComm.CheckOut();
                monitorEndTimer.Enabled = false;
            }
        }

        bool IsAuto
        {
            // Set only by the global auto event; false until that event first fires.
            get { return m_IsAuto; }
            set { m_IsAuto = value; }
        }

        bool m_IsAuto = false;

        HzOverviewView _hzOverviewView;

        protected override void InvokeBeforeUpdateProperty(Dictionary<string, object> data)
        {
            // Recomputes all configuration-driven layout and settings on each call; the data
            // dictionary is not read here. UpdateAllConfig runs before any SCLocal value is read.
            UpdateAllConfig();
            GP1Visible = SCLocal.GasLineConfig.Gas1Enable ? Visibility.Visible : Visibility.Hidden;
            GP1Height = SCLocal.GasLineConfig.Gas1Enable ? 26 : 0;
            GP2Visible = SCLocal.GasLineConfig.Gas2Enable ? Visibility.Visible : Visibility.Hidden;
            GP2Height = SCLocal.GasLineConfig.Gas2Enable ? 26 : 0;
            GP3Visible = SCLocal.GasLineConfig.Gas3Enable ? Visibility.Visible : Visibility.Hidden;
            GP3Height = SCLocal.GasLineConfig.Gas3Enable ? 26 : 0;
            GP4Visible = SCLocal.GasLineConfig.Gas4Enable ? Visibility.Visible : Visibility.Hidden;
            GP4Height = SCLocal.GasLineConfig.Gas4Enable ? 26 : 0;
            GP5Visible = SCLocal.GasLineConfig.Gas5Enable ? Visibility.Visible : Visibility.Hidden;
            GP5Height = SCLocal.GasLineConfig.Gas5Enable ? 26 : 0;
            BoostPumpVisibility = SCLocal.PressureControlConfig.EnableBoosterPump ? Visibility.Visible : Visibility.Hidden;
            // The booster pump row gets 26 only when the pump is shown. Hidden gives 0.
            BoostPumpHeight = BoostPumpVisibility == Visibility.Visible ? 26 : 0;
            // Barcode settings are copied on each update, so configuration changes show without
            // recreating the view model.
            IsBarcodeEnabled = SCLocal.BarcodeConfig.EnableBarcode;
            LotBarcodeLength = SCLocal.BarcodeConfig.MaxLotInputBarcodeLength;
            LotBarcodeMaxCount = SCLocal.BarcodeConfig.MaxLotBarcodeCount;
            RecipeBarcodeLength = SCLocal.BarcodeConfig.MaxRecipeInputBarcodeLength;
            TvVisible = SCLocal.PressureControlConfig.EnableThrottleValve ? Visibility.Visible : Visibility.Hidden;
            TvHeight = SCLocal.PressureControlConfig.EnableThrottleValve ? 26 : 0;
            // The RF mode list and the recipe name are changed through Dispatcher.Invoke, which
            // runs the work on the UI thread and waits for it to finish. A WPF
            // ObservableCollection must be changed on its dispatcher thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                RFPulsingHeight = SCLocal.RfConfig.EnablePulsingFunction ? 26 : 0;
                // Acts only when the list and configuration disagree, so "Pulsing" is never added
                // twice. With pulsing enabled and the list ["Continuous"] it is added; if it is
                // already present, nothing happens.
                if (SCLocal.RfConfig.EnablePulsingFunction != RFModeItems.Contains("Pulsing"))
                {
                    if (SCLocal.RfConfig.EnablePulsingFunction)
                    {
                        RFModeItems.Add("Pulsing");
                    }
                    else
                    {
                        RFModeItems.Remove("Pulsing");
                    }
                }
                // With pulsing off, the mode text is forced back to "Continuous", even after a
                // reading or the operator had set "Pulsing".
                if (!SCLocal.RfConfig.EnablePulsingFunction)
                {
                    RfModeSetPoint = "Continuous";
                    InvokePropertyChanged("RfModeSetPoint");
                }
                // Under FA online-remote the selection follows the PM's current recipe name on
                // every update.
                if (SCLocal.System.EnableFa && FAControlState == FAControlState.OnlineRemote)
                {
                    SelectedRecipeName = CurrentRecipeName;
                    InvokePropertyChanged("SelectedRecipeName");
                }
            }));
            IsRFModeSelectable = SCLocal.RfConfig.EnablePulsingFunction && IsManualMode;
            // CLK is "not processing", so Q is set only on the update where the chamber leaves
            // RUNRECIPE, PRE_PROCESS, PROCESS or PostProcess. That edge clears the selected recipe
            // and both barcode inputs so the next run starts empty.
            _trigRecipeFinished.CLK = !IsProcessing;
            if (_trigRecipeFinished.Q)
            {
                SelectedRecipeName = "";
                RecipeBarcodeInputText = "";
                LotBarcodeInputText = "";
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    InvokePropertyChanged("SelectedRecipeName");
                    InvokePropertyChanged("RecipeBarcodeInputText");
                    InvokePropertyChanged("LotBarcodeInputText");
                }));
            }
        }

        private void DeviceOperation(object param)
        {
            // The parameter must be an object[] holding at least a device name and an operation.
            // The whole array becomes the arguments of DoDeviceOperation, and Debug.Assert checks
            // the length only in debug builds.
            var objs = (object[])param;
            Debug.Assert(objs.Length >= 2);
            Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), objs);
        }

        private void Invoke(object param)
        {
            // Only a single token is acted on; text containing a comma splits into several parts
            // and nothing is sent. For example, "Pump" calls DoPump, while "Pump,1" does nothing.
            var paramStr = param.ToString().Split(',');
            if (paramStr.Length == 1)
            {
                if (paramStr[0] == "Pump")
                {
                    DoPump();
                }
                else if (paramStr[0] == "GasFlow")
                {
                    DoGasFlow();
                }
                else if (paramStr[0] == "RfPower")
                {
                    DoRfPower();
                }
                else if (paramStr[0] == "CyclePurge")
                {
                    DoCyclePurge();
                }
                else if (paramStr[0] == "Vent")
                {
                    DoVent();
                }
                else if (paramStr[0] == "ResetWaterFlowAlarm")
                {
                    // The request is sent first, then the local flag that drives
                    // EnableWaterFlowAlarm and DisenableWaterFlowAlarm is updated.
                    DoResetWaterFlowAlarm();
                    bSetWaterFlowAlarm = true;
                }
                else if (paramStr[0] == "SetWaterFlowAlarm")
                {
                    DoSetWaterFlowAlarm();
                    bSetWaterFlowAlarm = false;
                }
                else Triton160UiSystem.Instance.WCF.Invoker.DoOperation(paramStr[0]);
            }
        }

        private void DoGasFlow()
        {
            //need to aplly throttle valve pressure and postion at same time
            if (IsGasFlowing)
            {
                // Pressing while gas is flowing aborts the process.
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.AbortProcess.ToString());
            }
            else if (IsGasFlowingOkForProcess)
            {
                // When the controller reports gas flow stable, the plain GasFlow operation is sent
                // and no text setpoints are checked.
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.GasFlow.ToString());
            }
            else
            {
                // Throttle valve setpoints are checked and sent only when a valve reading exists,
                // the valve is enabled and pressure control is independent. Otherwise this block
                // is skipped and only the flows are checked.
                if (Tv != null && SCLocal.PressureControlConfig.EnableThrottleValve && SCLocal.PressureControlConfig.IsIndependentControl)
                {
                    PressureCtrlMode mode;
                    // The mode text must be exactly "Pressure" or "Position". An empty field, as
                    // left after entering auto mode, stops here with a message.
                    if (ThrottleValveModeSetPoint == "Pressure")
                        mode = PressureCtrlMode.Pressure;
                    else if (ThrottleValveModeSetPoint == "Position")
                        mode = PressureCtrlMode.Position;
                    else
                    {
                        MessageBox.Show(string.Format(Resources.OverviewViewModel_DoGasFlow_PressureControlMode0IsNotValidShouldSelectFirst, ThrottleValveModeSetPoint));
                        return;
                    }
                    // Text that is not a number becomes -1, which the range checks below reject.
                    double tvPressureSetPoint = (double.TryParse(ThrottleValvePressureSetPoint, out tvPressureSetPoint)) ? tvPressureSetPoint : -1;
                    double tvPositionSetPoint = (double.TryParse(ThrottleValvePositionSetPoint, out tvPositionSetPoint)) ? tvPositionSetPoint : -1;
                    if (mode == PressureCtrlMode.Pressure)
                    {
                        // The range is 0 to 756000 inclusive. "800000" fails, while "500" passes
                        // and is sent as 500.
                        if (string.IsNullOrEmpty(ThrottleValvePressureSetPoint) || tvPressureSetPoint < 0 || tvPressureSetPoint > 756000)
                        {
                            MessageBox.Show(string.Format(Resources.OverviewViewModel_DoGasFlow_Pressure0IsNotValidShouldBeIn0And756000, ThrottleValvePressureSetPoint));
                            return;
                        }
                        // The mode is sent before its setpoint. Both valve changes go out before
                        // the flow check below, so they stay sent even if that check then fails.
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.ThrottleValve.ToString(), AITThrottleValveOperation.ChangeMode.ToString(), mode.ToString());
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.ThrottleValve.ToString(), AITThrottleValveOperation.ChangePressureSetpoint.ToString(), tvPressureSetPoint.ToString());
                    }
                    else if (mode == PressureCtrlMode.Position)
                    {
                        // The range is 0 to 100 inclusive; "" and "abc" both fail.
                        if (string.IsNullOrEmpty(ThrottleValvePositionSetPoint) || tvPositionSetPoint < 0 || tvPositionSetPoint > 100)
                        {
                            MessageBox.Show(string.Format(Resources.OverviewViewModel_DoGasFlow_Position0IsNotValidShouldBeIn0And100, ThrottleValvePositionSetPoint));
                            return;
                        }
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.ThrottleValve.ToString(), AITThrottleValveOperation.ChangeMode.ToString(), mode.ToString());
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.ThrottleValve.ToString(), AITThrottleValveOperation.ChangePositionSetpoint.ToString(), tvPositionSetPoint.ToString());
                    }
                }

                // Empty text counts as 0, a number is used as it is, and any other text becomes -1
                // so the check below rejects it. Every value is boxed as double, so the (double)
                // casts in the check succeed.
                Func<string, object> flow = text => string.IsNullOrEmpty(text) ? 0.0 : double.TryParse(text, out double value) ? value : -1.0;
                var objs = new object[] {flow(Mfc1SetPoint),
                                         flow(Mfc2SetPoint),
                                         flow(Mfc3SetPoint),
                                         flow(Mfc4SetPoint),
                                         flow(Mfc5SetPoint),
                                         flow(Vapor1SetPoint)
                                         };
                // At least one of MFC1–5 or Vapor1 must be above zero and none below it (text that
                // is not a number counts as below), for example all "0.0" shows the message and
                // nothing starts. The order of the array is the order StartGasFlow receives.
                if (!Array.Exists(objs, x => (double)x > 0) || Array.Exists(objs, x => (double)x < 0))
                {
                    MessageBox.Show(string.Format(Resources.OverviewViewModel_DoGasFlow_SetFlowValueBeforeFlowingGas));
                }
                else Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.StartGasFlow.ToString(), objs);
            }
        }

        /// <summary>
        /// check parameters of rf power controller and start rf power
        /// </summary>
        private void DoRfPower()
        {
            // A press while RF is on aborts the process. Otherwise every check runs and each
            // failure is added to one combined message.
            if (IsRfPowering)
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.AbortProcess.ToString());
            else
            {
                var errMsgs = new List<string>();
                // Text that is not a number becomes -1, which the range checks below reject.
                double power = (double.TryParse(RfPowerSetPoint, out power)) ? power : -1;
                double frequency = (double.TryParse(RfFrequencySetPoint, out frequency)) ? frequency : -1;
                double duty = (double.TryParse(RfDutySetPoint, out duty)) ? duty : -1;
                double c1Position = (double.TryParse(RfMatchPositionC1SetPoint, out c1Position)) ? c1Position : -1;
                double c2Position = (double.TryParse(RfMatchPositionC2SetPoint, out c2Position)) ? c2Position : -1;

                // Mode starts as Continuous so the checks below always have a value. An invalid
                // mode text is still recorded in the error list, which blocks sending.
                RfMode mode = RfMode.Continuous;
                if (RfModeSetPoint == "Continuous") mode = RfMode.Continuous;
                else if (RfModeSetPoint == "Pulsing") mode = RfMode.Pulse;
                else
                {
                    errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_RFControlMode0IsNotValidShouldSelectFirst, RfModeSetPoint));
                }
                RfMatchModeProcess rfMatchMode = RfMatchModeProcess.Preset;
                if (RfMatchProcessModeSetPoint == "Preset") rfMatchMode = RfMatchModeProcess.Preset;
                else if (RfMatchProcessModeSetPoint == "Hold") rfMatchMode = RfMatchModeProcess.Hold;
                else
                {
                    errMsgs.Add(string.Format("RF match preset mode {0} is not valid", RfMatchProcessModeSetPoint));
                }
                // Text that is not a number becomes 0 and fails the positive check, so "0" and
                // "abc" are both rejected and "30" passes.
                double time = (double.TryParse(RfTimeSetPoint, out time)) ? time : 0;
                if (string.IsNullOrEmpty(RfTimeSetPoint) || time <= 0 )
                {
                    errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_RFPowerOnTime0NotValid, RfTimeSetPoint));
                }
                // Power must lie between 0 and the reading's ScalePower inclusive. With ScalePower
                // 600, "300" passes and "650" fails. With no RF reading it always fails, and the
                // message shows an empty scale.
                if (string.IsNullOrEmpty(RfPowerSetPoint) || power < 0 || Rf == null || power > Rf.ScalePower)
                {
                    errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_Power0IsNotValidShouldBeIn0And1, RfPowerSetPoint, Rf?.ScalePower));
                }
                // Frequency (0–1000) and duty (0–100) are checked only for pulsing; in continuous
                // mode their texts are ignored.
                if (mode == RfMode.Pulse)
                {
                    if (string.IsNullOrEmpty(RfFrequencySetPoint) || frequency < 0 || frequency > 1000)
                    {
                        errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_Frequency0IsNotValidShouldBeIn0And1000, RfFrequencySetPoint));
                    }
                    if (string.IsNullOrEmpty(RfDutySetPoint) || duty < 0 || duty > 100)
                    {
                        errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_Duty0IsNotValidShouldBeIn0And100, RfDutySetPoint));
                    }
                }
                // C1 and C2 positions are checked only when the C1/C2 option is on and the match
                // mode is Preset.
                if (SCLocal.RfConfig.EnableC1C2Position && rfMatchMode == RfMatchModeProcess.Preset)
                {
                    if (string.IsNullOrEmpty(RfMatchPositionC1SetPoint) || c1Position < 0 || c1Position > 100)
                    {
                        errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_RFMatchPositionC1Value0IsNotValueShouldBeIn0100, RfMatchPositionC1SetPoint));
                    }
                    if (string.IsNullOrEmpty(RfMatchPositionC2SetPoint) || c2Position < 0 || c2Position > 100)
                    {
                        errMsgs.Add(string.Format(Resources.OverviewViewModel_DoRfPower_RFMatchPositionC2Value0IsNotValueShouldBeIn0100, RfMatchPositionC2SetPoint));
                    }
                }
                if (errMsgs.Count > 0)
                {
                    // Each message goes on its own line.
                    MessageBox.Show(string.Join("\r\n", errMsgs));
                }
                else
                {
                    // Send order is the RF mode first, then power alone for continuous or power,
                    // frequency and duty together for pulse. Then come the match mode and
                    // positions, and last StartRfPower.
                    Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangeMode.ToString(), mode.ToString());
                    if (mode == RfMode.Continuous)
                    {
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangePowerSetpoint.ToString(), power.ToString());
                    }
                    else if (mode == RfMode.Pulse)
                    {
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangePulsingMode.ToString(), power.ToString(), frequency.ToString(), duty.ToString());
                    }

                    if (rfMatchMode == RfMatchModeProcess.Preset)
                    {
                        // The match mode is sent as its integer value.
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangeMatchMode.ToString(), (int)RfMatchModeProcess.Preset);
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangeMatchPositionC1Setpoint.ToString(), c1Position.ToString());
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangeMatchPositionC2Setpoint.ToString(), c2Position.ToString());
                    }
                    else
                    {
                        Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.Rf.ToString(), AITRfOperation.ChangeMatchMode.ToString(), (int)RfMatchModeProcess.Hold);
                    }
                    // The time is passed as the parsed double, not as text.
                    Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.StartRfPower.ToString(), time);
                }
            }
        }

        private void DoCyclePurge()
        {
            // Toggles like the other process buttons, but cannot start while RF power is active.
            if (IsCyclePurging)
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.AbortProcess.ToString());
            else if (IsRfPowering)
            {
                MessageBox.Show(Resources.OverviewViewModel_DoCyclePurge_RFOnCanNotPurge);
            }
            else Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.StartCyclePurge.ToString());
        }

        private void DoVent()
        {
            // Vent toggles with no checks: abort while venting, otherwise start venting.
            if (IsVenting)
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.AbortProcess.ToString());
            else Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.StartVent.ToString());
        }

        private void DoResetWaterFlowAlarm()
        {
            // Sends false as the alarm setting; Invoke then sets the local flag.
            Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoSetWaterFlowAlarm.ToString(), false);
        }

        private void DoSetWaterFlowAlarm()
        {
            Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoSetWaterFlowAlarm.ToString(), true);
        }

        private void DoPump()
        {
            // Abort while pumping, plain Pump when the pressure is already ok, otherwise check and
            // write the pump limits before starting.
            if (IsPumping)
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.AbortProcess.ToString());
            else if (IsPumpingOkForProcess)
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.Pump.ToString());
            else
            {
                // Base pressure must be strictly above 0.01 and below 1000. Text that is not a
                // number becomes 0 and fails, and since the message shows the parsed number, "abc"
                // appears as 0.
                double baseP = (double.TryParse(BasePressureSetPoint, out baseP)) ? baseP : 0;
                if (baseP <= 0.01 || baseP >= 1000)
                {
                    MessageBox.Show(string.Format(Resources.OverviewViewModel_DoPump_BasePressure0IsNotValidShouldBeIn0And1000, baseP));
                    return;
                }
                double pumpLimit = (double.TryParse(PumpLimitSetPoint, out pumpLimit)) ? pumpLimit : 0;
                // The time limit must be strictly between 0.01 and 1200, so 1200 itself fails.
                if (pumpLimit <= 0.01 || pumpLimit >= 1200)
                {
                    MessageBox.Show(string.Format(Resources.OverviewViewModel_DoPump_PumpLimitPressure0IsNotValidShouldBeIn0And1000, pumpLimit));
                    return;
                }
                // The booster pressure is checked and sent only when a booster reading exists, the
                // booster is enabled and control is independent. The range is 0 to 1000 inclusive.
                if (BoostPump!= null && SCLocal.PressureControlConfig.EnableBoosterPump && SCLocal.PressureControlConfig.IsIndependentControl)
                {
                    double setPoint = (double.TryParse(BoostPumpPressureSetPoint, out setPoint)) ? setPoint : -1;
                    if (string.IsNullOrEmpty(BoostPumpPressureSetPoint) || setPoint < 0 || setPoint > 1000)
                    {
                        MessageBox.Show(string.Format(Resources.OverviewViewModel_DoPump_Pressure0IsNotValidShouldBeIn0And1000, BoostPumpPressureSetPoint));
                        return;
                    }
                    Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.DoDeviceOperation.ToString(), TritonDevice.BoostPump.ToString(), AITBoostPumpOperation.ChangePressureSetPoint.ToString(), setPoint.ToString());

                }

                // Both limits are written to configuration before StartPump. The constructor reads
                // the same two keys at startup.
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.ChangeConfig.ToString(), "System_PumpBasePressure", baseP);
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.ChangeConfig.ToString(), "System_PumpTimeLimit", pumpLimit);
                Triton160UiSystem.Instance.WCF.Invoker.DoOperation(TritonOperation.StartPump.ToString());
            }
        }

        private void SelectRecipe(object param)
        {
            // Lists recipes from the service as XML in a modal dialog owned by the main window.
            var selector = new RecipeSelectDialog(Torrozo.Core.Util.Singleton<WcfClient>.Instance.Recipe.GetXmlRecipeList(ModuleName.Triton, false))
            {
                Owner = Application.Current.MainWindow
            };
            var ret = selector.ShowDialog();
            // ShowDialog gives true only when the dialog is accepted; null or false leaves the
            // selection unchanged.
            if (ret.HasValue && ret.Value)
            {
                SelectedRecipeName = selector.SelectedRecipe;
                // A choice made in the dialog clears any scanned recipe barcode text.
                RecipeBarcodeInputText = "";
                InvokePropertyChanged("RecipeBarcodeInputText");
                InvokePropertyChanged("SelectedRecipeName");
            }
        }

        private void RunRecipe(object param)
        {
            
            // With global auto on, a recipe name is required and the fab check-in must succeed
            // before StartRecipe is sent. Without global auto, StartRecipe is sent directly with
            // no check-in.
            if (IsAuto)
            {
                if (string.IsNullOrEmpty(SelectedRecipeName))
                {
                    return;
                }
                if (_fabAutoComm.CheckIn())
                {
                    // The end timer is enabled before the start request is sent.
                    monitorEndTimer.Enabled = true;
                    // The arguments are the recipe name, an empty string and the lot barcode text.
                    Torrozo.Core.Util.Singleton<WcfClient>.Instance.InvokeService_DoOperation(TritonOperation.StartRecipe.ToString(),
                        SelectedRecipeName, "", LotBarcodeInputText);
                }
                else
                {
                    WPFMessageBox.ShowError("远程CheckIn失败");
                }
            }
            else
                Torrozo.Core.Util.Singleton<WcfClient>.Instance.InvokeService_DoOperation(TritonOperation.StartRecipe.ToString(),
                    SelectedRecipeName, "", LotBarcodeInputText);
        }

        private void SkipRecipe(object param)
        {
            // Skip and abort ask for a Yes/No confirmation first; any answer other than Yes sends
            // nothing.
            if (MessageBox.Show(Resources.OverviewViewModel_SkipRecipe_SkipToNextStep, "JetPlasma", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Torrozo.Core.Util.Singleton<WcfClient>.Instance.InvokeService_DoOperation(TritonOperation.SkipRecipe.ToString());
            }
        }

        private void AbortRecipe(object param)
        {
            if (MessageBox.Show(Resources.OverviewViewModel_AbortRecipe_DoYouWantToStopCurrentRecipeRunning, "JetPlasma", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Torrozo.Core.Util.Singleton<WcfClient>.Instance.InvokeService_DoOperation(TritonOperation.AbortRecipe.ToString());
        }

        private void RecipeBarcodeInputChanged(object param)
        {
            var barcode = param as string;
            // Empty or non-string input clears the selection. Otherwise the service looks up the
            // recipe for the barcode, and its result becomes the selection.
            if (string.IsNullOrEmpty(barcode))
            {
                SelectedRecipeName = "";
            }
            else
            {
                SelectedRecipeName = Torrozo.Core.Util.Singleton<WcfClient>.Instance.Recipe.GetRecipeByBarcode(ModuleName.Triton, barcode);
                InvokePropertyChanged("SelectedRecipeName");
            }
        }

        string[] barcodes;
        string userID;

        /// <summary>
        /// 读入复合工单
        /// </summary>
        /// <param name="param"></param>
        private void LotBarcodeInputChanged(object param)
        {
            var barcode = param as string;
            // The raw text is stored first, so even input that is too short still updates
            // LotBarcodeInputText.
            LotBarcodeInputText = barcode;

            // With fewer than 11 characters, or with no '/' at all, the previous lot list is kept
            // unchanged.
            if (barcode.Length < 11)
            {
                return;
            }

            barcodes = barcode.Split('/');
            if (barcodes.Length < 2)
            {
                return;
            }
            Barcodes.Clear();
            // Pieces are added last to first and empty ones are skipped, so a trailing '/' adds
            // nothing. "LOT00001/LOT00002/" gives LOT00002, then LOT00001.
            for (int i = barcodes.Length - 1; i >= 0; i--)
            {
                if (barcodes[i]!="")
                {
                    Barcodes.Add(barcodes[i]);
                }
            }
            InvokePropertyChanged("Barcodes");
        }

        private void OperatorInputChanged(object param)
        {
            var input = param as string;
            OperatorInputText = input;

            // Fires on any '/' in the text, so each change that still contains one sends the key
            // again. In WPF, Tab moves keyboard focus to the next control.
            if (input.Contains('/'))
            {
                keybd_event(0x9, 0, 0, 0); //send Tab key action
            }
        }

        private void GetRecipeByMES(object obj)
        {
            if (IsAuto)
            {
                // The lot list is copied before the checks, so scans made later do not change what
                // is passed on.
                List<string> lotList = new List<string>(Barcodes);
                if (string.IsNullOrEmpty(this.OperatorInputText))
                {
                    return;
                }
                if (this.LotBarcodeInputText == "")
                {
                    return;
                }
                // One trailing '/' is stripped: "OP17/" gives the user id "OP17", and "OP17" is
                // kept as it is.
                if (OperatorInputText.Substring(OperatorInputText.Length - 1, 1) == "/")
                {
                    userID = OperatorInputText.Substring(0, OperatorInputText.Length - 1);
                }
                else
                {
                    userID = OperatorInputText;
                }
                // Only a JCFabAuto communicator receives the user id and lot list as fields before
                // the lookup. Every communicator gets the lot list through GetRecipeByLot.
                if (_fabAutoComm is Torrozo.Core.MES.JC.JCFabAuto jc) { jc.m_userId = userID; jc.m_lotList = lotList; }
                // The returned name is not used until AutoGetRecipe has found it in the recipe
                // list.
                string recipeName = _fabAutoComm.GetRecipeByLot(lotList);

                AutoGetRecipe(recipeName);
            }
            else
            {
                WPFMessageBox.ShowInformation("当前状态为手动过站");
            }
        }

        /// <summary>
        /// 自动过站
        /// </summary>
        /// <param name="recipeName"></param>
        private void AutoGetRecipe(string recipeName)
        {
            // Fetches the recipe list again and accepts the MES name only on an exact,
            // case-sensitive match in it. Otherwise an error is shown and the current selection is
            // kept.
            var xml = Torrozo.Core.Util.Singleton<WcfClient>.Instance.Recipe.GetXmlRecipeList(ModuleName.Triton, false);
            List<string> recipes = GetRecipes(xml);

            if (recipes.Count == 0)
            {
                WPFMessageBox.ShowError("请先创建Recipe");
                return;
            }

            if (!recipes.Contains(recipeName))
            {
                WPFMessageBox.ShowError(recipeName + "不存在,请确认");
                return;
            }

            // Setting the name raises its change notice. The scanned recipe barcode text is then
            // cleared, as SelectRecipe does.
            SelectedRecipeName = recipeName;

            RecipeBarcodeInputText = "";
            InvokePropertyChanged("RecipeBarcodeInputText");

            InvokePropertyChanged("SelectedRecipeName");
        }

        public static List<string> GetRecipes(string xml)
        {
            // Returns, in document order, the text of the first attribute of each child of the
            // document's first node. A root holding <r a="X" b="Y"/> and <r a="Z"/> gives ["X",
            // "Z"]. Text that is not well-formed XML makes LoadXml throw XmlException.
            List<string> recipes = new List<string>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode root = doc.FirstChild;
            XmlNodeList children = root.ChildNodes;
            foreach (XmlNode item in children)
            {
                recipes.Add(item.Attributes[0].InnerText);
            }
            return recipes;
        }
    }
}
