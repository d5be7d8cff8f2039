// Part of the Parse client replacement (see ParseClient.cs): a query of one class, sent as the
// where, order, include, skip and limit arguments of Parse's REST protocol.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Parse
{
	public class ParseQuery<T> where T : ParseObject
	{
		private readonly string class_name_;
		private readonly Dictionary<string, object> where_ = new Dictionary<string, object>();
		private readonly List<string> includes_ = new List<string>();
		private string order_;
		private int skip_;
		private int limit_ = -1;

		public ParseQuery(string class_name) {
			class_name_ = class_name;
		}

		/// <summary>
		/// Every builder method in this stub changes this query and returns the same instance. The
		/// Parse SDK's query methods leave the query unchanged and return a new one. So a query
		/// object shared here gathers every condition added to it.
		/// </summary>
		public ParseQuery<T> WhereEqualTo(string key, object value) {
			where_[key] = ParseClient.Encode(value);
			return this;
		}

		public ParseQuery<T> WhereContainedIn<TIn>(string key, IEnumerable<TIn> values) {
			return where(key, "$in", values);
		}

		public ParseQuery<T> WhereExists(string key) {
			return where(key, "$exists", true);
		}

		public ParseQuery<T> WhereLessThanOrEqualTo(string key, object value) {
			return where(key, "$lte", value);
		}

		public ParseQuery<T> WhereGreaterThanOrEqualTo(string key, object value) {
			return where(key, "$gte", value);
		}

		public ParseQuery<T> Include(string key) {
			includes_.Add(key);
			return this;
		}

		public ParseQuery<T> OrderBy(string key) {
			order_ = key;
			return this;
		}

		public ParseQuery<T> OrderByDescending(string key) {
			order_ = "-" + key;
			return this;
		}

		public ParseQuery<T> Skip(int count) {
			skip_ = count;
			return this;
		}

		public ParseQuery<T> Limit(int count) {
			limit_ = count;
			return this;
		}

		public async Task<IEnumerable<T>> FindAsync() {
			JsonElement json = await ParseClient.RequestAsync(HttpMethod.Get, path(false));
			return json.GetProperty("results").EnumerateArray().Select(row => (T)ParseObject.FromJson(class_name_, row, true)).ToList();
		}

		public async Task<int> CountAsync() {
			JsonElement json = await ParseClient.RequestAsync(HttpMethod.Get, path(true));
			return json.GetProperty("count").GetInt32();
		}

		public async Task<T> GetAsync(string object_id) {
			JsonElement json = await ParseClient.RequestAsync(HttpMethod.Get, ParseClient.ClassPath(class_name_) + "/" + object_id);
			return (T)ParseObject.FromJson(class_name_, json, true);
		}

		private ParseQuery<T> where(string key, string condition, object value) {
			where_[key] = new Dictionary<string, object> { { condition, ParseClient.Encode(value) } };
			return this;
		}

		private string path(bool count) {
			var arguments = new Dictionary<string, string> { { "where", JsonSerializer.Serialize(where_) } };
			if (order_ != null) arguments["order"] = order_;
			if (includes_.Count > 0) arguments["include"] = string.Join(",", includes_);
			if (skip_ > 0) arguments["skip"] = skip_.ToString();
			if (count) {
				arguments["count"] = "1";
				arguments["limit"] = "0";
			}
			else if (limit_ >= 0) {
				arguments["limit"] = limit_.ToString();
			}
			return ParseClient.ClassPath(class_name_) + "?" + string.Join("&", arguments.Select(pair => pair.Key + "=" + System.Uri.EscapeDataString(pair.Value)));
		}
	}
}
