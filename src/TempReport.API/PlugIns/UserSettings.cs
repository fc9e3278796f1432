/*
 * Keeps user settings as strings in one static dictionary, locking on that dictionary for each
 * read and write. Booleans are stored as "True" or "False" and dates in round-trip "o" format, and
 * the typed getters parse them back. The encrypted flag is accepted everywhere but changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TempReport.API.PlugIns
{
    /// <summary>
    /// The user's settings, held in memory. A setting never set reads as null, false or the given default.
    /// Nothing is written anywhere, so an encrypted setting is kept as it is.
    /// </summary>
    public static class UserSettings
    {
        private static Dictionary<string, string> values = new Dictionary<string, string>();

        public static string getString(string name)
        {
            return getString(name, null, false);
        }

        public static string getString(string name, string defaultValue, bool encrypted)
        {
            lock (values)
            {
                string value;
                return values.TryGetValue(name, out value) ? value : defaultValue;
            }
        }

        public static bool getBoolean(string name)
        {
            // Only the exact text "True" counts, so a stored "true" or a missing setting reads as
            // false.
            return getString(name) == bool.TrueString;
        }

        public static DateTime getDateTime(string name, DateTime defaultValue, bool encrypted)
        {
            string value = getString(name, null, encrypted);
            // RoundtripKind keeps the Kind written by the "o" format, so a UTC date comes back as
            // UTC. Stored text that does not parse throws FormatException.
            return value == null ? defaultValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static void set(string name, string value)
        {
            set(name, value, false);
        }

        public static void set(string name, string value, bool encrypted)
        {
            lock (values)
            {
                values[name] = value;
            }
        }

        public static void set(string name, bool value)
        {
            set(name, value ? bool.TrueString : bool.FalseString);
        }

        public static void set(string name, DateTime value)
        {
            set(name, value.ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
