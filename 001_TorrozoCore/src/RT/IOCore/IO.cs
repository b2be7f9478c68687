using System.Collections.Generic;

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
    /// The I/O table, filled by IOGroupManager from the I/O define file.
    /// </summary>
    public static class IO
    {
        public static Dictionary<string, IoItem<bool>> DI { get; } = new Dictionary<string, IoItem<bool>>();
        public static Dictionary<string, IoItem<bool>> DO { get; } = new Dictionary<string, IoItem<bool>>();
        public static Dictionary<string, IoItem<double>> AI { get; } = new Dictionary<string, IoItem<double>>();
        public static Dictionary<string, IoItem<double>> AO { get; } = new Dictionary<string, IoItem<double>>();
    }
}
