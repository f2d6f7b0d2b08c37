using System;
using System.Linq;
using System.Globalization;

namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Utilities classes that work with objects
    /// </summary>
    public class CObjUtils
    {
        /// <summary>
        /// True for null and DBNull.
        /// </summary>
        public static bool IsEmptyObject(Object Value)
        {
            return Value == null || Value is DBNull;
        }

        /// <summary>
        /// Compares two Objects for equality
        /// </summary>
        /// <param name="Object1">Original object</param>
        /// <param name="Object2">Comparison object</param>
        /// <returns></returns>
        public static bool Equal(Object Object1, Object Object2)
        {
            if (Object1 == null)
            {
                if (Object2 == null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (Object2 == null)
            {
                return false;
            }

            // The types may be different so try converting the second object to the first type
            try
            {
                // Object2 is converted to Object1's type first, so the result depends on argument
                // order. Equal(2, 1.6) is true because 1.6 converts to Int32 as 2, while
                // Equal(1.6, 2) is false. String conversions use the current culture.
                Object2 = Convert.ChangeType(Object2, Object1.GetType(), CultureInfo.CurrentCulture);
                return Object1.Equals(Object2);
            }
            catch (Exception)
            {
                // If the second object isn't convertible then the two are not equal.
                return false;
            }
        }

        /// <summary>
        /// Determines whether the Object is a Date
        /// </summary>
        /// <param name="Object">The object to be tested</param>
        /// <returns></returns>
        public static bool IsDate(Object Object)
        {
            // Only a boxed DateTime matches; date strings are not parsed.
            if (Object is DateTime)
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the Object is a string
        /// </summary>
        /// <param name="Object">The object to be tested</param>
        /// <returns></returns>
        public static bool IsString(Object Object)
        {
            if (Object == null)
                return false;

            if (Object is string)
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the Object is integer
        /// Typed objects only match their specific size, (Short , int, Long) will not match (Do we need to add an isInteger?)
        /// </summary>
        /// <param name="Value">The object to be tested</param>
        /// <returns></returns>
        public static bool IsLong(Object Value)
        {
            if (Value == null)
                return false;

            // Exact boxed types only; byte and sbyte return false.
            if (Value is Int16 || Value is Int64 || Value is Int32 || Value is int || Value is Int64)
                return true;

            if (Value is UInt16 || Value is UInt64 || Value is UInt32 || Value is uint || Value is uint)
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the Object is floating point
        /// Typed objects only match their specific size
        /// </summary>
        /// <param name="Value">The object to be tested</param>
        /// <returns></returns>
        public static bool IsDouble(Object Value)
        {
            if (Value is double || Value is float)
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the Object is any type of number
        /// Types objects only match their specific size.(Do we need to add an isInteger?)
        /// </summary>
        /// <param name="Value">The object to be tested</param>
        /// <returns></returns>
        public static bool IsNumeric(Object Value)
        {
            if (Value == null)
                return false;

            if (IsLong(Value))
                return true;

            // Byte counts here although IsLong rejects it; sbyte and decimal are not numeric here.
            if (Value is byte)
                return true;

            if (IsDouble(Value))
                return true;

            return false;
        }

        /// <summary>
        /// Safely to a date returns the ticks the date object contains
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static DateTime? SafeToDate(Object Value)
        {
            try
            {
                if (Value == null)
                    return null;

                if (Value is string)
                {
                    DateTime result;

                    // Day and month order in the text follow the current culture.
                    if (DateTime.TryParse(Value as string, out result))
                        return result;
                    else
                        return null;
                }

                // Types with no DateTime conversion, such as numbers, throw here and yield null.
                return Convert.ToDateTime(Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Safely to a date returns the ticks the date object contains
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static Int64 SafeToDateTicks(Object Value)
        {
            try
            {
                DateTime? dTime = SafeToDate(Value);
                if (dTime == null)
                    return 0;

                // 0 is also the tick count of DateTime.MinValue, so the two cannot be told apart.
                return ((DateTime)dTime).Ticks;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Safely converts a value to a bool
        /// </summary>
        /// <param name="Value">An object containing a value to be converted to a bool</param>
        public static bool SafeToBool(Object Value)
        {
            try
            {
                if (Value == null)
                    return false;

                if (Value is string)
                {
                    bool result;
                    // bool.TryParse accepts only "true" or "false" in any case, with surrounding
                    // whitespace allowed; "1" and "yes" give false.
                    if (!bool.TryParse(Value as string, out result))
                        return false;

                    return result;
                }

                return Convert.ToBoolean(Value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a number of months to a dotnet datetime value. This function correctly
        /// handles non-existing days in the new month.
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="Offset"></param>
        /// <returns></returns>
        public static DateTime AddMonths(DateTime Source, int Offset)
        {
            int nYear = Source.Year;
            int nMonth = Source.Month;

            // Steps one month per pass; an Offset of zero or less leaves the month unchanged.
            while (Offset-- > 0)
            {
                if (++nMonth > 12)
                {
                    nMonth = 1;
                    nYear++;
                }
            }

            // The day is clamped to the target month's length: 31 January plus one month gives 28
            // February, or 29 in a leap year.
            if (Source.Day > DateTime.DaysInMonth(nYear, nMonth))
                return new DateTime(nYear, nMonth, DateTime.DaysInMonth(nYear, nMonth));

            // The result is built from year, month and day only, so the time of day is dropped.
            return new DateTime(nYear, nMonth, Source.Day);
        }

        /// <summary>
        /// Subtracts a number of months from a dotnet datetime value. This function correctly
        /// handles non-existing days in the new month.
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="Offset"></param>
        /// <returns></returns>
        public static DateTime SubtractMonths(DateTime Source, int Offset)
        {
            int nYear = Source.Year;
            int nMonth = Source.Month;

            while (Offset-- > 0)
            {
                if (--nMonth < 1)
                {
                    nMonth = 12;
                    nYear--;
                }
            }

            // Clamped like AddMonths: 31 March minus one month gives the last day of February.
            if (Source.Day > DateTime.DaysInMonth(nYear, nMonth))
                return new DateTime(nYear, nMonth, DateTime.DaysInMonth(nYear, nMonth));

            return new DateTime(nYear, nMonth, Source.Day);
        }

        /// <summary>
        /// Adds a specific number of weeks to a date
        /// </summary>
        /// <param name="Source">Date value to be modified by the addition</param>
        /// <param name="Offset">Number of weeks to be added to the source date as a difference</param>
        /// <returns>A new date resulting from the addition</returns>
        public static DateTime AddWeeks(DateTime Source, int Offset)
        {
            // A negative Offset moves backward; time of day is kept.
            return Source.AddDays(Offset * 7);
        }

        /// <summary>
        /// Subtracts a specific number of weeks from a date
        /// </summary>
        /// <param name="Source">Date value to be modified by the subtraction</param>
        /// <param name="Offset">Number of weeks to be subtracted from the source date as a difference</param>
        /// <returns>A new date resulting from the subtraction</returns>
        public static DateTime SubtractWeeks(DateTime Source, int Offset)
        {
            // Skip the rest of the first week so that subsequent calculations are made from the last monday
            if (Source.DayOfWeek != DayOfWeek.Monday)
            {
                // A date that is not a Monday first steps back to the previous Monday, and that
                // step counts as one week. A Wednesday with Offset 1 gives the Monday two days
                // earlier; with Offset 2 it gives the Monday nine days earlier. Time of day is
                // kept.
                Offset--;

                while (Source.DayOfWeek != DayOfWeek.Monday)
                {
                    Source = Source.Subtract(TimeSpan.FromDays(1));
                }
            }

            return Source.AddDays(Offset * -7);
        }

        /// <summary>
        /// Returns the start of the week date from a given date
        /// </summary>
        /// <param name="Source">Date to find the start of week for</param>
        /// <returns>Start of week date</returns>
        public static DateTime StartOfWeek(DateTime Source)
        {
            // DayOfWeek counts Sunday as 0, so Sunday gives (7 + (0 - 1)) % 7 = 6 and steps back
            // six days to Monday. The added 7 keeps the left operand non-negative, since C# %
            // keeps the sign of the dividend.
            int h = (7 + (Source.DayOfWeek - DayOfWeek.Monday)) % 7;
            // .Date drops the time of day, so the result is midnight.
            return Source.AddDays(-1 * h).Date;
        }

    } //CObjects


}//Dalvidex
