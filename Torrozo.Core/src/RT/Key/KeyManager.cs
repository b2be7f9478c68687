using Torrozo.Core.RT.Device.Unit;

namespace Torrozo.Core.RT.Key
{
    /// <summary>
    /// Keeps the PLC clock it is given.
    /// </summary>
    public class KeyManager
    {
        public IoPlcClock Clock { get; private set; }

        public void Initialize(IoPlcClock clock)
        {
            Clock = clock;
        }
    }
}
