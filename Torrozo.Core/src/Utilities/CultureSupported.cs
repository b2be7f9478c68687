using System.Globalization;

namespace Torrozo.Core.Utilities
{
    public static class CultureSupported
    {
        /// <summary>
        /// Switches the language the core library's texts are looked up in.
        /// </summary>
        public static void UpdateCoreCultureResource(string culture)
        {
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
        }
    }
}
