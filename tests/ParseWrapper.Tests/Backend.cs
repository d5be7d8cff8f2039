using System;
using System.Collections;
using System.Threading.Tasks;
using Parse;
using ParseWrapper;
using UnityEngine;
using Xunit;

// ParseUser.CurrentUser is one for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The game's part: the Parse client pointed at the local backend and a MonoBehaviour that runs
/// the library's coroutines. Ids are new on every run, so runs against one database don't meet.
/// </summary>
static class Backend
{
	public static readonly MonoBehaviour host_ = new MonoBehaviour();

	static Backend() {
		ParseClient.Initialize();
	}

	public static string NewId(string name) {
		return name + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
	}

	public static void Run(IEnumerator routine) {
		host_.StartCoroutine(routine);
	}

	public static T Wait<T>(Task<T> task) {
		return task.GetAwaiter().GetResult();
	}

	/// <summary>
	/// Signs up and logs in a new player, with a displayName saved through the cloud when one is
	/// given.
	/// </summary>
	public static string LogInNewPlayer(string display_name = null) {
		string user_id = NewId("player");
		var users = new ParseUserWrapper();
		Run(users.signUpUser(user_id));
		Run(users.loginUser(user_id));
		Assert.True(users.LoginSuccess);
		if (display_name != null) {
			ParseUser.CurrentUser["displayName"] = display_name;
			Run(users.saveParseUserViaCloud());
		}
		return user_id;
	}
}
