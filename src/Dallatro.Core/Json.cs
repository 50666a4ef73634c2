/*
 * Wraps JavaScriptSerializer so that reading rejects blank or oversized text with FormatException
 * before parsing, and reading and writing share one length cap.
 */
using System;
using System.Text;
using System.Web.Script.Serialization;

namespace Dallatro.Core
{
    /// <summary>JSON reading and writing with a size limit.</summary>
    public static class Json
    {
        private const int MaxBytes = 262144;

        public static T Deserialize<T>(string text) where T : class
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new FormatException("empty response");
            // The check counts UTF-8 bytes, not characters, so 100,000 three-byte characters
            // (300,000 bytes) are rejected even though 100,000 is under 262144.
            if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
                throw new FormatException("response is larger than expected");

            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes };
            return serializer.Deserialize<T>(text);
        }

        public static string Serialize(object value)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes };
            return serializer.Serialize(value);
        }
    }
}
