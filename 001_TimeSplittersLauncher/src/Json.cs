/*
 * Helpers over JavaScriptSerializer with an 8 MiB input limit. String returns "" for a missing or
 * null key and formats numbers with the invariant culture. Flag is true only for a real boolean
 * true, so the string "true" reads as false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TimeSplitters.Launcher
{
	public static class Json
	{
		public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }; }
		public static Dictionary<string, object> Object(string text) { return Serializer().Deserialize<Dictionary<string, object>>(text); }
		public static string String(Dictionary<string, object> obj, string key) { object value; if (!obj.TryGetValue(key, out value) || value == null) return ""; return Convert.ToString(value, CultureInfo.InvariantCulture); }
		public static bool Flag(Dictionary<string, object> obj, string key) { object value; return obj.TryGetValue(key, out value) && value is bool && (bool)value; }
		public static string Encode(object value) { return Serializer().Serialize(value); }
	}
}
