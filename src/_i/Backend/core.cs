using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace _i.Backend
{
internal sealed class ApiError : Exception {
	internal readonly int	Status;
	internal readonly string Code;
	internal readonly int	RetrySeconds;
	internal readonly int	RetryAfterSeconds;
	internal string Endpoint = "";
	internal string MinimumVersion = "";
	/// <summary>
	/// Example clamps: retry 0 gives RetrySeconds 2 and RetryAfterSeconds 1. Retry 7200 gives 120
	/// and 3600.
	/// </summary>
	internal ApiError(int status, string code, string message, int retry = 5)
		: base(message) {
		Status	= status;
		Code	= code;
		RetrySeconds = Math.Max(2, Math.Min(120, retry));
		// Login cooldowns use their own range (1 second to 1 hour).
		RetryAfterSeconds = Math.Max(1, Math.Min(3600, retry));
	}
}

// ============================================================ //
//   Minimal JSON bridge (self-contained)
// ============================================================ //
// Wrapper around the framework serializer. Every consumer sees the same
// simple Dictionary/List/object shape; parser limits are explicit.
internal static class Json {
	internal static string Encode(object value) {
		JavaScriptSerializer serializer = new JavaScriptSerializer();
		return serializer.Serialize(value);
	}

	internal static Dictionary<string, object> Read(string json) {
		JavaScriptSerializer serializer = new JavaScriptSerializer();
		// Replies longer than 65536 characters or nested deeper than 20 levels make Deserialize
		// throw.
		serializer.MaxJsonLength		= 65536;
		serializer.RecursionLimit		= 20;
		return serializer.Deserialize<Dictionary<string, object>>(json);
	}
	/// <summary>
	/// Never returns null, so callers can test Length directly. Non-string values are converted
	/// with the invariant culture, so 1.5 becomes "1.5".
	/// </summary>
	internal static string Text(Dictionary<string, object> d, string key) {
		if(!d.ContainsKey(key) || d[key] == null) return "";
		return Convert.ToString(d[key], CultureInfo.InvariantCulture);
	}
	// Strict on purpose: only a real JSON true counts as yes.
	internal static bool Yes(Dictionary<string, object> d, string key) {
		return d.ContainsKey(key) && d[key] is bool && (bool)d[key];
	}
	/// <summary>
	/// Null when the key is missing or its value is not a JSON object.
	/// </summary>
	internal static Dictionary<string, object> Object(Dictionary<string, object> d, string key) {
		if(!d.ContainsKey(key)) return null;
		return d[key] as Dictionary<string, object>;
	}
	// JSON numbers may come back as int, long or decimal; read them all as
	// double.
	internal static double Number(Dictionary<string, object> d, string key) {
		// A missing or null value reads as 0. A non-numeric string throws.
		if(!d.ContainsKey(key) || d[key] == null) return 0;
		return Convert.ToDouble(d[key], CultureInfo.InvariantCulture);
	}
}
}
