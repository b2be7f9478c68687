using Torrozo.Triton160.RT.Device;

namespace Torrozo.Triton160.RT
{
    public static class RtInstance
    {
        /// <summary>
        /// Puts the chamber's outputs in their safe start state: RF off, no gas set; the water-flow
        /// alarm is on, as the operator screen starts.
        /// </summary>
        public static void SetDefaultConfig()
        {
            DeviceModel.SensorWaterFlow.AlarmEnabled = true;
            DeviceModel.Rf.Enable(false);
            foreach (var mfc in DeviceModel.Mfcs)
                mfc.Ramp(0, 0);
        }
    }
}
