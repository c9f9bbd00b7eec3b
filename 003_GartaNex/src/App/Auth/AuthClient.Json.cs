/*
 * Turns a JSON response string into a dictionary and reads typed fields from it, giving null,
 * false or DateTime.MinValue instead of throwing when a field is missing or unreadable.
 * ParseErrorMessage parses the body and reads its "error" field. GetNullableDateTime checks the
 * key and then defers to GetDateTime, treating DateTime.MinValue as "no value". Both date readers
 * return UTC times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace App.Auth
{
    public static partial class AuthClient
    {
        private static string ParseErrorMessage(string json)
        {
            string message;
            // Any exception from parsing or reading is swallowed, so a malformed body yields null
            // rather than an error.
            try
            {
                var values = ParseJson(json);
                if (values == null)
                    message = null;
                else
                    message = GetString(values, "error");
            }
            catch
            {
                message = null;
            }

            return message;
        }

        private static Dictionary<string, object> ParseJson(string json)
        {
            return AlneVia.MiniJson.ParseObject(json);
        }

        // 从 JSON 字典获取字符串字段值，不存在返回 null
        private static string GetString(Dictionary<string, object> values, string key)
        {
            object value;
            // Without braces, the inner if is the whole body: a key holding an explicit null falls
            // through to the final null, and numbers or bools come back in their Convert.ToString
            // form.
            if (values != null && values.TryGetValue(key, out value))

                if (value != null)
                    return Convert.ToString(value);
            return null;
        }

        // 从 JSON 字典获取布尔字段值
        private static bool GetBool(Dictionary<string, object> values, string key)
        {
            bool parsed;
            object value;
            if (values != null && values.TryGetValue(key, out value))
            {
                if (value is bool)
                    return (bool)value;
                // Only text that bool.TryParse accepts, such as "true" or "False", counts; a
                // number like 1 gives false.
                if (value != null && bool.TryParse(Convert.ToString(value), out parsed))
                    return parsed;
            }
            return false;
        }

        // 从 JSON 字典获取时间字段值，支持 ISO 字符串和 Unix 时间戳
        private static DateTime? GetNullableDateTime(Dictionary<string, object> values, string key)
        {
            object value;
            DateTime result;
            if (values == null)
                return null;
            // A missing key or explicit null returns null without attempting a parse.
            if (!values.TryGetValue(key, out value) || value == null)
                return null;
            result = GetDateTime(values, key);
            // GetDateTime reports every failure and every too-small timestamp as
            // DateTime.MinValue, so that sentinel becomes null here.
            if (result > DateTime.MinValue)
                return new DateTime?(result);
            return null;
        }

        private static DateTime GetDateTime(Dictionary<string, object> values, string key)
        {
            object value;
            DateTime parsed, result;
            DateTimeOffset offset;
            long timestamp;
            if (values != null)
            {
                // An out-of-range timestamp makes FromUnixTimeMilliseconds or FromUnixTimeSeconds
                // throw; the empty catch turns that into DateTime.MinValue.
                try
                {
                    if (values.TryGetValue(key, out value))
                    {
                        if (value is DateTime)
                        {
                            result = (DateTime)value;
                            // ToUniversalTime treats a Local or Unspecified kind as local time
                            // before converting.
                            return result.ToUniversalTime();
                        }
                        if (value != null)
                        {
                            // RoundtripKind keeps a trailing Z or offset, so the UTC conversion
                            // uses the zone given in the text.
                            if (DateTime.TryParse(Convert.ToString(value), null, DateTimeStyles.RoundtripKind, out parsed))
                                return parsed.ToUniversalTime();
                            if (long.TryParse(Convert.ToString(value), out timestamp))
                            {
                                // 时间戳大于 1e11 视为毫秒，大于 1e9 视为秒
                                if (timestamp > 100000000000L)
                                {
                                    offset = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
                                }
                                else if (timestamp > 1000000000L)
                                {
                                    offset = DateTimeOffset.FromUnixTimeSeconds(timestamp);
                                }
                                else
                                {
                                    return DateTime.MinValue;
                                }
                                result = offset.UtcDateTime;
                                return result;
                            }

                        }
                    }
                }
                catch
                {
                }
            }
            return DateTime.MinValue;
        }
    }
}
