using System;

namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Extension forms of the string, number and object helpers, as script parameters and
    /// definition values call them (value.SafeToInt(), name.Left(3), …).
    /// </summary>
    public static class CDalvidexStringExtensions
    {
        #region String

        public static bool ParseBoolValue(this string Value, bool Default)
        {
            return CStringUtils.ParseBoolValue(Value, Default);
        }

        public static int CompareStrings(this string Source, string Target, StringComparison ComparisonType = StringComparison.OrdinalIgnoreCase)
        {
            return CStringUtils.CompareStrings(Source, Target, ComparisonType);
        }

        /// <summary>
        /// Whether the builder's text holds Value (ordinal).
        /// </summary>
        public static bool Contains(this System.Text.StringBuilder Source, string Value)
        {
            return Source.ToString().Contains(Value, StringComparison.Ordinal);
        }

        /// <summary>
        /// The same comparison as CObjUtils.Equal.
        /// </summary>
        public static bool Equal(this object Value, object Other)
        {
            return CObjUtils.Equal(Value, Other);
        }

        /// <summary>
        /// The first Length characters, or the whole string when it is shorter. Null gives an
        /// empty string.
        /// </summary>
        public static string Left(this string Value, int Length)
        {
            if (Value == null) return string.Empty;
            return Length >= Value.Length ? Value : Value.Substring(0, Length);
        }

        /// <summary>
        /// The last Length characters, or the whole string when it is shorter. Null gives an
        /// empty string.
        /// </summary>
        public static string Right(this string Value, int Length)
        {
            if (Value == null) return string.Empty;
            return Length >= Value.Length ? Value : Value.Substring(Value.Length - Length);
        }

        public static bool IsEmptyString(this string Value)
        {
            return CStringUtils.IsEmptyString(Value);
        }

        #endregion String

        #region Object

        public static string SafeToString(this object Value)
        {
            return CStringUtils.SafeToString(Value);
        }

        public static int SafeToInt(this object Value)
        {
            return CNumberUtils.SafeToInt(Value);
        }

        public static long SafeToLong(this object Value)
        {
            return CNumberUtils.SafeToLong(Value);
        }

        public static double SafeToDouble(this object Value)
        {
            return CNumberUtils.SafeToDouble(Value);
        }

        public static bool SafeToBool(this object Value)
        {
            return CNumberUtils.SafeToBool(Value);
        }

        public static bool IsNumeric(this object Value)
        {
            return CObjUtils.IsNumeric(Value);
        }

        public static bool IsString(this object Value)
        {
            return CObjUtils.IsString(Value);
        }

        #endregion Object
    }
}
