/*
 * Holds a dictionary type marked serializable and a loop calling an action once for each value of
 * enum T.
 */
using System;
using System.Collections.Generic;

namespace Torrozo.Core.Util
{
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    public static class EnumLoop<T> where T : struct
    {
        public static void ForEach(Action<T> action)
        {
            foreach (T item in Enum.GetValues(typeof(T)))
                action(item);
        }
    }
}
