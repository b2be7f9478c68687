/*
 * Holds the UI's copy of RT settings in five section objects and fills them from the RT in one
 * pass. RetrieveAll walks every public static property of SCLocal as a section and every public
 * property of its type as an item. For each item it asks the RT for "<section property name>_<item
 * name>" through the WCF query service, converts the answer to the item's type and sets it on the
 * section instance. Sections are get-only and created once, so each call writes into the same
 * objects.
 */
using System.Globalization;
using System.Reflection;
using Torrozo.Triton160.UI.Wcf;

namespace Torrozo.Triton160.UI.ConfigModel
{
    public class SystemConfig
    {
        public bool EnableFa { get; set; }
        public bool IsTestMode { get; set; }
    }

    public class PressureControlConfig
    {
        public bool EnableThrottleValve { get; set; }
        public bool IsIndependentControl { get; set; }
        public bool EnableBoosterPump { get; set; }
    }

    public class GasLineConfig
    {
        public bool Gas1Enable { get; set; }
        public bool Gas2Enable { get; set; }
        public bool Gas3Enable { get; set; }
        public bool Gas4Enable { get; set; }
        public bool Gas5Enable { get; set; }
    }

    public class BarcodeConfig
    {
        public bool EnableBarcode { get; set; }
        public bool EnableSelectRecipeInAutoRun { get; set; }
        public int MaxLotInputBarcodeLength { get; set; }
        public int MaxLotBarcodeCount { get; set; }
        public int MaxRecipeInputBarcodeLength { get; set; }
    }

    public class RfConfig
    {
        public bool EnablePulsingFunction { get; set; }
        public bool EnableC1C2Position { get; set; }
    }

    /// <summary>
    /// The RT's settings the screen reads: a section's member is the setting "Section_Member".
    /// </summary>
    public static class SCLocal
    {
        public static SystemConfig System { get; } = new SystemConfig();
        public static PressureControlConfig PressureControlConfig { get; } = new PressureControlConfig();
        public static GasLineConfig GasLineConfig { get; } = new GasLineConfig();
        public static BarcodeConfig BarcodeConfig { get; } = new BarcodeConfig();
        public static RfConfig RfConfig { get; } = new RfConfig();

        public static void RetrieveAll()
        {
            var query = Core.Util.Singleton<WcfClient>.Instance.Query;
            // The section part of the key is the property name, not its type name: System gives
            // "System_EnableFa", PressureControlConfig gives
            // "PressureControlConfig_EnableThrottleValve".
            foreach (var section in typeof(SCLocal).GetProperties(BindingFlags.Public | BindingFlags.Static))
                foreach (var item in section.PropertyType.GetProperties())
                {
                    var value = query.GetConfig(section.Name + "_" + item.Name);
                    // Converted with the invariant culture; a null answer for a bool or int item
                    // throws, ending the pass with later items unread.
                    value = global::System.Convert.ChangeType(value, item.PropertyType, CultureInfo.InvariantCulture);
                    // GetValue(null) reads the static section instance, whose item is then set in
                    // place.
                    item.SetValue(section.GetValue(null), value);
                }
        }
    }
}
