/*
 * Starts the device entity before the chamber entity, and stops them in the reverse order, each
 * through its shared single instance.
 */
using Torrozo.Core.Util;
using Torrozo.Triton160.RT.Device;
using Torrozo.Triton160.RT.Module;

namespace Torrozo.RT.Module
{
    /// <summary>
    /// Starts and stops the chamber and device entities.
    /// </summary>
    public class RouteManager
    {
        public void Initialize()
        {
            Singleton<DeviceEntity>.Instance.Initialize();
            Singleton<PMEntity>.Instance.Initialize();
        }

        public void Terminate()
        {
            // The reverse of Initialize's order.
            Singleton<PMEntity>.Instance.Terminate();
            Singleton<DeviceEntity>.Instance.Terminate();
        }
    }
}
