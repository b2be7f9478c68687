using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;

namespace Torrozo.Triton160.RT.Device
{
    /// <summary>
    /// Monitors the devices every 100 ms (ramps, the buzzer on a new alarm); RESET clears their faults.
    /// </summary>
    public class DeviceEntity : Entity
    {
        public enum MSG
        {
            RESET,
        }

        private const int Monitoring = 0;
        private readonly R_TRIG _trigAlarm = new R_TRIG();

        public DeviceEntity()
        {
            fsm = new StateMachine<DeviceEntity>("Device", Monitoring, 100);
            Transition(Monitoring, (int)FSM_MSG.TIME_OUT, Monitor, (int)FSM_STATE.SAME_STATE);
            Transition(Monitoring, (int)MSG.RESET, Reset, (int)FSM_STATE.SAME_STATE);
        }

        private bool Monitor(object[] objs)
        {
            foreach (var device in IoDevice.All.ToArray())
                device.Monitor();
            _trigAlarm.CLK = EV.GetAlarmEvent() != null;
            if (_trigAlarm.Q)
                DeviceModel.SignalTower?.BuzzerOn();
            return true;
        }

        private bool Reset(object[] objs)
        {
            foreach (var device in IoDevice.All.ToArray())
                device.Reset();
            // The alarms were cleared before the reset, so an alarm standing at the next cycle is new.
            _trigAlarm.CLK = false;
            return true;
        }
    }
}
