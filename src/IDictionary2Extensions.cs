namespace Dundas.BI
{
    using System.Collections.Generic;

    /// <summary>
    /// Provides additional methods and extensions for <see cref="Dictionary{TKey,TValue}"/> and other implementations of <see cref="IDictionary{TKey,TValue}"/> and <see cref="IReadOnlyDictionary{TKey,TValue}"/>.
    /// </summary>
    internal static class IDictionary2Extensions
    {
        /// <summary>
        /// Attempts to retrieve a key from the specified dictionary; returns <paramref name="defaultValue" /> if the key does not exist.
        /// </summary>
        /// <typeparam name="TKey">The type of key.</typeparam>
        /// <typeparam name="TValue">The type of value.</typeparam>
        /// <param name="target">The dictionary to be examined.</param>
        /// <param name="key">The key to look for.</param>
        /// <param name="defaultValue">The default value to return if nothing is found in the dictionary.</param>
        /// <returns>The instance of <typeparamref name="TValue"/> for <paramref name="key"/> if found in the dictionary; otherwise, <paramref name="defaultValue"/> if the key was not found.</returns>
        public static TValue ValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> target, TKey key, TValue defaultValue = default)
        {
            // A key present with a null value returns null, not defaultValue. Callers rely on this
            // to tell a missing setting apart from a blank one. A null target throws.
            if (target.TryGetValue(key, out TValue value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}
