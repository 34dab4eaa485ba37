namespace Dundas.BI
{
    using System;
    using System.Globalization;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Provides extension methods for <see cref="String"/>.
    /// </summary>
    internal static class StringExtensions
    {
        /// <summary>
        /// <para>Formats the string using the invariant culture.</para>
        /// </summary>
        /// <param name="format">The string to format.</param>
        /// <param name="args">The arguments to pass to <see cref="string.Format(IFormatProvider,string,object[])"/>.</param>
        /// <returns>The string formatted using the invariant culture.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string FormatInvariant(this string format, params object[] args)
        {
            // The invariant culture keeps the output independent of the thread culture. For
            // example, "{0}".FormatInvariant(1.5) gives "1.5" even where the decimal separator is
            // a comma.
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
