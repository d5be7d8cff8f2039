// Part of the Parse client replacement (see ParseClient.cs): a player of the _User class.
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Parse
{
	public class ParseUser : ParseObject
	{
		public ParseUser() : base("_User") {
		}

		/// <summary>
		/// The player of the last LogInAsync; its session token goes with every request.
		/// </summary>
		public static ParseUser CurrentUser { get; private set; }

		public static ParseQuery<ParseUser> Query {
			get { return new ParseQuery<ParseUser>("_User"); }
		}

		internal string SessionToken {
			get { return ContainsKey("sessionToken") ? Get<string>("sessionToken") : null; }
		}

		public static async Task<ParseUser> LogInAsync(string username, string password) {
			var credentials = new Dictionary<string, object> { { "username", username }, { "password", password } };
			JsonElement json = await ParseClient.RequestAsync(HttpMethod.Post, "login", credentials);
			CurrentUser = (ParseUser)FromJson("_User", json, true);
			return CurrentUser;
		}
	}
}
