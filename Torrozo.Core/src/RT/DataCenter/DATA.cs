using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.DataCenter
{
    public class DataManager
    {
        public void Initialize()
        {
        }
    }

    /// <summary>
    /// Published data: each key ("module.name") has a getter that is read when the key is polled.
    /// </summary>
    public static class DATA
    {
        private static readonly ConcurrentDictionary<string, Func<object>> _getters = new ConcurrentDictionary<string, Func<object>>();

        public static void Subscribe(string module, string name, Func<object> getter) => Subscribe($"{module}.{name}", getter);

        public static void Subscribe(string key, Func<object> getter) => _getters[key] = getter;

        public static IEnumerable<string> Keys => _getters.Keys;

        /// <summary>
        /// The key's value now, or null for a key nobody publishes or a getter that fails.
        /// </summary>
        public static object Poll(string key)
        {
            if (!_getters.TryGetValue(key, out var getter))
                return null;
            try
            {
                return getter();
            }
            catch (Exception ex)
            {
                LOG.Error($"DATA {key}", ex);
                return null;
            }
        }
    }
}
