/*
 * Runs Parse user operations as Unity coroutines. Each public method starts an asynchronous Parse
 * task, yields null every frame until the task completes, and then records the outcome in a flag
 * or result field that callers poll once the coroutine ends. Each method resets its flag to false
 * at the start, so the value is only meaningful after the coroutine has finished. The expected
 * order is to sign up through a cloud function, log in with the same name, and then save profile
 * fields through another cloud function. The two user lookups write to the same success flag and
 * user list, so only one of them should run at a time.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Parse;
using System.Threading.Tasks;

namespace ParseWrapper {

public class ParseUserWrapper
{
	public bool SignUpSuccess {get {return signup_success_;}}
	private bool signup_success_ = false;
	
	public bool LoginSuccess {get {return login_success_;}}
	private bool login_success_ = false;
	
	public bool SaveInProgress {get {return save_in_progress_;}}
	private bool save_in_progress_ = false;
	
	public bool FriendsCheckSuccess {get {return friends_check_success_;}}
	private bool friends_check_success_ = false;
	
	public IEnumerable<ParseUser> ParseFriends {get {return parse_friends_;}}
	private IEnumerable<ParseUser> parse_friends_ = null;
	
	/// <summary>
	/// Result code that the sign-up cloud function may return when the name already exists;
	/// signUpUser counts it as success.
	/// </summary>
	private const long USERNAME_TAKEN_CODE = 202;
	
	public IEnumerator signUpUser(string user_id) {
		StaticDbg.__LOG("signUpUser " + user_id);
		signup_success_ = false;
		
		Task<IDictionary<string, object>> task = null;
		try {
			IDictionary<string, object> json = new Dictionary<string, object>() {
				{"username", user_id}
			};
			// A synchronous throw here leaves task null, so the coroutine ends with
			// signup_success_ false.
			task = ParseCloud.CallFunctionAsync<IDictionary<string, object>>("signUpUser", json);
		}
		catch(System.Exception e) {
			StaticDbg.__LOG("Exception: Failed to sign into Parse " +e);
		}
		if(task != null) {
			while(!task.IsCompleted) yield return null;
			
			signup_success_ = !task.IsFaulted;
			StaticDbg.__LOG("signup_success_ finished " +signup_success_);
			if(!signup_success_) {
				StaticDbg.__LOG("Exception: Failed to sign up to Parse " +task.Exception);
			}
			else {
				var result = task.Result;
				if(result != null) {
					object code = null;
					try {
						// A returned "success" key, or a code of 202, ends the coroutine with
						// signup_success_ still true. If the boxed code is not a long, the cast
						// throws, the catch logs it, and the result is failure.
						if(result.ContainsKey("success") || (result.TryGetValue("code", out code) && code != null && (long)code == USERNAME_TAKEN_CODE)) {
							yield break;
						}
						else if(code != null) {
							signup_success_ = false;
							StaticDbg.__LOG("Failed to sign up to Parse. Code " +code);
						}
					}
					catch(System.Exception e) {
						StaticDbg.__LOG("Failed to sign up to Parse. Ex: " +e);
					}
					// Any non-null result that did not break out above counts as failure,
					// including one with neither "success" nor "code". A null result leaves the
					// flag true.
					signup_success_ = false;
				}
				StaticDbg.__LOG("signup_success_2 " +signup_success_);
			}
		}
	}
	
	public IEnumerator loginUser(string user_id) {
		StaticDbg.__LOG("loginUser " +user_id);
		login_success_ = false;
		
		Task task = null;
		// An empty id skips the login, so login_success_ stays false.
		if(user_id != "") {
			try {
				// Every user logs in with the same fixed password, with the user id as the name.
				task = ParseUser.LogInAsync(user_id, "NoPassSet");
			}
			catch(System.Exception e) {
				StaticDbg.__LOG("Exception: Failed to login into Parse " +e);
			}
		}
		if(task != null) {
			while(!task.IsCompleted) yield return null;
			
			if(task.Exception != null) {
				StaticDbg.__LOG("Exception: Failed to login into Parse " +task.Exception);
			}
			else {
				login_success_ = !task.IsFaulted;
				StaticDbg.__LOG("login task finished " +login_success_);
			}
		}
	}
	
	public IEnumerator saveParseUserViaCloud() {
		StaticDbg.__LOG("saveParseUserViaCloud");
		// Expects a current user to exist, as after a successful loginUser.
		ParseUser user = ParseUser.CurrentUser;
		
		// Only the profile fields that are present on the user are sent.
		IDictionary<string, object> json = new Dictionary<string, object>();
		if(user.ContainsKey("displayName")) {
			json["displayName"] = user.Get<string>("displayName");
		}
		if(user.ContainsKey("platformID")) {
			json["platformID"] = user.Get<string>("platformID");
		}
		if(user.ContainsKey("facebookID")) {
			json["facebookID"] = user.Get<string>("facebookID");
		}
		Task<IDictionary<string, object>> task = ParseCloud.CallFunctionAsync<IDictionary<string, object>>("saveUser", json);
		if(task != null) {
			StaticDbg.__LOG("saveParseUser2");
			// Callers can poll SaveInProgress while the cloud call is pending. The outcome is only
			// logged and is not stored.
			save_in_progress_ = true;
			while(!task.IsCompleted) yield return null;
			save_in_progress_ = false;
			if(task.IsFaulted) {
				StaticDbg.__LOG("Couldn't save playerobject. Ex: " +task.Exception);
			}
			else {
				IDictionary<string, object> result = task.Result;
				if(result != null) {
					if(result.ContainsKey("success")) {
						StaticDbg.__LOG("saveParseUserViaCloud success");
					}
					else if(result.ContainsKey("code")) {
						StaticDbg.__LOG("saveParseUserViaCloud failed with error code");
						object code;
						if(result.TryGetValue("code", out code)) StaticDbg.__LOG("error code " +(long)code);
						object message;
						if(result.TryGetValue("message", out message)) StaticDbg.__LOG("error message " +message);
					}
					else {
						StaticDbg.__LOG("saveParseUserViaCloud failed without error code");
					}
				}
			}
		}
	}
	
	public IEnumerator checkFacebookFriends(List<string> friend_ids) {
		friends_check_success_ = false;
		parse_friends_ = null;
		StaticDbg.__LOG("checkFacebookFriends " +friend_ids.Count);
		// Finds users whose facebookID is in the given list. The result replaces ParseFriends.
		ParseQuery<ParseUser> find_friends_with_parse_id = ParseUser.Query.WhereContainedIn("facebookID", friend_ids);
		var task = find_friends_with_parse_id.FindAsync();
		while(!task.IsCompleted) yield return null;
		if(task.IsFaulted) {
			StaticDbg.__LOG("Couldn't filter friends. Ex: " +task.Exception);
		}
		else {
			StaticDbg.__LOG("checkFacebookFriends done");
			friends_check_success_ = true;
			parse_friends_ = task.Result;
		}
	}
	
	public IEnumerator getUnknownPlayers(List<string> unknown_players) {
		friends_check_success_ = false;
		parse_friends_ = null;
		// An empty list runs no query, so FriendsCheckSuccess stays false and ParseFriends stays
		// null.
		if(unknown_players.Count > 0) {
			ParseQuery<ParseUser> find_players_with_parse_id = ParseUser.Query.WhereContainedIn("username", unknown_players);
			var task = find_players_with_parse_id.FindAsync();
			while(!task.IsCompleted) yield return null;
			friends_check_success_ = !task.IsFaulted;
			if(friends_check_success_) {
				parse_friends_ = task.Result;
			}
		}
	}
}

}
