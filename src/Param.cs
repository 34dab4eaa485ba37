namespace Dundas.BI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Provides methods for validating method parameters.
    /// </summary>
    [DebuggerStepThrough]
    internal static class Param
    {
        /// <summary>
        /// Builds the text of a failed check. It prefers the engine's localization service and
        /// falls back to the built-in English text in Strings. The localized path passes formatArgs
        /// to the service, and the fallback path formats them itself.
        /// </summary>
        private static string Localize(string key, params object[] formatArgs)
        {
            // Stays null when no engine is running, so validation still works outside a hosted
            // engine.
            IEngine engine;
            
            try
            {
                // Engine.Current throws NoEngineException when there is no engine, and it is
                // caught below rather than treated as a failure.
                engine = Engine.Current;
            }
            catch (NoEngineException)
            {
                engine = null;
            }
            
            // Starts as the key itself. If it is still equal to the key after lookup, no localized
            // text was found.
            string format = key;

            if (engine != null)
            {
                var locService = engine.GetService(typeof(ILocalizationService)) as ILocalizationService;
                // Lookup is skipped unless this module's strings are registered, so the service is
                // never asked for keys it has no table for.
                if (locService != null && locService.KnownModuleIds.Contains(Engine.ModuleId))
                {
                    format = locService.GetString(Engine.ModuleId, key, formatArgs);
                }
            }

            // Also reached when the service returned the key unchanged, so unknown keys fall back
            // to the English text. Every key used must exist in Strings, or the indexer throws
            // KeyNotFoundException.
            if (format == key)
            {
                // Uses the engine's culture when there is one, and the thread's current culture
                // otherwise. For example, MustBeBetween with 1 and 3 gives "The value must be
                // between 1 and 3."
                format = String.Format(engine == null ? System.Globalization.CultureInfo.CurrentCulture : engine.Culture, Strings[key], formatArgs);
            }

            return format;
        }

        /// <summary>
        /// Runs the specified requirement check in debug builds.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="requireAction">The requirement check to run.</param>
        [Conditional("DEBUG")]
        private static void TryRequire(string parameterName, Action requireAction)
        {
            // With Conditional("DEBUG"), the compiler removes every call to this method, including
            // the evaluation of its arguments, in builds without DEBUG.
            requireAction();
        }

        /// <summary>
        /// Validates a parameter name in debug builds.
        /// </summary>
        /// <param name="parameterNameValue">The parameter name.</param>
        [Conditional("DEBUG")]
        private static void ValidateParameterName(string parameterNameValue)
        {
        }

        /// <summary>
        /// Marks the specified values as intentionally unused.
        /// </summary>
        /// <param name="values">The values to ignore.</param>
        [Conditional("DEBUG")]
        public static void Ignore(params object[] values)
        {
        }

        /// <summary>
        /// Requires a generic condition to be true.
        /// </summary>
        /// <param name="test">If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="exceptionMessage">If <paramref name="test" /> is false, then throws an ArgumentException with the specified <paramref name="parameterName" /> and <paramref name="exceptionMessage" />.</param>
        /// <remarks>This method is preferred over "LogicCheck" which throws a <see cref="T:System.Exception" /> for semantic errors.</remarks>
        [Conditional("DEBUG")]
        public static void Assert(bool test, [ValidatedNotNull] string parameterName, [ValidatedNotNull] string exceptionMessage)
        {}

        /// <summary>
        /// Requires an index to be within a given range.
        /// </summary>
        /// <param name="test">If true, then the arguments are valid.</param>
        /// <param name="index">The index to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="exceptionMessage">If <paramref name="test" /> is false, then throws an ArgumentOutOfRangeException with the specified <paramref name="parameterName" /> and <paramref name="exceptionMessage" />.</param>
        /// <remarks>Properly validasting an argument is of the form "value >= minimum &amp;&amp; value &lt;= maximum". This method  will assert that the "value &lt;= maximum" test fails. Prior to calling this method, the user must assert that $(value >= minimum).</remarks>
        [Conditional("DEBUG")]
        public static void AssertValidIndex([ValidatedNotNull] bool test, object index, [ValidatedNotNull] string parameterName, [ValidatedNotNull] string exceptionMessage)
        {}

        /// <summary>
        /// Requires a value to be within a given range.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="low">The minimum value <paramref name="value" /> can have.</param>
        /// <param name="high">The maximum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
		/// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not between <paramref name="low" /> and <paramref name="high" />.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertValueBetween<T>(T value, T low, T high, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {}

        /// <summary>
        /// Requires a value to be greater than a minimum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="minimum">The minimum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not greater than <paramref name="minimum" />.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertGreaterThan<T>(T value, T minimum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {}

        /// <summary>
        /// Requires a value to be greater than or equal to a minimum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="minimum">The minimum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not greater than or equal to <paramref name="minimum" />.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertGreaterThanOrEqualTo<T>(T value, T minimum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {}

        /// <summary>
        /// Requires a value to be greater than or equal to zero.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> is less than zero.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertGreaterThanOrEqualToZero<T>(T value, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>, IConvertible
        {}

        /// <summary>
        /// Requires a value to be greater than zero.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not greater than zero.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertGreaterThanZero<T>(T value, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>, IConvertible
        {}

        /// <summary>
        /// Requires a value to be less than a maximum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="maximum">The maximum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not less than <paramref name="maximum" />.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertLessThan<T>(T value, T maximum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {}

        /// <summary>
        /// Requires a value to be less than or equal to a maximum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="maximum">The maximum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not less than or equal to <paramref name="maximum" />.
        /// </exception>
        [Conditional("DEBUG")]
        public static void AssertLessThanOrEqualTo<T>(T value, T maximum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {}

        /// <summary>
        /// Requires a reference type to be not null.
        /// </summary>
        /// <param name="value">A reference type object. If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        [Conditional("DEBUG")]
        public static void AssertNotNull(object value, [ValidatedNotNull] string parameterName)
        {}
        
        /// <summary>
        /// Requires a reference type to be not null.
        /// </summary>
        /// <param name="value">A reference type object. If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="exceptionMessage">If <paramref name="value" /> is null, then throws an ArgumentNullException with the specified <paramref name="parameterName" /> and <paramref name="exceptionMessage" />.</param>
        [Conditional("DEBUG")]
        public static void AssertNotNull(object value, [ValidatedNotNull] string parameterName, string exceptionMessage)
        {}

        /// <summary>
        /// Requires a collection be not null and contain at least one item.
        /// </summary>
        /// <typeparam name="T">The type of element in the collection.</typeparam>
        /// <param name="collection">The collection to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="collection" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if <paramref name="collection" /> is empty.</exception>
        [Conditional("DEBUG")]
        public static void AssertValidCollection<T>(IEnumerable<T> collection, [ValidatedNotNull] string parameterName)
        {}

        /// <summary>
        /// Requires a string not be empty or null.
        /// </summary>
        /// <param name="value">The string value to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty.</exception>
        [Conditional("DEBUG")]
        public static void AssertValidString([ValidatedNotNull] string value, [ValidatedNotNull] string parameterName)
        {}

        /// <summary>
        /// Requires a string not be null, empty or only whitespace.
        /// </summary>
        /// <param name="value">The string value to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty or only whitespace.</exception>
        [Conditional("DEBUG")]
        public static void AssertNonWhitespaceString([ValidatedNotNull] string value, [ValidatedNotNull] string parameterName)
        {}

        /// <summary>
        /// Requires a GUID not be empty.
        /// </summary>
        /// <param name="value">The guid to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty.</exception>
        [Conditional("DEBUG")]
        public static void AssertValidGuid([ValidatedNotNull]Guid value, [ValidatedNotNull] string parameterName)
        {}

        /// <summary>
        /// Requires a GUID not be empty.
        /// </summary>
        /// <param name="value">The guid to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty.</exception>
        [Conditional("DEBUG")]
        public static void AssertValidGuid([ValidatedNotNull]Guid? value, [ValidatedNotNull] string parameterName)
        {}

        /// <summary>
        /// Requires an enumeration's value be valid.
        /// </summary>
        /// <typeparam name="TEnum">The enumeration type.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="value" /> is not a valid value of <typeparamref name="TEnum" />.</exception>
        [Conditional("DEBUG")]
        public static void AssertValidEnum<TEnum>(TEnum value, [ValidatedNotNull] string parameterName) where TEnum : struct, IConvertible
        {}

        /// <summary>
        /// Requires a string not be longer than some amount.
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <param name="maximumLength">The maximum number of characters allowed.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="value" /> is too long.</exception>
        [Conditional("DEBUG")]
        public static void AssertStringNotLongerThan(string value, int maximumLength, [ValidatedNotNull] string parameterName)
        {}

        /// <summary>
        /// Requires a generic condition to be true.
        /// </summary>
        /// <param name="test">If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="exceptionMessage">If <paramref name="test" /> is false, then throws an ArgumentException with the specified <paramref name="parameterName" /> and <paramref name="exceptionMessage" />.</param>
        /// <remarks>This method is preferred over "LogicCheck" which throws a <see cref="T:System.Exception" /> for semantic errors.</remarks>
        public static void Require(bool test, [ValidatedNotNull] string parameterName, [ValidatedNotNull] string exceptionMessage)
        {
            // Always active, unlike the Assert methods, which are compiled away outside DEBUG.
            if (!test)
            {
                throw new ArgumentException(exceptionMessage, parameterName);
            }
        }

        /// <summary>
        /// Requires a generic condition to be true.
        /// </summary>
        /// <param name="test">If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="errorTextGenerator">If <paramref name="test" /> is false, then throws an ArgumentException with the specified <paramref name="parameterName" /> and whose error text is the result of the <paramref name="errorTextGenerator" />.</param>
        /// <remarks>This method is preferred over "LogicCheck" which throws a <see cref="T:System.Exception" /> for semantic errors.</remarks>
        public static void Require(bool test, [ValidatedNotNull] string parameterName, Func<string> errorTextGenerator)
        {
            // The message is generated only on failure, so a costly or localized message costs
            // nothing on the passing path.
            if (!test)
            {
                throw new ArgumentException(GenerateErrorText(errorTextGenerator), parameterName);
            }
        }

        /// <summary>
        /// Produces the error text from the specified generator, or an empty string if there is none.
        /// </summary>
        /// <param name="errorTextGenerator">The generator of the error text.</param>
        /// <returns>The generated error text.</returns>
        private static string GenerateErrorText(Func<string> errorTextGenerator)
        {
            // A null generator gives an empty message rather than a NullReferenceException while
            // an exception is being built.
            if (errorTextGenerator == null)
            {
                return String.Empty;
            }
            else
            {
                return errorTextGenerator();
            }
        }

        /// <summary>
        /// Requires an index to be within a given range.
        /// </summary>
        /// <param name="test">If true, then the arguments are valid.</param>
        /// <param name="index">The index to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="exceptionMessage">If <paramref name="test" /> is false, then throws an ArgumentOutOfRangeException with the specified <paramref name="parameterName" /> and <paramref name="exceptionMessage" />.</param>
        /// <remarks>Properly validasting an argument is of the form "value >= minimum &amp;&amp; value &lt;= maximum". This method  will assert that the "value &lt;= maximum" test fails. Prior to calling this method, the user must assert that $(value >= minimum).</remarks>
        public static void RequireValidIndex(bool test, object index, [ValidatedNotNull] string parameterName, [ValidatedNotNull] string exceptionMessage)
        {
            // The caller computes the whole range test. This method only turns a false result into
            // ArgumentOutOfRangeException carrying the offending value.
            if (!test)
            {
                throw new ArgumentOutOfRangeException(parameterName, index, exceptionMessage);
            }
        }

        /// <summary>
        /// Requires an index to be within a given range.
        /// </summary>
        /// <param name="test">If true, then the arguments are valid.</param>
        /// <param name="index">The index to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="errorTextGenerator">If <paramref name="test" /> is false, then throws an ArgumentOutOfRangeException with the specified <paramref name="parameterName" /> and whose error text is specified by the <paramref name="errorTextGenerator" />.</param>
        /// <remarks>Properly validasting an argument is of the form "value >= minimum &amp;&amp; value &lt;= maximum". This method  will assert that the "value &lt;= maximum" test fails. Prior to calling this method, the user must assert that $(value >= minimum).</remarks>
        public static void RequireValidIndex(bool test, object index, [ValidatedNotNull] string parameterName, Func<string> errorTextGenerator)
        {
            if (!test)
            {
                // Built before the throw so that an exception raised by the generator itself
                // surfaces instead of the range error.
                string message = GenerateErrorText(errorTextGenerator);
                throw new ArgumentOutOfRangeException(parameterName, index, message);
            }
        }

        /// <summary>
        /// Requires a value to be within a given range.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="low">The minimum value <paramref name="value" /> can have.</param>
        /// <param name="high">The maximum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
		/// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not between <paramref name="low" /> and <paramref name="high" />.
        /// </exception>
        public static void RequireValueBetween<T>(T value, T low, T high, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {
            // Both ends are inclusive. For example, value 5 with low 1 and high 3 throws, and the
            // exception's ActualValue is 5. CompareTo is used, so any IComparable<T> struct works.
            RequireValidIndex(((value.CompareTo(low) >= 0)) && ((value.CompareTo(high) <= 0)), value, parameterName,
                () => Localize(StringKeys.MustBeBetween, low, high));
        }

        /// <summary>
        /// Requires a value to be greater than a minimum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="minimum">The minimum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not greater than <paramref name="minimum" />.
        /// </exception>
        public static void RequireGreaterThan<T>(T value, T minimum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {
            // Strictly greater: value equal to minimum fails. For example, 0 with minimum 0 throws
            // "must be greater than 0".
            RequireValidIndex((value.CompareTo(minimum) > 0), value, parameterName,
                () => Localize(StringKeys.MustBeGreaterThan, minimum));
        }

        /// <summary>
        /// Requires a value to be greater than or equal to a minimum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="minimum">The minimum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not greater than or equal to <paramref name="minimum" />.
        /// </exception>
        public static void RequireGreaterThanOrEqualTo<T>(T value, T minimum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {
            // Inclusive: value equal to minimum passes.
            RequireValidIndex((value.CompareTo(minimum) >= 0), value, parameterName,
                () => Localize(StringKeys.MustBeGreaterThanOrEqualTo, minimum));
        }

        /// <summary>
        /// Requires a value to be greater than or equal to zero.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> is less than zero.
        /// </exception>
        public static void RequireGreaterThanOrEqualToZero<T>(T value, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>, IConvertible
        {
            // Compared as a double through IConvertible, so any numeric type can be checked
            // against 0.0 without a typed zero. The sign survives that conversion even where
            // precision does not.
            RequireValidIndex((value.ToDouble(System.Globalization.CultureInfo.CurrentCulture).CompareTo(0.0) >= 0), value, parameterName,
                () => Localize(StringKeys.MustBeGreaterThanOrEqualToZero));
        }

        /// <summary>
        /// Requires a value to be greater than zero.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not greater than zero.
        /// </exception>
        public static void RequireGreaterThanZero<T>(T value, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>, IConvertible
        {
            // Same double conversion as above, and zero itself fails. For example, 0 throws and
            // 0.001 passes.
            RequireValidIndex((value.ToDouble(System.Globalization.CultureInfo.CurrentCulture).CompareTo(0.0) > 0), value, parameterName,
                () => Localize(StringKeys.MustBeGreaterThanZero));
        }

        /// <summary>
        /// Requires a value to be less than a maximum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="maximum">The maximum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not less than <paramref name="maximum" />.
        /// </exception>
        public static void RequireLessThan<T>(T value, T maximum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {
            // Strictly less: value equal to maximum fails.
            RequireValidIndex((value.CompareTo(maximum) < 0), value, parameterName,
                () => Localize(StringKeys.MustBeLessThan, maximum));
        }

        /// <summary>
        /// Requires a value to be less than or equal to a maximum.
        /// </summary>
        /// <typeparam name="T">The type of value to compare.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="maximum">The maximum value <paramref name="value" /> can have.</param>
        /// <param name="parameterName">The name of the parameter to test.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="value" /> does not implement <see cref="!:IFixedPrecision" /> and is not less than or equal to <paramref name="maximum" />.
        /// </exception>
        public static void RequireLessThanOrEqualTo<T>(T value, T maximum, [ValidatedNotNull] string parameterName) where T : struct, IComparable<T>
        {
            // Inclusive: value equal to maximum passes.
            RequireValidIndex((value.CompareTo(maximum) <= 0), value, parameterName,
                () => Localize(StringKeys.MustBeLessThanOrEqualTo, maximum));
        }

        /// <summary>
        /// Requires a reference type to be not null.
        /// </summary>
        /// <param name="value">A reference type object. If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        public static void RequireNotNull(object value, [ValidatedNotNull] string parameterName)
        {
            // The lambda selects the Func<string> overload, so the localized text is built only
            // when value is null.
            RequireNotNull(value, parameterName,
                () => Localize(StringKeys.CannotBeNull));
        }
        
        /// <summary>
        /// Requires a reference type to be not null.
        /// </summary>
        /// <param name="value">A reference type object. If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="errorTextGenerator">If <paramref name="value" /> is null, then throws an ArgumentNullException with the specified <paramref name="parameterName" /> and whose error message is specified by the <paramref name="errorTextGenerator" />.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        public static void RequireNotNull(object value, [ValidatedNotNull] string parameterName, Func<string> errorTextGenerator)
        {
            // Boxed value types are never null here, so only references and empty nullables fail.
            if (value == null)
            {
                string message = GenerateErrorText(errorTextGenerator);
                throw new ArgumentNullException(parameterName, message);
            }
        }

        /// <summary>
        /// Requires a reference type to be not null.
        /// </summary>
        /// <param name="value">A reference type object. If true, then the arguments are valid.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="exceptionMessage">If <paramref name="value" /> is null, then throws an ArgumentNullException with the specified <paramref name="parameterName" /> and <paramref name="exceptionMessage" />.</param>
        public static void RequireNotNull(object value, [ValidatedNotNull] string parameterName, [ValidatedNotNull] string exceptionMessage)
        {
            // Takes a ready-made message for callers that already hold fixed text and need no
            // localization.
            if (value == null)
            {
                throw new ArgumentNullException(parameterName, exceptionMessage);
            }
        }

        /// <summary>
        /// Requires a collection be not null and contain at least one item.
        /// </summary>
        /// <typeparam name="T">The type of element in the collection.</typeparam>
        /// <param name="collection">The collection to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="collection" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if <paramref name="collection" /> is empty.</exception>
        public static void RequireValidCollection<T>(IEnumerable<T> collection, [ValidatedNotNull] string parameterName)
        {
            // An ICollection<T> is checked by Count without enumerating it. Other sequences are
            // tested with Any(), which starts enumeration and reads at most one element. A null
            // collection yields false through the null-conditional.
            bool test = 
                collection is ICollection<T> listCollection
                    ? listCollection.Count > 0
                    : collection?.Any() == true;

            // Null and empty give the same outcome here: an ArgumentException with one shared
            // message.
            Require(test, parameterName,
                () => Localize(StringKeys.CollectionCannotBeEmptyOrNull));
        }
        
        /// <summary>
        /// Requires a string not be empty or null.
        /// </summary>
        /// <param name="value">The string value to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty.</exception>
        public static void RequireValidString([ValidatedNotNull] string value, [ValidatedNotNull] string parameterName)
        {
            // Null and "" both fail through the same ArgumentException path. A string of spaces
            // such as " " passes.
            Require((string.IsNullOrEmpty(value) == false), parameterName,
                () => Localize(StringKeys.StringCannotBeEmptyOrNull));
        }
       
        /// <summary>
        /// Requires a string not be null, empty or only whitespace.
        /// </summary>
        /// <param name="value">The string value to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty or only whitespace.</exception>
        public static void RequireNonWhitespaceString([ValidatedNotNull] string value, [ValidatedNotNull] string parameterName)
        {
            // Stricter than RequireValidString: null, "", and strings such as " \t" all fail.
            Require((string.IsNullOrWhiteSpace(value) == false), parameterName,
                () => Localize(StringKeys.StringCannotBeWhitespaceOrNull));
        }

        /// <summary>
        /// Requires a GUID not be empty.
        /// </summary>
        /// <param name="value">The guid to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty.</exception>
        public static void RequireValidGuid([ValidatedNotNull] Guid value, [ValidatedNotNull] string parameterName)
        {
            // Only Guid.Empty fails. Every other value, however it was made, passes.
            Require((value != Guid.Empty), parameterName,
                () => Localize(StringKeys.GuidCannotBeEmpty));
        }

        /// <summary>
        /// Requires a GUID not be empty.
        /// </summary>
        /// <param name="value">The guid to validate.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentException">Thrown if <paramref name="value" /> is empty.</exception>
        public static void RequireValidGuid([ValidatedNotNull] Guid? value, [ValidatedNotNull] string parameterName)
        {
            // A null Guid? is accepted. Only a present value equal to Guid.Empty fails.
            if (value.HasValue)
            {
                Require(((value.HasValue) && (value.Value != Guid.Empty)), parameterName,
                    () => Localize(StringKeys.GuidCannotBeEmpty));
            }
        }

        /// <summary>
        /// Requires an enumeration's value be valid.
        /// </summary>
        /// <typeparam name="TEnum">The enumeration type.</typeparam>
        /// <param name="value">The value to test.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="value" /> is not a valid value of <typeparamref name="TEnum" />.</exception>
        public static void RequireValidEnum<TEnum>(TEnum value, [ValidatedNotNull] string parameterName) where TEnum : struct, IConvertible
        {
            // Fails for any TEnum that is not an enum, even though the constraint allows other
            // IConvertible structs. Enum.IsDefined matches only named values, so an unnamed flags
            // combination also fails.
            RequireValidIndex((typeof(TEnum).IsEnum && Enum.IsDefined(typeof(TEnum), value)), value, parameterName,
                () => Localize(StringKeys.InvalidEnumerationValue, typeof(TEnum).Name));
        }

        /// <summary>
        /// Requires a string not be longer than some amount.
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <param name="maximumLength">The maximum number of characters allowed.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="value" /> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="value" /> is too long.</exception>
        public static void RequireStringNotLongerThan(string value, int maximumLength, [ValidatedNotNull] string parameterName)
        {
            // Must precede the Length read below, so null gives ArgumentNullException rather than
            // NullReferenceException.
            RequireNotNull(value, parameterName);
            // The reported value is the length, not the string. For example, "abcd" with maximum 3
            // reports 4. A length equal to the maximum passes.
            RequireValidIndex((value.Length <= maximumLength), value.Length, parameterName,
                () => Localize(StringKeys.StringMustNotBeLongerThan, maximumLength));
        }
        
        /// <summary>
        /// Provides string keys and default values that can be used for localization.
        /// </summary>
        private static class StringKeys
        {
            /// <summary>
            /// These keys are looked up in the localization service under Engine.ModuleId, and they
            /// also index Strings for the fallback.
            /// </summary>
            public const string CannotBeNull = "GS_Arg_CannotBeNull";
            public const string CollectionCannotBeEmptyOrNull = "GS_Arg_CollectionCannotBeEmptyOrNull";
            public const string GuidCannotBeEmpty = "GS_Arg_GuidCannotBeEmpty";
            public const string MustBeGreaterThan = "GS_Arg_MustBeGreaterThan";
            public const string MustBeGreaterThanZero = "GS_Arg_MustBeGreaterThanZero";
            public const string MustBeGreaterThanOrEqualTo = "GS_Arg_MustBeGreaterThanOrEqualTo";
            public const string MustBeGreaterThanOrEqualToZero = "GS_Arg_MustBeGreaterThanOrEqualToZero";
            public const string MustBeLessThan = "GS_Arg_MustBeLessThan";
            public const string MustBeLessThanOrEqualTo = "GS_Arg_MustBeLessThanOrEqualTo";
            public const string MustBeBetween = "GS_Arg_MustBeBetween";
            public const string StringCannotBeEmptyOrNull = "GS_Arg_StringCannotBeEmptyOrNull";
            public const string StringCannotBeWhitespaceOrNull = "GS_Arg_StringCannotBeWhitespaceOrNull";
            public const string StringMustNotBeLongerThan = "GS_Arg_StringMustNotBeLongerThan";
            public const string InvalidEnumerationValue = "GS_Arg_InvalidEnumerationValue";
        }
        /// <summary>
        /// There must be one entry per StringKeys constant, or Localize throws on that key.
        /// Placeholders {0} and {1} take formatArgs in the order each Require method passes them.
        /// </summary>
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { StringKeys.CannotBeNull, "The value must not be null." },
            { StringKeys.CollectionCannotBeEmptyOrNull, "The collection must not be empty or null." },
            { StringKeys.GuidCannotBeEmpty, "The GUID must not be empty." },
            { StringKeys.MustBeGreaterThan, "The value must be greater than {0}." },
            { StringKeys.MustBeGreaterThanZero, "The value must be greater than zero." },
            { StringKeys.MustBeGreaterThanOrEqualTo, "The value must be greater than or equal to {0}." },
            { StringKeys.MustBeGreaterThanOrEqualToZero, "The value must be greater than or equal to zero." },
            { StringKeys.MustBeLessThan, "The value must be less than {0}." },
            { StringKeys.MustBeLessThanOrEqualTo, "The value must be less than or equal to {0}." },
            { StringKeys.MustBeBetween, "The value must be between {0} and {1}." },
            { StringKeys.StringCannotBeEmptyOrNull, "The string must not be empty or null." },
            { StringKeys.StringCannotBeWhitespaceOrNull, "The string must not be null or only whitespace." },
            { StringKeys.StringMustNotBeLongerThan, "The string must not be longer than {0} characters." },
            { StringKeys.InvalidEnumerationValue, "Invalid {0} value." },
        };
    }

    /// <summary>
    /// Allows code analysis to automatically infer that the value of an argument has been validated.
    /// </summary>
    [Conditional("CODE_ANALYSIS")]
    internal sealed class ValidatedNotNullAttribute : Attribute
    {
    }
}
