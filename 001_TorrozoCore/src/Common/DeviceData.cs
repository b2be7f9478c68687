namespace Torrozo.Core.Common.DeviceData
{
    public enum AITPumpOperation
    {
        Pump_down,
    }
}
