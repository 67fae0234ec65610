/*
 * Adds string and number helpers. ParseEnum converts a ushort or a name to a value of enum type T,
 * falls back to defaultValue, and throws ArgumentException when T is not an enum. ToTitelCase
 * capitalises words using the current culture.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;

namespace LANNERIO
{
    public static class StaticExtentionClass
    {


        public static T ParseEnum<T>(this UInt16 value, T defaultValue) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            try
            {
                return (T)Enum.ToObject(typeof(T), value);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static T ParseEnum<T>(this string value, T defaultValue) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            foreach (T item in Enum.GetValues(typeof(T)))
            {
                // Names match case-insensitively after the input is trimmed, so " red " matches
                // Red. With no match the default comes back.
                if (item.ToString().ToLower().Equals(value.Trim().ToLower())) return item;
            }
            return defaultValue;
        }

        public static string ToTitelCase(this string s)
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower());
        }

    }
}
