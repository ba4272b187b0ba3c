using AlbeLix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CytaLin.Commons.Interfaces;
using RestSharp;

namespace DrabeRex.Model.Helper
{
    /// <summary>
    /// Shared helpers for uuid checks, ISO 8601 event dates and the Retry-After response header.
    /// </summary>
    public static class TelemetryHelper
    {
        /// <summary>
        /// Throw argument null exception if the provided value is no valid uuid.
        /// </summary>
        /// <param name="objectToCheck">Provided value.</param>
        /// <param name="parameterName">Name of parameter.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void ThrowIfNoUuid(string objectToCheck, string parameterName)
        {
            if (!IsUuid(objectToCheck))
            {
                // An invalid but non-null string also throws ArgumentNullException, not
                // ArgumentException.
                throw new ArgumentNullException(parameterName);
            }
        }

        /// <summary>
        /// Converts the provided date to an iso8601 string.
        /// </summary>
        /// <param name="dateTime">DateTime which should be converted.</param>
        /// <returns>Date time as string in iso8601 format.</returns>
        public static string ConvertDateTimeToIso8601String(DateTime? dateTime)
        {
            // Returns null for null input. The invariant culture keeps separators fixed regardless
            // of user locale.
            return dateTime?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get event date. If provided date is null return current date time.
        /// </summary>
        /// <param name="eventDate">Provided event date.</param>
        /// <returns>Date time from provided param or current date time (if param is null).</returns>
        public static DateTime GetDateTime(DateTime? eventDate)
        {
            var result = DateTime.Now;
            if (eventDate != null) result = eventDate.Value;
            return result;
        }

        /// <summary>
        /// Check if provided string is an uuid.
        /// </summary>
        /// <param name="userId">The string which should be checked.</param>
        /// <returns>True if the string is an uuid, else false.</returns>
        public static bool IsUuid(string userId)
        {
            // Null, empty or whitespace is rejected before parsing so Guid.Parse is not called
            // with them.
            if (string.IsNullOrWhiteSpace(userId)) return false;
            try
            {
                Guid.Parse(userId);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the Retry-After header exists.
        /// </summary>
        /// <param name="headers">Collection of headers.</param>
        /// <returns>True if header exists, else false.</returns>
        public static bool RetryAfterHeaderExists(IEnumerable<Parameter> headers)
        {
            // Header names are compared case-sensitively, so "retry-after" is not found.
            return headers.FirstOrDefault(x => x.Name == "Retry-After") != null;
        }

        /// <summary>
        /// Get Retry-After header datetime. Attempts to convert the header value to integer value, which indicates seconds. As a fallback
        /// will attempt to convert the value to a datetime in HTTP date format. If this also fails return now + default value.
        /// </summary>
        /// <param name="headers">Collection of headers.</param>
        /// <param name="defaultValue">The default value in milliseconds, which will be used if conversion from Retry-After header value fails.</param>
        /// <param name="logger">A logger.</param>
        /// <returns>Retry-After datetime.</returns>
        public static DateTime GetRetryAfterHeaderValue(IEnumerable<Parameter> headers, int defaultValue, ICytaLin logger)
        {
            var header = headers.FirstOrDefault(x => x.Name == "Retry-After");
            if (header == null) return DateTime.Now.AddMilliseconds(defaultValue);
            var headerValue = (string)header.Value;
            // Integer form means delta seconds, e.g. "120" gives now plus two minutes. Negative
            // numbers also parse and give a time in the past.
            if (!string.IsNullOrWhiteSpace(headerValue) && int.TryParse(headerValue, out var secondsToAdd))
            {
                return DateTime.Now.AddSeconds(secondsToAdd);
            }
            try
            {
                // Fallback to the HTTP date form, e.g. "Wed, 21 Oct 2015 07:28:00 GMT".
                // AssumeUniversal converts the result to local time, matching the DateTime.Now
                // values elsewhere.
                return DateTime.ParseExact(headerValue,
                    "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                    CultureInfo.InvariantCulture.DateTimeFormat,
                    DateTimeStyles.AssumeUniversal);
            }
            catch (Exception exception)
            {
                logger?.Error($"Error while getting retryAfter value ({header.Value})", exception);
                // defaultValue is in milliseconds, unlike the header's seconds.
                return DateTime.Now.AddMilliseconds(defaultValue);
            }

        }
    }
}
