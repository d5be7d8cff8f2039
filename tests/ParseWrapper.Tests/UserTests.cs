/*
 * These tests check ParseUserWrapper's sign-up, login, cloud save and two user lookups against the
 * backend. Usernames equal the ids passed in. serverCopy queries by username, so a test reads the
 * stored user rather than the local current one. Lookup results are sorted before comparing
 * because their order is not fixed.
 */
using System.Collections.Generic;
using System.Linq;
using Parse;
using ParseWrapper;
using Xunit;

public class UserTests
{
	static ParseUser serverCopy(string user_id) {
		return Backend.Wait(ParseUser.Query.WhereEqualTo("username", user_id).FindAsync()).Single();
	}

	[Fact]
	public void SignUpSucceedsForANewAndForATakenName() {
		string user_id = Backend.NewId("player");
		var users = new ParseUserWrapper();
		Backend.Run(users.signUpUser(user_id));
		Assert.True(users.SignUpSuccess);
		// Signing up a name that already exists still reports success.
		Backend.Run(users.signUpUser(user_id));
		Assert.True(users.SignUpSuccess);
	}

	[Fact]
	public void LoginMakesThePlayerCurrentAndAnEmptyIdSendsNothing() {
		string user_id = Backend.NewId("player");
		var users = new ParseUserWrapper();
		Backend.Run(users.signUpUser(user_id));
		Backend.Run(users.loginUser(user_id));
		Assert.True(users.LoginSuccess);
		ParseUser player = ParseUser.CurrentUser;
		Assert.Equal(user_id, player.Get<string>("username"));

		// An empty id leaves LoginSuccess false and keeps the same CurrentUser instance.
		Backend.Run(users.loginUser(""));
		Assert.False(users.LoginSuccess);
		Assert.Same(player, ParseUser.CurrentUser);
	}

	[Fact]
	public void SaveViaCloudStoresTheCurrentPlayersFields() {
		string user_id = Backend.LogInNewPlayer();
		// The fields are set on the local current user and only reach the server through
		// saveParseUserViaCloud. serverCopy then reads them back from the server.
		ParseUser.CurrentUser["displayName"] = "John Smith";
		ParseUser.CurrentUser["platformID"] = "platform_" + user_id;
		ParseUser.CurrentUser["facebookID"] = "fb_" + user_id;
		Backend.Run(new ParseUserWrapper().saveParseUserViaCloud());

		ParseUser stored = serverCopy(user_id);
		Assert.Equal("John Smith", stored.Get<string>("displayName"));
		Assert.Equal("platform_" + user_id, stored.Get<string>("platformID"));
		Assert.Equal("fb_" + user_id, stored.Get<string>("facebookID"));
	}

	[Fact]
	public void FacebookFriendsAreExactlyThePlayersWithListedIds() {
		var facebook_ids = new List<string>();
		var players = new List<string>();
		for (int i = 0; i < 3; i++) {
			// Each loop logs in a new player first, so the cloud save stores that player's
			// facebookID.
			players.Add(Backend.LogInNewPlayer());
			facebook_ids.Add("fb_" + players[i]);
			ParseUser.CurrentUser["facebookID"] = facebook_ids[i];
			Backend.Run(new ParseUserWrapper().saveParseUserViaCloud());
		}

		var users = new ParseUserWrapper();
		// The list includes a new id that no player holds. The result is exactly players 0 and 2.
		Backend.Run(users.checkFacebookFriends(new List<string> { facebook_ids[0], facebook_ids[2], Backend.NewId("fb") }));
		Assert.True(users.FriendsCheckSuccess);
		Assert.Equal(new[] { players[0], players[2] }.OrderBy(id => id), users.ParseFriends.Select(friend => friend.Get<string>("username")).OrderBy(id => id));
	}

	[Fact]
	public void UnknownPlayersAreFoundByUsernameAndAnEmptyListSendsNothing() {
		string first = Backend.LogInNewPlayer();
		string second = Backend.LogInNewPlayer();
		var users = new ParseUserWrapper();
		Backend.Run(users.getUnknownPlayers(new List<string> { first, second }));
		Assert.True(users.FriendsCheckSuccess);
		Assert.Equal(new[] { first, second }.OrderBy(id => id), users.ParseFriends.Select(friend => friend.Get<string>("username")).OrderBy(id => id));

		// An empty list sets FriendsCheckSuccess false and ParseFriends null, even though the
		// previous call on this wrapper had filled them.
		Backend.Run(users.getUnknownPlayers(new List<string>()));
		Assert.False(users.FriendsCheckSuccess);
		Assert.Null(users.ParseFriends);
	}
}
