// A replacement of the Parse client SDK, written from this library's calls: not the SDK. A small
// client of Parse's REST protocol that hands every read and write on to the backend
// (stubs/parse-server by default).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Parse
{
	public static class ParseClient
	{
		private static HttpClient http_;

		/// <summary>
		/// Points the client at the backend that PARSE_SERVER_URL and PARSE_APPLICATION_ID name,
		/// by default the local one that stubs/parse-server/start.sh starts.
		/// </summary>
		public static void Initialize() {
			string server_url = Environment.GetEnvironmentVariable("PARSE_SERVER_URL") ?? "http://127.0.0.1:1337/parse";
			http_ = new HttpClient { BaseAddress = new Uri(server_url.TrimEnd('/') + "/") };
			http_.DefaultRequestHeaders.Add("X-Parse-Application-Id", Environment.GetEnvironmentVariable("PARSE_APPLICATION_ID") ?? "parsewrapper-local");
		}

		/// <summary>
		/// Sends one request as the logged-in player. A Parse error reply throws, so the
		/// caller's task ends faulted.
		/// </summary>
		internal static async Task<JsonElement> RequestAsync(HttpMethod method, string path, object body = null) {
			var request = new HttpRequestMessage(method, path);
			if (body != null) {
				request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
			}
			string session_token = ParseUser.CurrentUser?.SessionToken;
			if (session_token != null) {
				request.Headers.Add("X-Parse-Session-Token", session_token);
			}
			using HttpResponseMessage response = await http_.SendAsync(request);
			JsonElement json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
			if (!response.IsSuccessStatusCode) {
				throw new Exception("Parse error " + (json.TryGetProperty("code", out JsonElement code) ? code.GetInt32() : (int)response.StatusCode)
					+ ": " + (json.TryGetProperty("error", out JsonElement error) ? error.GetString() : response.ReasonPhrase));
			}
			return json;
		}

		internal static string ClassPath(string class_name) {
			return class_name == "_User" ? "users" : "classes/" + class_name;
		}

		internal static object Encode(object value) {
			switch (value) {
				case ParseObject obj:
					return new Dictionary<string, object> { { "__type", "Pointer" }, { "className", obj.ClassName }, { "objectId", obj.ObjectId } };
				case byte[] bytes:
					return new Dictionary<string, object> { { "__type", "Bytes" }, { "base64", Convert.ToBase64String(bytes) } };
				case string _:
					return value;
				case IDictionary<string, object> dict:
					return dict.ToDictionary(pair => pair.Key, pair => Encode(pair.Value));
				case IEnumerable list:
					return list.Cast<object>().Select(Encode).ToList();
				default:
					return value;
			}
		}

		/// <summary>
		/// Whole numbers come back as long, pointers and included objects as ParseObjects and Bytes
		/// as byte[].
		/// </summary>
		internal static object Decode(JsonElement json) {
			switch (json.ValueKind) {
				case JsonValueKind.String:
					return json.GetString();
				case JsonValueKind.Number:
					return json.TryGetInt64(out long whole) ? (object)whole : json.GetDouble();
				case JsonValueKind.True:
				case JsonValueKind.False:
					return json.GetBoolean();
				case JsonValueKind.Array:
					return json.EnumerateArray().Select(Decode).ToList();
				case JsonValueKind.Object:
					string type = json.TryGetProperty("__type", out JsonElement type_json) ? type_json.GetString() : "";
					switch (type) {
						case "Bytes":
							return Convert.FromBase64String(json.GetProperty("base64").GetString());
						case "Pointer":
						case "Object":
							return ParseObject.FromJson(json.GetProperty("className").GetString(), json, type == "Object");
					}
					return json.EnumerateObject().ToDictionary(property => property.Name, property => Decode(property.Value));
				default:
					return null;
			}
		}

		internal static DateTime DecodeDate(JsonElement iso) {
			return DateTime.Parse(iso.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}
	}
}
