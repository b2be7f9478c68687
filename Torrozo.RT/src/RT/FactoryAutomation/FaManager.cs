using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Triton160.Common;

namespace Torrozo.RT.FactoryAutomation
{
    /// <summary>
    /// The factory host link's control and communication states, published as
    /// "System.ControlStatus" and "System.CommunicationStatus". No host protocol is spoken here:
    /// with System_EnableFa the link is enabled but not communicating, and the events handed to it
    /// are logged.
    /// </summary>
    public class FaManager
    {
        public string FaControlState { get; private set; } = FAControlState.Unknown.ToString();

        public string FaCommunicationState { get; private set; } = FACommunicationState.Disabled.ToString();

        public void Initialize()
        {
            if (SC.GetValue<bool>("System_EnableFa"))
            {
                FaControlState = FAControlState.EquipmentOffline.ToString();
                FaCommunicationState = FACommunicationState.EnabledNotCommunicating.ToString();
            }
            DATA.Subscribe("System.ControlStatus", () => FaControlState);
            DATA.Subscribe("System.CommunicationStatus", () => FaCommunicationState);
        }

        public void Terminate()
        {
        }

        public void NotifyEvent(string eventName, SerializableDictionary<string, string> dvid)
        {
            var values = string.Join(", ", dvid ?? new SerializableDictionary<string, string>());
            LOG.Info($"FA {FaCommunicationState} event {eventName} {values}");
        }
    }
}
