using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace LosSantosAlive.API.Internal
{
    /// <summary>One JSON object a line, field names in camelCase.</summary>
    internal static class ApiProtocol
    {
        /// <summary>
        /// Public instance fields only. Serialize and Deserialize walk this same list, so a field
        /// added to ApiWireMessage is sent and read with no other change here.
        /// </summary>
        private static readonly FieldInfo[] Fields = typeof(ApiWireMessage).GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>One line of JSON; null, false, zero and empty values are left out.</summary>
        public static string Serialize(ApiWireMessage message)
        {
            var values = new Dictionary<string, object>();
            foreach (FieldInfo field in Fields)
            {
                object value = field.GetValue(message);
                // A false, zero or empty value cannot be told apart from an absent one, so the
                // reader gets the field's default either way. Other types, such as an empty array,
                // are still sent.
                if (value == null || value is string s && s.Length == 0 || value is bool b && !b ||
                    value is int i && i == 0 || value is long l && l == 0) continue;
                values[CamelCase(field.Name)] = value;
            }
            // JavaScriptSerializer escapes line breaks inside strings, so the text stays on one line.
            return new JavaScriptSerializer().Serialize(values);
        }

        /// <summary>The message on one line, or null for a line that is not a JSON object.</summary>
        public static ApiWireMessage Deserialize(string line)
        {
            Dictionary<string, object> values;
            // Only a JSON object comes back as a Dictionary, so an array, number or string line
            // gives null. Text that is not JSON throws and is treated the same way.
            try { values = new JavaScriptSerializer().DeserializeObject(line ?? "") as Dictionary<string, object>; }
            catch { return null; }
            if (values == null) return null;

            var message = new ApiWireMessage();
            foreach (FieldInfo field in Fields)
            {
                // Keys match case-insensitively, so "clientId" fills ClientId. A missing key
                // yields a default pair whose Value is null.
                object value = values.FirstOrDefault(p => string.Equals(p.Key, field.Name, StringComparison.OrdinalIgnoreCase)).Value;
                if (value == null) continue;
                try { field.SetValue(message, Convert(value, field.FieldType)); }
                catch { /* a value of the wrong shape leaves the field unset */ }
            }
            return message;
        }

        private static object Convert(object value, Type type)
        {
            if (type == typeof(string)) return value is string ? value : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            // Each element becomes its string form, and null elements stay null.
            if (type == typeof(string[])) return ((IEnumerable)value).Cast<object>().Select(v => v?.ToString()).ToArray();
            if (type == typeof(Dictionary<string, string>))
                return ((IDictionary<string, object>)value).ToDictionary(p => p.Key, p => p.Value?.ToString());
            // JSON numbers arrive as int, long or decimal. ChangeType narrows them and throws on
            // overflow, which leaves the field unset.
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the first letter changes: "ApiVersion" becomes "apiVersion".
        /// </summary>
        private static string CamelCase(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
