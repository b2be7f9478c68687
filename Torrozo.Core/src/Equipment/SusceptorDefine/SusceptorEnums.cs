/*
 * Wafer, wafer-type and susceptor state codes, each starting at zero for none or empty.
 */
namespace Torrozo.Core.Equipment.SusceptorDefine
{
    public enum WaferStatus
    {
        Empty = 0,
    }

    public enum WaferType
    {
        None = 0,
        Sapphire,
        SiliconChip,
        SiliconCarbid,
    }

    public enum SusceptorStatus
    {
        None = 0,
        Unprocessed,
    }
}
