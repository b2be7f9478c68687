using System.IO;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.ConfigCenter
{
    /// <summary>
    /// Finds the program's Config folder, which every later manager reads.
    /// </summary>
    public class ConfigManager
    {
        public void Initialize()
        {
            if (!Directory.Exists(PathManager.GetCfgDir()))
                throw new DirectoryNotFoundException("Config folder not found: " + PathManager.GetCfgDir());
            LOG.Info("configuration in " + PathManager.GetCfgDir());
        }
    }
}
