/*
 * Keeps named operation handlers in a ConcurrentDictionary; callers run one by name and get its
 * bool result.
 */
using System;
using System.Collections.Concurrent;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.OperationCenter
{
    public class OperationManager
    {
        public void Initialize()
        {
        }
    }

    /// <summary>
    /// Named operations: a handler subscribes a name, DoOperation runs it.
    /// </summary>
    public static class OP
    {
        private static readonly ConcurrentDictionary<string, Func<string, object[], bool>> _handlers =
            new ConcurrentDictionary<string, Func<string, object[], bool>>();

        /// <summary>
        /// Subscribing a name again replaces its handler.
        /// </summary>
        public static void Subscribe(string name, Func<string, object[], bool> handler) => _handlers[name] = handler;

        public static bool DoOperation(string name, params object[] args)
        {
            if (!_handlers.TryGetValue(name, out var handler))
            {
                LOG.Info($"operation {name} is not defined");
                return false;
            }
            // The handler runs on the caller's thread and receives its own name; null args become
            // an empty array.
            return handler(name, args ?? new object[0]);
        }
    }
}
