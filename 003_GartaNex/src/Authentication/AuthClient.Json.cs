/*
 * Reads loosely typed values from a string-keyed dictionary and falls back to a default instead of
 * throwing. A null dictionary, a missing key, a null value or unparseable text gives false or
 * DateTime.MinValue. The nullable date reader turns MinValue into null. Dates come back in UTC,
 * whether stored as DateTime values, date strings or Unix timestamps.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using AlneVia;

namespace Authentication
{
public static partial class AuthClient
{
    /// <summary>
    /// Sets a three-second RequestTimeout and creates the SyncRoot lock before any member of the
    /// class is used.
    /// </summary>
    static AuthClient() { RequestTimeout = TimeSpan.FromSeconds(3); SyncRoot = new object(); }
    static bool GetBool(Dictionary<string,object> a, string b)
    {
        if (a==null) return false;
        object c;
        if (!a.TryGetValue(b,out c)) return false;
        if (c is bool) return (bool)c;
        if (c==null) return false;
        // Non-bool values are parsed from their string form, so "True" gives true and "yes" gives
        // false.
        bool e; return bool.TryParse(Convert.ToString(c),out e)?e:false;
    }
    static DateTime? GetNullableDateTime(Dictionary<string,object> a, string b)
    {
        if (a==null) return null;
        object c;
        if (!a.TryGetValue(b,out c)) return null;
        if (c!=null)
        {
            var e=GetDateTime(a,b);
            // A result of MinValue counts as absent, so unparseable values give null.
            if (e>DateTime.MinValue) return e;
        }
        return null;
    }
    static DateTime GetDateTime(Dictionary<string,object> a, string b)
    {
        if (a==null) return DateTime.MinValue;
        object c;
        if (!a.TryGetValue(b,out c)) return DateTime.MinValue;
        if (c==null) return DateTime.MinValue;
        if (c is DateTime) { var m=(DateTime)c; return m.ToUniversalTime(); }
        DateTime e;
        // RoundtripKind keeps a trailing Z as UTC, so ToUniversalTime does not shift it.
        if (DateTime.TryParse(Convert.ToString(c),null,System.Globalization.DateTimeStyles.RoundtripKind,out e)) return e.ToUniversalTime();
        long g;
        if (long.TryParse(Convert.ToString(c),out g))
        {
            try
            {
                DateTimeOffset j;
                // Size picks the unit: 1700000000000 is read as milliseconds and 1700000000 as
                // seconds. Values at or below 1000000000, including negatives, give MinValue, as
                // do caught out-of-range values.
                if (g>100000000000L) j=DateTimeOffset.FromUnixTimeMilliseconds(g);
                else if (g>1000000000L) j=DateTimeOffset.FromUnixTimeSeconds(g);
                else return DateTime.MinValue;
                var l=j.UtcDateTime;
                return l;
            }
            catch {}
        }
        return DateTime.MinValue;
    }
}
}
