// Stand-in for the maker's AlbeLix library (not served by any registry): Guard.
using System;
using System.Diagnostics.CodeAnalysis;

namespace AlbeLix.Helper
{
    /// <summary>
    /// Argument checks. Each returns the checked value.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws ArgumentNullException if the value is null.
        /// </summary>
        public static T ThrowIfNull<T>([NotNull] T? value, string parameterName)
        {
            if (value == null) throw new ArgumentNullException(parameterName);
            return value;
        }

        /// <summary>
        /// Throws ArgumentNullException if the value is null, ArgumentException if it is empty or white space.
        /// </summary>
        public static string ThrowIfNullOrWhitespace([NotNull] string? value, string parameterName)
        {
            if (value == null) throw new ArgumentNullException(parameterName);
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Value must not be empty or white space.", parameterName);
            return value;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException if the value is 0 or less.
        /// </summary>
        public static int ThrowIfNullorLess(int value, string parameterName)
        {
            if (value <= 0) throw new ArgumentOutOfRangeException(parameterName, value, "Value must be greater than 0.");
            return value;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException if the value is less than 0.
        /// </summary>
        public static int ThrowIfLessThanNull(int value, string parameterName)
        {
            if (value < 0) throw new ArgumentOutOfRangeException(parameterName, value, "Value must not be less than 0.");
            return value;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException if the value is outside min to max, both included.
        /// </summary>
        public static int ThrowIfOutOfBounds(int value, int min, int max, string parameterName)
        {
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(parameterName, value, $"Value must be from {min} to {max}.");
            return value;
        }
    }
}
