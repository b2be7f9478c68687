/*
 * Defines the operation names and modes that devices register and parse, and the data-contract
 * snapshots each device returns from its DeviceData. Devices use the operation enums through
 * ToString as keys in their Operations table, so renaming a member changes the name callers must
 * send. Only [DataMember] properties travel when serialized; the text properties are recomputed
 * from the numeric fields on the receiving side.
 */
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    public enum AITPumpOperation
    {
        Pump_down,
    }

    /// <summary>
    /// ChangePulsingMode takes power, frequency and duty, in that order, and switches the mode to
    /// Pulse first.
    /// </summary>
    public enum AITRfOperation
    {
        Enable,
        ChangeMode,
        ChangePowerSetpoint,
        ChangePulsingMode,
        ChangeMatchMode,
        ChangeMatchPositionC1Setpoint,
        ChangeMatchPositionC2Setpoint,
    }

    public enum AITThrottleValveOperation
    {
        ChangeMode,
        ChangePressureSetpoint,
        ChangePositionSetpoint,
    }

    public enum AITBoostPumpOperation
    {
        ChangePressureSetPoint,
    }

    /// <summary>
    /// Written to the RF mode setpoint as its integer, Continuous 0 and Pulse 1. ChangeMode parses
    /// the name, so the argument must match a member exactly.
    /// </summary>
    public enum RfMode
    {
        Continuous,
        Pulse,
    }

    /// <summary>
    /// Sent to the generator as an integer: 0 Hold, 1 Preset.
    /// </summary>
    public enum RfMatchModeProcess
    {
        Hold = 0,
        Preset = 1,
    }

    /// <summary>
    /// Mode 0 is pressure control and 1 is valve position; the throttle valve's ChangeMode parses
    /// these names.
    /// </summary>
    public enum PressureCtrlMode
    {
        Pressure,
        Position,
    }

    /// <summary>
    /// DeviceName carries the device's "id" attribute.
    /// </summary>
    [DataContract]
    public class AITDeviceData
    {
        [DataMember]
        public string DeviceName { get; set; }
    }

    [DataContract]
    public class AITValveData : AITDeviceData
    {
        [DataMember]
        public bool SetPoint { get; set; }

        [DataMember]
        public bool Feedback { get; set; }
    }

    [DataContract]
    public class AITMfcData : AITDeviceData
    {
        [DataMember]
        public double SetPoint { get; set; }

        [DataMember]
        public double FeedBack { get; set; }

        /// <summary>
        /// Full scale of the flow; ramp targets are clamped to 0..Scale.
        /// </summary>
        [DataMember]
        public double Scale { get; set; }
    }

    [DataContract]
    public class AITRfData : AITDeviceData
    {
        [DataMember]
        public bool IsRfOn { get; set; }

        [DataMember]
        public double ScalePower { get; set; }

        [DataMember]
        public double PowerSetPoint { get; set; }

        [DataMember]
        public double ForwardPower { get; set; }

        [DataMember]
        public double ReflectPower { get; set; }

        [DataMember]
        public int WorkMode { get; set; }

        [DataMember]
        public double FrequencySetPoint { get; set; }

        [DataMember]
        public double DutySetPoint { get; set; }

        [DataMember]
        public int MatchMode { get; set; }

        [DataMember]
        public double MatchPositionC1SetPoint { get; set; }

        [DataMember]
        public double MatchPositionC2SetPoint { get; set; }

        /// <summary>
        /// Any WorkMode other than 0 reads as Pulsing, e.g. 1 or 2.
        /// </summary>
        public string TextWorkMode => WorkMode == (int)RfMode.Continuous ? "Continuous" : "Pulsing";

        /// <summary>
        /// A value outside 0 and 1 shows as its number, e.g. 5 gives "5".
        /// </summary>
        public string TritonMatchProcessModeDisplay => ((RfMatchModeProcess)MatchMode).ToString();
    }

    [DataContract]
    public class AITPumpData : AITDeviceData
    {
        [DataMember]
        public bool IsOn { get; set; }
    }

    [DataContract]
    public class AITBoostPumpData : AITPumpData
    {
        [DataMember]
        public double PressureSetPoint { get; set; }
    }

    [DataContract]
    public class AITThrottleValveData : AITDeviceData
    {
        [DataMember]
        public int Mode { get; set; }

        [DataMember]
        public double PressureSetPoint { get; set; }

        [DataMember]
        public double PositionSetPoint { get; set; }

        [DataMember]
        public double PressureFeedback { get; set; }

        [DataMember]
        public double PositionFeedback { get; set; }

        /// <summary>
        /// 1 in tolerance (or tolerance not checked), 0 out of it.
        /// </summary>
        [DataMember]
        public int State { get; set; }

        public string TextMode => ((PressureCtrlMode)Mode).ToString();
    }

    [DataContract]
    public class AITPressureMeterData : AITDeviceData
    {
        [DataMember]
        public double FeedBack { get; set; }
    }

    [DataContract]
    public class AITSensorData : AITDeviceData
    {
        /// <summary>
        /// Also carries the signal tower's buzzer state.
        /// </summary>
        [DataMember]
        public bool Value { get; set; }
    }
}
