using System.Collections.Generic;
using System.Configuration;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Job;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Torrozo.Triton160.RT.Device;
using Xunit;

namespace Triton160.Tests
{
    /// <summary>
    /// The RT's managers, started once for the tests that share the PLC stand-in.
    /// </summary>
    public static class Rt
    {
        private static readonly object Locker = new object();
        private static bool _io;
        private static bool _db;

        public static string ConnectionString => ConfigurationManager.OpenExeConfiguration(typeof(DeviceModel).Assembly.Location).ConnectionStrings.ConnectionStrings["PostgreSQL"].ConnectionString;

        public static void StartDb()
        {
            lock (Locker)
            {
                if (_db)
                    return;
                TestEnv.Init();
                Singleton<DatabaseManager>.Instance.Initialize(ConnectionString, "triton160db", PathManager.GetCfgDir() + "SqlUpdate.sql");
                Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + "EventDefine.xml", true, true, false, PathManager.GetCfgDir() + "RtEventDefine.xml");
                Singleton<JobManager>.Instance.Initialize();
                _db = true;
            }
        }

        public static void StartIo()
        {
            lock (Locker)
            {
                if (_io)
                    return;
                StartDb();
                Singleton<OperationManager>.Instance.Initialize();
                Singleton<DataManager>.Instance.Initialize();
                Singleton<IOGroupManager>.Instance.Initialize(
                    new Dictionary<string, string> { { "local", PathManager.GetCfgDir() + "_ioDefineTriton160.xml" } },
                    PathManager.GetCfgDir() + "Interlock.triton160.xml",
                    new Dictionary<string, int[]> { { "local", new[] { 20, 0, 2000, 1000 } } },
                    new List<string>());
                Singleton<DeviceManager>.Instance.Initialize(PathManager.GetCfgDir() + "DeviceModel.Hz.xml", "Triton160");
                Assert.True(TestEnv.WaitFor(() => IO.AI["AI_Chamber_real_pressure_fb_"].Value > 0), "the PLC stand-in does not answer");
                _io = true;
            }
        }
    }

    [CollectionDefinition("RT", DisableParallelization = true)]
    public class RtCollection
    {
    }
}
