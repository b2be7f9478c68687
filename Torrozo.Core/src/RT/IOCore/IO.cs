using System.Collections.Generic;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// One I/O point: its name, its PLC address and the last value read or written.
    /// </summary>
    public class IoItem<T>
    {
        public string Name { get; set; }
        public int Address { get; set; }
        public T Value { get; set; }
    }

    /// <summary>
    /// The I/O table, filled by IOGroupManager from the I/O define file. Outputs are written
    /// through SetDO / SetAO, which reach the PLC.
    /// </summary>
    public static class IO
    {
        public static Dictionary<string, IoItem<bool>> DI { get; } = new Dictionary<string, IoItem<bool>>();
        public static Dictionary<string, IoItem<bool>> DO { get; } = new Dictionary<string, IoItem<bool>>();
        public static Dictionary<string, IoItem<double>> AI { get; } = new Dictionary<string, IoItem<double>>();
        public static Dictionary<string, IoItem<double>> AO { get; } = new Dictionary<string, IoItem<double>>();

        public static bool SetDO(string name, bool value, out string reason)
        {
            return Singleton<IOGroupManager>.Instance.WriteDO(name, value, out reason);
        }

        public static bool SetAO(string name, double value) => Singleton<IOGroupManager>.Instance.WriteAO(name, value);
    }
}
