using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// A device built from its element in the device model file: "id" is its name, the other
    /// attributes name its I/O points. Operations are what DEVICE.Do can call on it, by name.
    /// </summary>
    public abstract class IoDevice
    {
        protected readonly XElement Node;

        public string Name { get; }

        public Dictionary<string, Func<int, object[], bool>> Operations { get; } = new Dictionary<string, Func<int, object[], bool>>();

        /// <summary>
        /// Every device built, in the order of the device model file.
        /// </summary>
        public static List<IoDevice> All { get; } = new List<IoDevice>();

        protected IoDevice(XElement node)
        {
            Node = node;
            Name = (string)node.Attribute("id");
            All.Add(this);
        }

        /// <summary>
        /// The I/O name (or value) an attribute gives.
        /// </summary>
        protected string Io(string attribute) => (string)Node.Attribute(attribute);

        protected double Number(string attribute, double defaultValue) => (double?)Node.Attribute(attribute) ?? defaultValue;

        public static double Num(object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);

        public abstract object DeviceData { get; }

        public virtual void Monitor()
        {
        }

        public virtual void Reset()
        {
        }
    }

    /// <summary>
    /// Times a span in ms. A timer that was never started counts as timed out.
    /// </summary>
    public class DeviceTimer
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private double _totalMs;

        public void Start(double totalMs)
        {
            _totalMs = totalMs;
            _watch.Restart();
        }

        public void Restart(double totalMs) => Start(totalMs);

        public double GetElapseTime() => _watch.Elapsed.TotalMilliseconds;

        public double GetTotalTime() => _totalMs;

        public bool IsTimeout() => GetElapseTime() >= _totalMs;
    }

    /// <summary>
    /// Rising edge: Q is true on the set of CLK that turns it from false to true.
    /// </summary>
    public class R_TRIG
    {
        private bool _last;

        public bool Q { get; private set; }

        public bool CLK
        {
            get { return _last; }
            set
            {
                Q = value && !_last;
                _last = value;
            }
        }
    }
}
