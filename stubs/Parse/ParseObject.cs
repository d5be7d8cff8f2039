// Part of the Parse client replacement (see ParseClient.cs): one row of a class on the backend.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Parse
{
	public class ParseObject
	{
		private readonly Dictionary<string, object> data_ = new Dictionary<string, object>();
		private readonly HashSet<string> changed_keys_ = new HashSet<string>();
		private bool fetched_ = true;

		public string ClassName { get; }
		public string ObjectId { get; private set; }
		public DateTime? UpdatedAt { get; private set; }

		public ParseObject(string class_name) {
			ClassName = class_name;
		}

		public static ParseQuery<ParseObject> GetQuery(string class_name) {
			return new ParseQuery<ParseObject>(class_name);
		}

		/// <summary>
		/// Saves one object after another, in the list's order.
		/// </summary>
		public static async Task SaveAllAsync<T>(IEnumerable<T> objects) where T : ParseObject {
			// Each object is saved with its own request here. The Parse SDK's SaveAllAsync sends
			// them as one batch instead.
			foreach (T obj in objects) {
				await obj.SaveAsync();
			}
		}

		public object this[string key] {
			get { return data_[key]; }
			set {
				data_[key] = value;
				changed_keys_.Add(key);
			}
		}

		public bool ContainsKey(string key) {
			return data_.ContainsKey(key);
		}

		public T Get<T>(string key) {
			object value = data_[key];
			return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Saves first any new object that this one points to, then sends only the changed keys.
		/// </summary>
		public async Task SaveAsync() {
			foreach (object value in data_.Values.ToList()) {
				if (value is ParseObject pointee && pointee.ObjectId == null) {
					await pointee.SaveAsync();
				}
			}
			var changes = changed_keys_.ToDictionary(key => key, key => ParseClient.Encode(data_[key]));
			if (ObjectId == null) {
				merge(await ParseClient.RequestAsync(HttpMethod.Post, ParseClient.ClassPath(ClassName), changes));
			}
			else if (changes.Count > 0) {
				merge(await ParseClient.RequestAsync(HttpMethod.Put, ParseClient.ClassPath(ClassName) + "/" + ObjectId, changes));
			}
			changed_keys_.Clear();
		}

		public Task DeleteAsync() {
			return ParseClient.RequestAsync(HttpMethod.Delete, ParseClient.ClassPath(ClassName) + "/" + ObjectId);
		}

		public Task<ParseObject> FetchIfNeededAsync() {
			return FetchIfNeededAsync<ParseObject>();
		}

		/// <summary>
		/// Loads the fields of a pointer that came back without them.
		/// </summary>
		public async Task<T> FetchIfNeededAsync<T>() where T : ParseObject {
			if (!fetched_) {
				merge(await ParseClient.RequestAsync(HttpMethod.Get, ParseClient.ClassPath(ClassName) + "/" + ObjectId));
				fetched_ = true;
			}
			return (T)this;
		}

		internal static ParseObject FromJson(string class_name, JsonElement json, bool fetched) {
			ParseObject obj = (class_name == "_User") ? new ParseUser() : new ParseObject(class_name);
			obj.fetched_ = fetched;
			obj.merge(json);
			return obj;
		}

		private void merge(JsonElement json) {
			foreach (JsonProperty property in json.EnumerateObject()) {
				switch (property.Name) {
					case "__type":
					case "className":
						break;
					case "objectId":
						ObjectId = property.Value.GetString();
						break;
					case "createdAt":
						// This stub has no CreatedAt property, unlike the Parse SDK's ParseObject.
						// Here createdAt only fills UpdatedAt while it is still null, and an
						// updatedAt in the same reply overwrites it.
						UpdatedAt = UpdatedAt ?? ParseClient.DecodeDate(property.Value);
						break;
					case "updatedAt":
						UpdatedAt = ParseClient.DecodeDate(property.Value);
						break;
					default:
						data_[property.Name] = ParseClient.Decode(property.Value);
						break;
				}
			}
		}
	}
}
