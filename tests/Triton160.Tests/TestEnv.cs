using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Threading;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Triton160.Tests
{
    /// <summary>
    /// Where the checkout is, what the MES stand-in kept, and the settings loaded once.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string RepoRoot = FindRoot();

        static TestEnv()
        {
            Singleton<LogManager>.Instance.Initialize();
            Singleton<SCManager>.Instance.Initialize();
        }

        public static void Init()
        {
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Triton160.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static List<JObject> Saved(string kind)
        {
            var file = Path.Combine(RepoRoot, "stubs", "mes", "saved.jsonl");
            if (!File.Exists(file))
                return new List<JObject>();
            var saved = File.ReadAllLines(file).Select(JObject.Parse).Where(x => (string)x["kind"] == kind);
            return saved.Select(x => (JObject)x["record"]).ToList();
        }

        /// <summary>
        /// Waits up to the timeout for the condition, looking every pollMs; true when it came.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000, int pollMs = 20)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(pollMs);
            }
            return true;
        }

        /// <summary>
        /// Runs the action with every request sent to a closed port, as when no MES server answers.
        /// </summary>
        public static void WithoutServer(Action action)
        {
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try { action(); }
            finally { WebRequest.DefaultWebProxy = proxy; }
        }
    }
}
