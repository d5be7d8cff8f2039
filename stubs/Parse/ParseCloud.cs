// Part of the Parse client replacement (see ParseClient.cs): calls of the backend's cloud functions.
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Parse
{
	public static class ParseCloud
	{
		public static async Task<T> CallFunctionAsync<T>(string name, IDictionary<string, object> parameters) {
			JsonElement json = await ParseClient.RequestAsync(HttpMethod.Post, "functions/" + name, ParseClient.Encode(parameters));
			return (T)ParseClient.Decode(json.GetProperty("result"));
		}
	}
}
