/*
 * Converts JSON text to and from string-keyed dictionaries through one shared serializer, and
 * reads single fields as text or whole numbers.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CalsaLor {
    public static class Json {
        /// <summary>
        /// Accepts JSON text up to 96 × 1024 × 1024 = 100,663,296 characters.
        /// </summary>
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 96 * 1024 * 1024 };
        public static Dictionary<string, object> Read(string value) { return Serializer.Deserialize<Dictionary<string, object>>(value); }
        public static string Write(object value) { return Serializer.Serialize(value); }
        /// <summary>
        /// A missing key and a JSON null both return null.
        /// </summary>
        public static string String(Dictionary<string, object> value, string key) { if (!value.TryGetValue(key, out var item) || item == null) { return null; } return Convert.ToString(item); }
        /// <summary>
        /// A missing or null field throws with its key in the message, and a JSON 42 becomes 42L.
        /// </summary>
        public static long Number(Dictionary<string, object> value, string key) { if (!value.TryGetValue(key, out var item) || item == null) { throw new System.IO.InvalidDataException("Lizenzfeld fehlt: " + key); } return Convert.ToInt64(item); }
    }
}
