using Torrozo.Core.Util;
using Torrozo.Triton160.UI.Wcf;

namespace Torrozo.Triton160.UI
{
    public class Triton160UiSystem
    {
        public static Triton160UiSystem Instance { get; } = new Triton160UiSystem();

        /// <summary>
        /// The screen's one link to the RT.
        /// </summary>
        public WcfClient WCF => Singleton<WcfClient>.Instance;
    }
}
