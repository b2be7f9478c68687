/*
 * DeviceManager.Initialize reads an XML device model whose root type attribute must equal the
 * expected type, and builds one IoDevice per child element by reflection: the class in IoDevice's
 * namespace named as the element, constructed with that element. A device whose element has a
 * model attribute is stored in the DeviceModel property of that name, which is how routines reach
 * it. Each device's operations are registered in DEVICE under "<device name>.<operation key>", and
 * its DeviceData is published to DATA as "Device.System.<name>". DEVICE.Do later runs those
 * operations by name, and CanDo lets recipe checks ask whether a name exists. Until Initialize
 * runs, DeviceModel's properties are null and the operation table is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Log;

namespace Torrozo.Triton160.RT.Device
{
    /// <summary>
    /// The chamber's devices, filled by DeviceManager from the device model file.
    /// </summary>
    public static class DeviceModel
    {
        public static IoValve ValveMfc1 { get; set; }
        public static IoValve ValveMfc2 { get; set; }
        public static IoValve ValveMfc3 { get; set; }
        public static IoValve ValveMfc4 { get; set; }
        public static IoValve ValveMfc5 { get; set; }
        public static IoValve ValveProcessGasFinal { get; set; }
        public static IoValve ValveChamberPurge { get; set; }
        public static IoValve ValveVent { get; set; }
        public static IoValve ValveChamberPumping { get; set; }
        public static IoMfc MfcGas1 { get; set; }
        public static IoMfc MfcGas2 { get; set; }
        public static IoMfc MfcGas3 { get; set; }
        public static IoMfc MfcGas4 { get; set; }
        public static IoMfc MfcGas5 { get; set; }
        public static IoPump MainPump { get; set; }
        public static IoRf Rf { get; set; }
        public static IoPressureControl PressureControl { get; set; }
        public static IoPressureMeter ChamberPressure { get; set; }
        public static IoSignalTower SignalTower { get; set; }
        public static IoPlcClock PlcDateTime { get; set; }
        public static IoSensor SensorWaterFlow { get; set; }

        /// <summary>
        /// A new array on every read, in gas-line order 1 to 5; an entry is null when no model
        /// element named that MFC property.
        /// </summary>
        public static IoMfc[] Mfcs => new[] { MfcGas1, MfcGas2, MfcGas3, MfcGas4, MfcGas5 };
    }

    /// <summary>
    /// Device operations by "Device.Operation" name.
    /// </summary>
    public static class DEVICE
    {
        /// <summary>
        /// Each handler takes the ramp time in ms and the caller's arguments, and returns whether
        /// the device accepted the operation.
        /// </summary>
        private static readonly Dictionary<string, Func<int, object[], bool>> _operations =
            new Dictionary<string, Func<int, object[], bool>>();

        public static bool CanDo(string operation) => _operations.ContainsKey(operation);

        /// <summary>
        /// Runs the operation with a ramp time in ms; false when it is unknown, refused or fails.
        /// </summary>
        public static bool Do(string operation, int timeMs, bool isUser, params object[] args)
        {
            // An unknown name is logged and returns false instead of throwing.
            if (!_operations.TryGetValue(operation, out var handler))
            {
                LOG.Info($"device operation {operation} is not defined");
                return false;
            }
            if (isUser)
                LOG.Info($"user device operation {operation}({string.Join(", ", args)})");
            // An exception from the handler is logged and returned as false, so callers see a
            // thrown failure the same way as a refused one.
            try
            {
                return handler(timeMs, args);
            }
            catch (Exception ex)
            {
                LOG.Error($"device operation {operation} failed", ex);
                return false;
            }
        }

        internal static void Register(IoDevice device)
        {
            // Assigning through the indexer means a second device with the same name replaces the
            // earlier device's handlers for the same keys.
            foreach (var operation in device.Operations)
                _operations[$"{device.Name}.{operation.Key}"] = operation.Value;
        }
    }

    public class DeviceManager
    {
        /// <summary>
        /// Builds each device of the file, fills DeviceModel, registers its operations and publishes
        /// its data as "Device.System.&lt;name&gt;".
        /// </summary>
        public bool Initialize(string modelFile, string type)
        {
            var root = XDocument.Load(modelFile).Root;
            // A missing type attribute casts to null, which fails the comparison for any non-null
            // expected type.
            if ((string)root.Attribute("type") != type)
                throw new Exception($"{modelFile} is not a {type} device model");
            foreach (var node in root.Elements())
            {
                // Passing true makes an unknown element name throw, stopping the loop; devices
                // built before it stay registered and published.
                var deviceClass = typeof(IoDevice).Assembly.GetType(typeof(IoDevice).Namespace + "." + node.Name.LocalName, true);
                // The device class needs a public constructor that takes the XElement.
                var device = (IoDevice)Activator.CreateInstance(deviceClass, node);
                var model = (string)node.Attribute("model");
                if (model != null)
                    typeof(DeviceModel).GetProperty(model).SetValue(null, device);
                DEVICE.Register(device);
                // The lambda captures this device, so each poll reads its current DeviceData
                // rather than a copy taken here.
                DATA.Subscribe($"Device.System.{device.Name}", () => device.DeviceData);
            }
            // Failures throw rather than return false, so true is the only result.
            return true;
        }

        public void Terminate()
        {
        }
    }
}
