/*
 * Builds the chamber's routines as ordered lists of Steps that SequenceRoutine.Run executes.
 * PmRoutine supplies shared step builders, such as valve, pump, RF off, gas off, pump down and
 * cycle purge, each pairing an action with a completion check on DeviceModel's devices, some with
 * a timeout in ms. The derived routines assemble these into vent, pump down, stop pump, gas flow,
 * RF on time, cycle purge and leak check sequences. Several override Abort to close or turn off
 * one output after the base abort. All devices are read through DeviceModel, so DeviceManager must
 * have filled it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Triton160.RT.Device;
using Torrozo.Triton160.RT.Module;

namespace Torrozo.Triton160.RT.Routine.PM
{
    /// <summary>
    /// The chamber's steps that the routines share. Pressures are in mTorr.
    /// </summary>
    public class PmRoutine : SequenceRoutine
    {
        /// <summary>
        /// 750000 mTorr is 750 Torr; venting counts as done once the chamber reaches it.
        /// </summary>
        protected const double VentPressure = 750000;
        /// <summary>
        /// 1 Torr: each purge fill ends when the pressure reaches this.
        /// </summary>
        protected const double PurgePressure = 1000;
        protected const int PurgeCycles = 2;

        public PmRoutine(string module, string name)
        {
            Module = module;
            Name = name;
        }

        /// <summary>
        /// Read anew on each access, so step checks see the live value.
        /// </summary>
        protected static double Pressure => DeviceModel.ChamberPressure.Value;

        /// <summary>
        /// Pumped means both conditions: pump running and pumping valve open.
        /// </summary>
        protected static bool IsPumped => DeviceModel.MainPump.IsRunning && DeviceModel.ValveChamberPumping.Status;

        /// <summary>
        /// A new array per read in the same order as DeviceModel.Mfcs, so GasFlowRoutine pairs
        /// valve i with MFC i.
        /// </summary>
        protected static IoValve[] GasValves => new[]
        {
            DeviceModel.ValveMfc1,
            DeviceModel.ValveMfc2,
            DeviceModel.ValveMfc3,
            DeviceModel.ValveMfc4,
            DeviceModel.ValveMfc5,
        };

        protected static Step Valve(IoValve valve, bool open)
        {
            // The step is named, for example, "close <valve name>" and is done once the valve's
            // Status equals the requested state; the command's out result is discarded.
            return Do($"{(open ? "open" : "close")} {valve.Name}", () => valve.TurnValve(open, out _), () => valve.Status == open);
        }

        protected static Step Pump(bool on)
        {
            var pump = DeviceModel.MainPump;
            return Do($"main pump {(on ? "on" : "off")}", () => pump.SetPump(on, out _), () => pump.IsRunning == on);
        }

        protected static Step RfOff() => Do("RF off", () => DeviceModel.Rf.Enable(false), () => !DeviceModel.Rf.IsRfOn);

        /// <summary>
        /// Down to System_PumpBasePressure within System_PumpTimeLimit seconds.
        /// </summary>
        protected static List<Step> PumpDown()
        {
            // Both settings are read when the list is built, not when the steps run. A limit of
            // 300 s gives a 300000 ms timeout.
            var basePressure = SC.GetValue<double>("System_PumpBasePressure");
            var timeLimitMs = SC.GetValue<double>("System_PumpTimeLimit") * 1000;
            return new List<Step>
            {
                Valve(DeviceModel.ValveVent, false),
                Pump(true),
                Valve(DeviceModel.ValveChamberPumping, true),
                Do("pump down to base pressure", () => true, () => Pressure <= basePressure, timeLimitMs),
            };
        }

        /// <summary>
        /// Every MFC to 0, every gas valve and the final gas valve closed, all at once.
        /// </summary>
        protected static bool GasOff()
        {
            // &= does not short-circuit, so every MFC and valve is commanded even after one
            // refuses; the result is true only if all accepted.
            var done = true;
            foreach (var mfc in DeviceModel.Mfcs)
                done &= mfc.Ramp(0, 0);
            foreach (var valve in GasValves)
                done &= valve.TurnValve(false, out _);
            done &= DeviceModel.ValveProcessGasFinal.TurnValve(false, out _);
            return done;
        }

        /// <summary>
        /// Feedback below 1 counts as no flow, so a small residual reading still passes.
        /// </summary>
        protected static bool IsGasOff => DeviceModel.Mfcs.All(m => m.FeedBack < 1) &&
                                          GasValves.All(v => !v.Status) &&
                                          !DeviceModel.ValveProcessGasFinal.Status;

        protected static Step StopGas() => Do("gas off", GasOff, () => IsGasOff, 10000);

        /// <summary>
        /// Pumped down, then PurgeCycles times: fill with purge gas to PurgePressure and pump back down.
        /// </summary>
        protected static List<Step> CyclePurge()
        {
            // pumpBack is the same Step object as the last pump-down step and is added again after
            // each fill; with 2 cycles the list holds 4 + 2 × 6 = 16 steps.
            var steps = PumpDown();
            var pumpBack = steps.Last();
            for (int i = 0; i < PurgeCycles; i++)
            {
                // Pumping closes before purge opens so the purge gas fills the chamber instead of
                // going straight to the pump.
                steps.Add(Valve(DeviceModel.ValveChamberPumping, false));
                steps.Add(Valve(DeviceModel.ValveChamberPurge, true));
                steps.Add(Do("purge", () => true, () => Pressure >= PurgePressure, 30000));
                steps.Add(Valve(DeviceModel.ValveChamberPurge, false));
                steps.Add(Valve(DeviceModel.ValveChamberPumping, true));
                steps.Add(pumpBack);
            }
            return steps;
        }
    }

    public class VentRoutine : PmRoutine
    {
        public VentRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs)
        {
            // Gas and RF go off and the chamber is isolated from the pump before the vent valve
            // opens; then up to 120 s to reach VentPressure, and the vent valve is closed again.
            return Run(new[]
            {
                StopGas(),
                RfOff(),
                Valve(DeviceModel.ValveChamberPumping, false),
                Do("open vent valve", () => DeviceModel.ValveVent.TurnValve(true, out _)),
                Do("vent to atmosphere", () => true, () => Pressure >= VentPressure, 120000),
                Valve(DeviceModel.ValveVent, false),
            });
        }

        public override Result Abort()
        {
            // The base abort runs first; FAIL means only that the vent valve refused to close.
            base.Abort();
            return DeviceModel.ValveVent.TurnValve(false, out _) ? Result.DONE : Result.FAIL;
        }
    }

    public class PumpDownRoutine : PmRoutine
    {
        public PumpDownRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs) => Run(PumpDown());

        public override Result Abort()
        {
            base.Abort();
            // Only the pumping valve is closed; the pump is left running.
            return DeviceModel.ValveChamberPumping.TurnValve(false, out _) ? Result.DONE : Result.FAIL;
        }
    }

    public class StopPumpRoutine : PmRoutine
    {
        public StopPumpRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs)
        {
            // The chamber is isolated before the pump stops.
            return Run(new[]
            {
                Valve(DeviceModel.ValveChamberPumping, false),
                Pump(false),
            });
        }
    }

    /// <summary>
    /// Flows MFC1..5 at the given setpoints (keeps them with none given) into the pumped chamber
    /// until each flow is within 2 % of its full scale.
    /// </summary>
    public class GasFlowRoutine : PmRoutine
    {
        public GasFlowRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs)
        {
            var mfcs = DeviceModel.Mfcs;
            var valves = GasValves;
            var steps = new List<Step>();
            // The step's action is the IsPumped check itself, placed before any setpoint is
            // changed.
            steps.Add(Do("chamber pumped", () => IsPumped));
            steps.Add(Do("set flows", () => SetFlows(mfcs, objs)));
            for (int i = 0; i < mfcs.Length; i++)
            {
                var valve = valves[i];
                var mfc = mfcs[i];
                // Each valve follows its MFC's setpoint: flows (50, 0) open valve 1 and close
                // valve 2, with valves 3 to 5 following their kept setpoints.
                steps.Add(Do($"{valve.Name} follows {mfc.Name}",
                             () => valve.TurnValve(mfc.SetPoint > 0, out _),
                             () => valve.Status == mfc.SetPoint > 0));
            }
            // The final gas valve opens when any MFC has a setpoint above 0 and closes otherwise.
            steps.Add(Do("open final gas valve", () => DeviceModel.ValveProcessGasFinal.TurnValve(mfcs.Any(m => m.SetPoint > 0), out _),
                         () => DeviceModel.ValveProcessGasFinal.Status == mfcs.Any(m => m.SetPoint > 0)));
            // Tolerance is 2 % of full scale: an MFC with Scale 200 must read within 4 of its
            // setpoint, and all must do so within 30 s.
            steps.Add(Do("flow stable", () => true, () => mfcs.All(m => Math.Abs(m.FeedBack - m.SetPoint) <= 0.02 * m.Scale), 30000));
            return Run(steps);
        }

        /// <summary>
        /// The given flows, in MFC order; false at the first MFC that refuses its setpoint.
        /// </summary>
        private static bool SetFlows(IoMfc[] mfcs, object[] flows)
        {
            // Flows beyond the fifth are ignored; with fewer flows, the remaining MFCs keep their
            // current setpoints.
            for (int i = 0; i < Math.Min(flows.Length, mfcs.Length); i++)
            {
                // Ramp time 0; Num turns the argument into the number the MFC takes.
                if (!mfcs[i].Ramp(IoDevice.Num(flows[i]), 0))
                    return false;
            }
            return true;
        }

        public override Result Abort()
        {
            base.Abort();
            // GasOff closes every gas line, not only those this routine opened.
            return GasOff() ? Result.DONE : Result.FAIL;
        }
    }

    public class StopGasFlowRoutine : PmRoutine
    {
        public StopGasFlowRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs) => Run(new[] { StopGas() });
    }

    /// <summary>
    /// RF on for the given seconds at the power already set, then off.
    /// </summary>
    public class RfPowerRoutine : PmRoutine
    {
        public RfPowerRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs)
        {
            // objs[0] is the RF on time in seconds: 30 gives a 30000 ms wait.
            var seconds = IoDevice.Num(objs[0]);
            return Run(new[]
            {
                Do("RF on", () => DeviceModel.Rf.Enable(true), () => DeviceModel.Rf.IsRfOn),
                Wait("RF power on time", seconds * 1000),
                RfOff(),
            });
        }

        /// <summary>
        /// Only commands RF off; it does not call Abort.
        /// </summary>
        public void AbortRf() => DeviceModel.Rf.Enable(false);
    }

    public class CyclePurgeRoutine : PmRoutine
    {
        public CyclePurgeRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs) => Run(CyclePurge());

        public override Result Abort()
        {
            base.Abort();
            // The purge valve is closed after the base abort; the pumping valve is left as it was.
            return DeviceModel.ValveChamberPurge.TurnValve(false, out _) ? Result.DONE : Result.FAIL;
        }
    }

    /// <summary>
    /// Pumps down, closes the chamber for the given seconds (60 by default) and keeps the pressure
    /// rise as the leak rate in mTorr/min.
    /// </summary>
    public class LeakCheckRoutine : PmRoutine
    {
        /// <summary>
        /// Set by the hold step's callback and read by the step after it.
        /// </summary>
        private double _beginPressure;

        public LeakCheckRoutine(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs)
        {
            // The cast truncates: 90.7 seconds becomes 90.
            var seconds = objs.Length > 0 ? (int)IoDevice.Num(objs[0]) : 60;
            var steps = PumpDown();
            // Closing the pumping valve isolates the chamber, so any rise during the hold comes
            // from the chamber; the pump keeps running.
            steps.Add(Valve(DeviceModel.ValveChamberPumping, false));
            steps.Add(Wait("hold", seconds * 1000, () => { _beginPressure = Pressure; return true; }));
            steps.Add(Do("keep leak rate", () =>
            {
                // Pressure rise divided by the hold in minutes: from 10 to 13 mTorr over 30 s
                // gives 3 / 0.5 = 6 mTorr/min.
                var rate = (Pressure - _beginPressure) / (seconds / 60.0);
                // The status saved is always "Succeed".
                Singleton<LeakCheckResultManager>.Instance.Save(_beginPressure, Pressure, rate, seconds, "Succeed");
                EV.PostMessage(Module, EventEnum.DefaultInformation, $"leak rate {rate:F2} mTorr/min");
                return true;
            }));
            return Run(steps);
        }

        /// <summary>
        /// Calls the base Abort only; no valve is commanded.
        /// </summary>
        public void AbortLeakCheck() => Abort();
    }
}
