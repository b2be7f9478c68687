using System;
using System.Xml.Linq;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// A valve: output "do", feedback "di" (the output itself when there is no feedback).
    /// </summary>
    public class IoValve : IoDevice
    {
        public IoValve(XElement node) : base(node)
        {
            Operations["TurnValve"] = (time, args) => TurnValve(Convert.ToBoolean(args[0]), out _);
        }

        public bool SetPoint => IO.DO[Io("do")].Value;

        public bool Status => Io("di") == null ? SetPoint : IO.DI[Io("di")].Value;

        public bool TurnValve(bool open, out string reason) => IO.SetDO(Io("do"), open, out reason);

        public override object DeviceData => new AITValveData { DeviceName = Name, SetPoint = SetPoint, Feedback = Status };
    }

    /// <summary>
    /// A mass flow controller: setpoint "ao", flow "ai", full scale "scale". A ramp moves the
    /// setpoint from where it is to the target over its time, one step each Monitor.
    /// </summary>
    public class IoMfc : IoDevice
    {
        private readonly DeviceTimer _rampTimer = new DeviceTimer();
        private double _rampFrom;
        private double _rampTo;
        private bool _ramping;

        public IoMfc(XElement node) : base(node)
        {
            Operations["Ramp"] = (time, args) => Ramp(Num(args[0]), time);
        }

        public double Scale => Number("scale", 100);

        public double SetPoint => IO.AO[Io("ao")].Value;

        public double FeedBack => IO.AI[Io("ai")].Value;

        public bool Ramp(double target, int timeMs)
        {
            target = Math.Max(0, Math.Min(Scale, target));
            _ramping = false;
            if (timeMs <= 0)
                return IO.SetAO(Io("ao"), target);
            _rampFrom = SetPoint;
            _rampTo = target;
            _rampTimer.Start(timeMs);
            _ramping = true;
            return true;
        }

        public void StopRamp() => _ramping = false;

        public override void Monitor()
        {
            if (!_ramping)
                return;
            var share = Math.Min(1, _rampTimer.GetElapseTime() / _rampTimer.GetTotalTime());
            _ramping = share < 1;
            IO.SetAO(Io("ao"), _rampFrom + (_rampTo - _rampFrom) * share);
        }

        public override object DeviceData => new AITMfcData { DeviceName = Name, SetPoint = SetPoint, FeedBack = FeedBack, Scale = Scale };
    }

    /// <summary>
    /// A pump: output "do", running feedback "di".
    /// </summary>
    public class IoPump : IoDevice
    {
        public IoPump(XElement node) : base(node)
        {
            Operations[AITPumpOperation.Pump_down.ToString()] = (time, args) => SetPump(true, out _);
        }

        public bool IsRunning => IO.DI[Io("di")].Value;

        public bool SetPump(bool on, out string reason) => IO.SetDO(Io("do"), on, out reason);

        public override object DeviceData => new AITPumpData { DeviceName = Name, IsOn = IsRunning };
    }

    /// <summary>
    /// The booster pump: a pump with a pressure setpoint "sp" at which it cuts in.
    /// </summary>
    public class IoBoostPump : IoPump
    {
        public IoBoostPump(XElement node) : base(node)
        {
            Operations[AITBoostPumpOperation.ChangePressureSetPoint.ToString()] = (time, args) => IO.SetAO(Io("sp"), Num(args[0]));
        }

        public double PressureSetPoint => IO.AO[Io("sp")].Value;

        public override object DeviceData => new AITBoostPumpData
        {
            DeviceName = Name,
            IsOn = IsRunning,
            PressureSetPoint = PressureSetPoint,
        };
    }

    /// <summary>
    /// The RF generator: on/off "do" with feedback "di", setpoints power/mode/frequency/duty/match/c1/c2,
    /// readbacks forward/reflect, full scale "scale".
    /// </summary>
    public class IoRf : IoDevice
    {
        public IoRf(XElement node) : base(node)
        {
            Operations[AITRfOperation.Enable.ToString()] = (time, args) => Enable(Convert.ToBoolean(args[0]));
            Operations[AITRfOperation.ChangeMode.ToString()] = (time, args) =>
                IO.SetAO(Io("mode"), (int)Enum.Parse(typeof(RfMode), args[0].ToString()));
            Operations[AITRfOperation.ChangePowerSetpoint.ToString()] = (time, args) => IO.SetAO(Io("power"), Num(args[0]));
            Operations[AITRfOperation.ChangePulsingMode.ToString()] = (time, args) => ChangePulsingMode(args);
            Operations[AITRfOperation.ChangeMatchMode.ToString()] = (time, args) => IO.SetAO(Io("match"), Num(args[0]));
            Operations[AITRfOperation.ChangeMatchPositionC1Setpoint.ToString()] = (time, args) => IO.SetAO(Io("c1"), Num(args[0]));
            Operations[AITRfOperation.ChangeMatchPositionC2Setpoint.ToString()] = (time, args) => IO.SetAO(Io("c2"), Num(args[0]));
            Operations["SetPower"] = (time, args) => SetPower(Num(args[0]));
        }

        public double ScalePower => Number("scale", 300);

        public bool IsRfOn => IO.DI[Io("di")].Value;

        public double PowerSetPoint => IO.AO[Io("power")].Value;

        public double ForwardPower => IO.AI[Io("forward")].Value;

        public bool Enable(bool on) => IO.SetDO(Io("do"), on, out _);

        /// <summary>
        /// Pulse mode at the given power, frequency and duty; false at the first setpoint refused.
        /// </summary>
        private bool ChangePulsingMode(object[] args)
        {
            if (!IO.SetAO(Io("mode"), (int)RfMode.Pulse))
                return false;
            if (!IO.SetAO(Io("power"), Num(args[0])))
                return false;
            if (!IO.SetAO(Io("frequency"), Num(args[1])))
                return false;
            return IO.SetAO(Io("duty"), Num(args[2]));
        }

        /// <summary>
        /// Sets the power and switches RF on for a power above zero, off for zero.
        /// </summary>
        public bool SetPower(double power) => IO.SetAO(Io("power"), Math.Min(power, ScalePower)) && Enable(power > 0);

        public override object DeviceData => new AITRfData
        {
            DeviceName = Name,
            IsRfOn = IsRfOn,
            ScalePower = ScalePower,
            PowerSetPoint = PowerSetPoint,
            ForwardPower = ForwardPower,
            ReflectPower = IO.AI[Io("reflect")].Value,
            WorkMode = (int)IO.AO[Io("mode")].Value,
            FrequencySetPoint = IO.AO[Io("frequency")].Value,
            DutySetPoint = IO.AO[Io("duty")].Value,
            MatchMode = (int)IO.AO[Io("match")].Value,
            MatchPositionC1SetPoint = IO.AO[Io("c1")].Value,
            MatchPositionC2SetPoint = IO.AO[Io("c2")].Value,
        };
    }

    /// <summary>
    /// Pressure control: the throttle valve (setpoints mode/pressure/position, position readback
    /// "positionfb") on the chamber pressure gauge's input "gauge". With EnableTolerance, a pressure
    /// further than "tolerance" from its setpoint shows State 0.
    /// </summary>
    public class IoPressureControl : IoDevice
    {
        public IoPressureControl(XElement node) : base(node)
        {
            Operations[AITThrottleValveOperation.ChangeMode.ToString()] = (time, args) =>
                IO.SetAO(Io("mode"), (int)Enum.Parse(typeof(PressureCtrlMode), args[0].ToString()));
            Operations[AITThrottleValveOperation.ChangePressureSetpoint.ToString()] = (time, args) =>
                IO.SetAO(Io("pressure"), Num(args[0]));
            Operations[AITThrottleValveOperation.ChangePositionSetpoint.ToString()] = (time, args) =>
                IO.SetAO(Io("position"), Num(args[0]));
        }

        public bool EnableTolerance { get; set; }

        public PressureCtrlMode Mode => (PressureCtrlMode)(int)IO.AO[Io("mode")].Value;

        public double PressureSetPoint => IO.AO[Io("pressure")].Value;

        public double Pressure => IO.AI[Io("gauge")].Value;

        public bool IsInTolerance => !EnableTolerance ||
                                     Mode != PressureCtrlMode.Pressure ||
                                     Math.Abs(Pressure - PressureSetPoint) <= Number("tolerance", 50);

        public override object DeviceData => new AITThrottleValveData
        {
            DeviceName = Name,
            Mode = (int)Mode,
            PressureSetPoint = PressureSetPoint,
            PositionSetPoint = IO.AO[Io("position")].Value,
            PressureFeedback = Pressure,
            PositionFeedback = IO.AI[Io("positionfb")].Value,
            State = IsInTolerance ? 1 : 0,
        };
    }

    /// <summary>
    /// A pressure gauge on input "ai", in mTorr.
    /// </summary>
    public class IoPressureMeter : IoDevice
    {
        public IoPressureMeter(XElement node) : base(node)
        {
        }

        public double Value => IO.AI[Io("ai")].Value;

        public override object DeviceData => new AITPressureMeterData { DeviceName = Name, FeedBack = Value };
    }

    /// <summary>
    /// A digital sensor on input "di". With the logic DI "alarm" set, the sensor going false raises
    /// an alarm, once until it comes back, the alarm is turned off or Reset re-arms it.
    /// </summary>
    public class IoSensor : IoDevice
    {
        private readonly R_TRIG _trigLost = new R_TRIG();

        public IoSensor(XElement node) : base(node)
        {
        }

        public bool Value => IO.DI[Io("di")].Value;

        public bool AlarmEnabled
        {
            get { return IO.DI[Io("alarm")].Value; }
            set { IO.DI[Io("alarm")].Value = value; }
        }

        public override void Monitor()
        {
            if (Io("alarm") == null)
                return;
            _trigLost.CLK = AlarmEnabled && !Value;
            if (_trigLost.Q)
                EV.PostMessage("System", EventEnum.DefaultAlarm, $"{Name} lost");
        }

        public override void Reset() => _trigLost.CLK = false;

        public override object DeviceData => new AITSensorData { DeviceName = Name, Value = Value };
    }

    /// <summary>
    /// The signal tower's buzzer on output "buzzer".
    /// </summary>
    public class IoSignalTower : IoDevice
    {
        public IoSignalTower(XElement node) : base(node)
        {
        }

        public bool IsBuzzing => IO.DO[Io("buzzer")].Value;

        public void BuzzerOn() => IO.SetDO(Io("buzzer"), true, out _);

        public void BuzzerStop() => IO.SetDO(Io("buzzer"), false, out _);

        public override object DeviceData => new AITSensorData { DeviceName = Name, Value = IsBuzzing };
    }

    /// <summary>
    /// The PLC's clock: whole days since 2000-01-01 on input "days", seconds of the day on "seconds".
    /// </summary>
    public class IoPlcClock : IoDevice
    {
        public IoPlcClock(XElement node) : base(node)
        {
        }

        public DateTime Now => new DateTime(2000, 1, 1).AddDays(IO.AI[Io("days")].Value).AddSeconds(IO.AI[Io("seconds")].Value);

        public override object DeviceData => Now;
    }
}
