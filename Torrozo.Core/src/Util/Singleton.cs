using System;

namespace Torrozo.Core.Util
{
    /// <summary>
    /// One instance per type, made on first use.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance => _instance.Value;
    }
}
