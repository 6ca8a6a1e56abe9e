using System;
using System.Globalization;
using LitJson;

namespace JsonRPC
{
    /// <summary>
    /// Key lookups on a JSON object that LitJson's JsonData does not have.
    /// </summary>
    public static class JsonDataExtensions
    {
        public static bool HasKey(this JsonData data, string key)
        {
            return data != null && data.IsObject && data.ContainsKey(key);
        }

        /// <summary>
        /// Leaves value as it was when the key is missing or null; a JSON number is converted to
        /// the value's type.
        /// </summary>
        public static bool TryGetValue<T>(this JsonData data, string key, ref T value)
        {
            if (!data.HasKey(key) || data[key] == null)
                return false;

            JsonData item = data[key];
            object raw;
            if (item.IsString)
                raw = (string)item;
            else if (item.IsBoolean)
                raw = (bool)item;
            else if (item.IsInt)
                raw = (int)item;
            else if (item.IsLong)
                raw = (long)item;
            else
                raw = (double)item;
            value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Reads the enum from its number.
        /// </summary>
        public static bool TryGetEnumValue<T>(this JsonData data, string key, ref T value) where T : struct, Enum
        {
            if (!data.HasKey(key) || data[key] == null)
                return false;

            value = (T)Enum.ToObject(typeof(T), (int)data[key]);
            return true;
        }
    }
}
