using System;
using System.Diagnostics;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Represents in abstract terms the size of an SMTP message.
    /// </summary>
    [DebuggerDisplay("Bytes = {Bytes}")]
    public struct SmtpSize : IEquatable<SmtpSize>
    {
        /// <summary>
        /// The byte count is the only state, so default(SmtpSize) is 0 bytes. Units are decimal:
        /// 1500 bytes gives KiloBytes 1.5 and MegaBytes 0.0015.
        /// </summary>
        readonly long _bytes;

        /// <summary>
        /// This constructor is private, so FromBytes is the way in. Neither checks the value, and
        /// negative counts are kept.
        /// </summary>
        SmtpSize(long bytes)
        {

            _bytes = bytes;
        }

        /// <summary>
        /// Bytes.
        /// </summary>
        public long Bytes => _bytes;

        /// <summary>
        /// KiloBytes.
        /// </summary>
        public double KiloBytes => _bytes / 1000.0;

        /// <summary>
        /// MegaBytes.
        /// </summary>
        public double MegaBytes => _bytes / 1000000.0;

        /// <summary>
        /// Convert from bytes, returns SmtpSize.
        /// </summary>
        /// <param name="bytes">Byte count to convert.</param>
        public static SmtpSize FromBytes(long bytes)
        {

            return new SmtpSize(bytes);
        }

        /// <summary>
        /// Greater than operator, returns bool.
        /// </summary>
        /// <param name="left">Left side operand.</param>
        /// <param name="right">Right side operand.</param>
        public static bool operator >(SmtpSize left, SmtpSize right)
        {

            // Only > and < are defined, with no >= or <= operators.
            return left.Bytes > right.Bytes;
        }

        /// <summary>
        /// Less than operator, returns bool.
        /// </summary>
        /// <param name="left">Left side operand.</param>
        /// <param name="right">Right side operand.</param>
        public static bool operator <(SmtpSize left, SmtpSize right)
        {

            return left.Bytes < right.Bytes;
        }

        /// <summary>
        /// Equality operator, returns bool.
        /// </summary>
        /// <param name="left">Left side operand.</param>
        /// <param name="right">Right side operand.</param>
        public static bool operator ==(SmtpSize left, SmtpSize right)
        {

            return left.Bytes == right.Bytes;
        }

        /// <summary>
        /// NOT equality operator, returns bool.
        /// </summary>
        /// <param name="left">Left side operand.</param>
        /// <param name="right">Right side operand.</param>
        public static bool operator !=(SmtpSize left, SmtpSize right)
        {

            return left.Bytes != right.Bytes;
        }

        /// <summary>
        /// Returns Bytes in a friendly format.
        /// </summary>
        public override string ToString()
        {

            return $"{Bytes} bytes";
        }

        /// <inheritdoc />
        /// <exclude />
        public override bool Equals(object obj)
        {

            // Null never equals a size.
            if (ReferenceEquals(obj, null))
            {

                return false;
            }

            // An exact type match is required, so a boxed long with the same value is not equal.
            if (obj.GetType() != typeof(SmtpSize))
            {

                return false;
            }

            return Equals((SmtpSize)obj);
        }

        /// <exclude />
        public override int GetHashCode()
        {

            // This hashes the byte count alone, matching Equals, which compares only bytes.
            return _bytes.GetHashCode();
        }

        /// <exclude />
        public bool Equals(SmtpSize other)
        {

            return other.Bytes == _bytes;
        }
    }
}
