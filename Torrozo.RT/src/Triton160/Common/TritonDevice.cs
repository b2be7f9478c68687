namespace Torrozo.Triton160.Common
{
    /// <summary>
    /// Device names, as the RT publishes them ("Device.System.&lt;name&gt;") and the UI reads them.
    /// </summary>
    public enum TritonDevice
    {
        ValveGp1,
        ValveGp2,
        ValveGp3,
        ValveGp4,
        ValveGp5,
        ValveGasFinal,
        ValveChamberPurge,
        ValveVent,
        ValveChamberIsolationOpen,
        ValveChamberIsolationClose,
        Gp1Mfc,
        Gp2Mfc,
        Gp3Mfc,
        Gp4Mfc,
        Gp5Mfc,
        ChamberPressure,
        Rf,
        MainPump,
        BoostPump,
        ThrottleValve,
        SensorPmBackPanelDoor,
        SensorPmChamberDoor,
        SensorPmPumpDoor,
    }
}
