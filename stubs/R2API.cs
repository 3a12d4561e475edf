// Stand-in for R2API's helpers: only ForEachTry, which the plugins call.
using System;
using System.Collections.Generic;

namespace R2API.Utils
{
    public static class EnumerableExtensions
    {
        // Runs the action on every item. An item's exception does not stop the rest; it goes
        // into the dictionary, when one is given.
        public static void ForEachTry<T>(this IEnumerable<T> list, Action<T> action, IDictionary<T, Exception> exceptions = null)
        {
            foreach (T item in list)
            {
                try
                {
                    action(item);
                }
                catch (Exception exception)
                {
                    if (exceptions != null)
                    {
                        exceptions[item] = exception;
                    }
                }
            }
        }
    }
}
