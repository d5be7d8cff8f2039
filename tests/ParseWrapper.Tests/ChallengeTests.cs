/*
 * These tests drive challenge creation, download, result reports, hiding and deletion against the
 * backend that ParseClient talks to. Each test uses new ids from Backend.NewId and checks what a
 * later download returns. newChallenge and upload create a challenge and fail the test unless the
 * pusher succeeds. download returns the loader's list for one user. Reports, hiding and deletion
 * all work on a FullObject taken from an earlier download, so a challenge has to be uploaded and
 * downloaded first. Each coroutine runs through Backend.Run before its flags are asserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Parse;
using ParseWrapper;
using Xunit;

public class ChallengeTests
{
	/// <summary>
	/// The bytes include 0 and 255, the two ends of a byte. GhostDownloadHoldsTheUploadedBytes
	/// compares them exactly after the round trip.
	/// </summary>
	static readonly byte[] GHOST = { 7, 0, 255, 42 };

	static ChallengeDataPusher newChallenge(string challenger, string challengee, byte[] ghost) {
		// Only newChallenge passes true here. report and the ghost download pass false and supply
		// an existing challenge_obj_ instead.
		var challenge_desc = new ChallengeUploadDescription(true);
		challenge_desc.SetChallengeData(challenger, challengee);
		challenge_desc.track_ = 3;
		challenge_desc.vehicle_ = 5;
		challenge_desc.metadata_ = ghost;
		// REPORT_CHALLENGE creates the challenge, with track 3 and vehicle 5. Later tests assert
		// those two numbers on the downloaded rows.
		return new ChallengeDataPusher(ChallengeDataPusher.ReportType.REPORT_CHALLENGE, challenge_desc) { coroutine_starter_ = Backend.host_ };
	}

	static void upload(ChallengeDataPusher pusher) {
		Backend.Run(pusher.ExecuteUpdateChallengeAsync());
		Assert.True(pusher.Succeeded);
	}

	static List<ChallengeDescription> download(string user_id) {
		var loader = new ChallengeDataLoader(new ChallengeDownloadDescription(user_id)) { coroutine_starter_ = Backend.host_ };
		Backend.Run(loader.ExecuteDownloadChallengesAsync());
		Assert.True(loader.Succeeded);
		// This returns the loader's own challenges_ list as filled by the download.
		return loader.challenges_;
	}

	static void report(ChallengeDataPusher.ReportType type, string challenger, ChallengeDescription challenge) {
		var challenge_desc = new ChallengeUploadDescription(false);
		// The challengee comes from the downloaded row. Only the challenger's id comes from the
		// caller.
		challenge_desc.SetChallengeData(challenger, challenge.Challengee);
		challenge_desc.challenge_obj_ = challenge.FullObject;
		upload(new ChallengeDataPusher(type, challenge_desc) { coroutine_starter_ = Backend.host_ });
	}

	static bool isGone(ParseObject obj) {
		// ContinueWith turns a faulted GetAsync into true instead of throwing, and .Result blocks
		// until the fetch ends. Any failed fetch counts as gone.
		return ParseObject.GetQuery(obj.ClassName).GetAsync(obj.ObjectId).ContinueWith(t => t.IsFaulted).Result;
	}

	[Fact]
	public void ACreatedChallengeIsFoundByItsChallengee() {
		string challenger = Backend.NewId("challenger"), challengee = Backend.NewId("challengee");
		upload(newChallenge(challenger, challengee, GHOST));

		// Single also checks that exactly one challenge reached the new challengee id.
		ChallengeDescription found = download(challengee).Single();
		Assert.Equal(3, found.Track);
		Assert.Equal(5, found.Vehicle);
		Assert.Equal(challenger, found.Challenger);
		Assert.Equal(challengee, found.Challengee);
	}

	[Fact]
	public void ResultsAreCountedFromTheCreatorsSide() {
		string challenger = Backend.NewId("challenger"), challengee = Backend.NewId("challengee");
		upload(newChallenge(challenger, challengee, GHOST));

		// A REPORT_WIN sent with the challenger's id leaves Wins 0 and Losses 1 and makes the
		// challenge inactive. The REPORT_LOSS that follows is reported on that inactive row and
		// brings it to 1 and 1.
		report(ChallengeDataPusher.ReportType.REPORT_WIN, challenger, download(challengee).Single());
		ChallengeDescription after_win = download(challengee).Single();
		Assert.Equal(0, after_win.Wins);
		Assert.Equal(1, after_win.Losses);
		Assert.False(after_win.IsActive);

		report(ChallengeDataPusher.ReportType.REPORT_LOSS, challenger, after_win);
		ChallengeDescription after_loss = download(challengee).Single();
		Assert.Equal(1, after_loss.Wins);
		Assert.Equal(1, after_loss.Losses);
	}

	[Fact]
	public void UploadRules() {
		// The player is logged in because the stored user's createdChallenges count is checked at
		// the end.
		string player = Backend.LogInNewPlayer();
		string challengee = Backend.NewId("challengee"), other = Backend.NewId("other");

		ChallengeDataPusher without_ghost = newChallenge(player, challengee, null);
		Backend.Run(without_ghost.ExecuteUpdateChallengeAsync());
		// A challenge without a ghost is canceled rather than failed. It cannot be retried and
		// stores nothing for the challengee.
		Assert.True(without_ghost.Canceled);
		Assert.False(without_ghost.CanRetry());
		Assert.Empty(download(challengee));

		ChallengeDataPusher overridden = newChallenge(player, challengee, GHOST);
		// The override sends this challenge to other instead of challengee. So each id then holds
		// exactly one challenge. Two uploads succeeded, giving createdChallenges 2, while the
		// canceled one did not add to it.
		overridden.OverrideChallengee(other);
		upload(overridden);
		upload(newChallenge(player, challengee, GHOST));
		Assert.Single(download(other));
		Assert.Single(download(challengee));
		ParseUser stored = Backend.Wait(ParseUser.Query.WhereEqualTo("username", player).FindAsync()).Single();
		Assert.Equal(2, stored.Get<int>("createdChallenges"));
	}

	[Fact]
	public void DownloadHoldsTheRowsOfBothSides() {
		string player = Backend.NewId("player"), rival = Backend.NewId("rival");
		upload(newChallenge(player, rival, GHOST));
		upload(newChallenge(rival, player, GHOST));

		// The player's download holds both the row they created and the row where they are the
		// challengee. OwnChallenge tells the two apart.
		List<ChallengeDescription> challenges = download(player);
		Assert.Equal(2, challenges.Count);
		ChallengeDescription own = challenges.Single(c => c.OwnChallenge);
		Assert.Equal(rival, own.Challengee);
		Assert.Equal(player, challenges.Single(c => !c.OwnChallenge).Challengee);
		Assert.All(challenges, c => Assert.True(c.IsVisible && c.IsActive && c.Wins == 0 && c.Losses == 0 && c.Track == 3 && c.Vehicle == 5));
	}

	[Fact]
	public void GhostDownloadHoldsTheUploadedBytes() {
		string challenger = Backend.NewId("challenger"), challengee = Backend.NewId("challengee");
		upload(newChallenge(challenger, challengee, GHOST));

		// The metadata download fills metadata_obj_ on the description passed in. Its Data field
		// holds the ghost bytes.
		var challenge_desc = new ChallengeUploadDescription(false) { challenge_obj_ = download(challengee).Single().FullObject };
		var loader = new ChallengeDataLoader(new ChallengeDownloadDescription(challengee)) { coroutine_starter_ = Backend.host_ };
		Backend.Run(loader.ExecuteDownloadChallengeMetadataAsync(challenge_desc));
		Assert.True(loader.Succeeded);
		Assert.Equal(GHOST, challenge_desc.metadata_obj_.Get<byte[]>("Data"));

		var no_challenge = new ChallengeDataLoader(new ChallengeDownloadDescription(challengee)) { coroutine_starter_ = Backend.host_ };
		// A description with no challenge_obj_ cancels the metadata download, and it cannot be
		// retried.
		Backend.Run(no_challenge.ExecuteDownloadChallengeMetadataAsync(new ChallengeUploadDescription(false)));
		Assert.True(no_challenge.Canceled);
		Assert.False(no_challenge.CanRetry());
	}

	[Fact]
	public void HidingSetsTheStatusThatTheLoaderShows() {
		string creator = Backend.NewId("creator"), other = Backend.NewId("other");
		upload(newChallenge(creator, other, GHOST));
		upload(newChallenge(creator, other, GHOST));
		List<ChallengeDescription> challenges = download(creator);

		// The status is read straight from the Challenges row, not through the loader. The values
		// traced below are 1 when the creator hides, 2 when the other side hides, and 3 when the
		// creator hides a row the other side already hid.
		void hide(ChallengeDescription challenge, string hide_for, int status) {
			var deletion = new ChallengeDataDeletion(challenge.FullObject) { coroutine_starter_ = Backend.host_ };
			Backend.Run(deletion.ExecuteHideChallengeAsync(hide_for));
			Assert.True(deletion.Succeeded);
			Assert.Equal(status, Backend.Wait(ParseObject.GetQuery("Challenges").GetAsync(challenge.ChallengeID)).Get<int>("status"));
		}
		// Visibility is per side: a row one side has hidden still shows for the other until both
		// have hidden it.
		bool visible(string user_id, ChallengeDescription challenge) {
			return download(user_id).Single(c => c.ChallengeID == challenge.ChallengeID).IsVisible;
		}

		hide(challenges[0], creator, 1);
		Assert.False(visible(creator, challenges[0]));
		Assert.True(visible(other, challenges[0]));
		hide(challenges[1], other, 2);
		Assert.True(visible(creator, challenges[1]));
		Assert.False(visible(other, challenges[1]));
		hide(challenges[1], creator, 3);
		Assert.False(visible(creator, challenges[1]));
		Assert.False(visible(other, challenges[1]));
	}

	[Fact]
	public void DeleteRemovesTheChallengeAndItsGhost() {
		string challenger = Backend.NewId("challenger"), challengee = Backend.NewId("challengee");
		upload(newChallenge(challenger, challengee, GHOST));
		ParseObject challenge = download(challengee).Single().FullObject;
		// The Ghost pointer is read before deletion, so the test can later check that the ghost
		// row was removed too.
		ParseObject ghost = challenge.Get<ParseObject>("Ghost");

		var deletion = new ChallengeDataDeletion(challenge) { coroutine_starter_ = Backend.host_ };
		Backend.Run(deletion.ExecuteDeleteChallengeAsync());
		Assert.True(deletion.Succeeded);
		Assert.True(isGone(challenge));
		Assert.True(isGone(ghost));
	}

	[Fact]
	public void ARetryRunsTheFailedRequestAgain() {
		string player = Backend.NewId("player"), rival = Backend.NewId("rival");
		upload(newChallenge(player, rival, GHOST));
		upload(newChallenge(rival, player, GHOST));
		// This row has only createdBy and no Ghost pointer, yet its deletion is still expected to
		// succeed on the retry.
		var without_ghost = new ParseObject("Challenges");
		without_ghost["createdBy"] = player;
		without_ghost.SaveAsync().Wait();
		var deletion = new ChallengeDataDeletion(without_ghost) { coroutine_starter_ = Backend.host_ };
		ChallengeDescription shown = download(player).First();
		var hiding = new ChallengeDataDeletion(shown.FullObject) { coroutine_starter_ = Backend.host_ };
		var loader = new ChallengeDataLoader(new ChallengeDownloadDescription(player)) { coroutine_starter_ = Backend.host_ };

		// The first attempts go to a port where nothing listens.
		string server_url = Environment.GetEnvironmentVariable("PARSE_SERVER_URL");
		// The finally block restores the variable and initializes again even when an attempt
		// throws. Without it, the later requests and tests would stay on the unreachable address.
		try {
			Environment.SetEnvironmentVariable("PARSE_SERVER_URL", "http://127.0.0.1:1/parse");
			ParseClient.Initialize();
			Backend.Run(deletion.ExecuteDeleteChallengeAsync());
			Backend.Run(hiding.ExecuteHideChallengeAsync(player));
			Backend.Run(loader.ExecuteDownloadChallengesAsync());
		} finally {
			Environment.SetEnvironmentVariable("PARSE_SERVER_URL", server_url);
			ParseClient.Initialize();
		}
		// The failed attempts leave Succeeded false but CanRetry true. For the loader only
		// CanRetry is asserted at this point.
		Assert.False(deletion.Succeeded);
		Assert.False(hiding.Succeeded);
		Assert.True(deletion.CanRetry());
		Assert.True(hiding.CanRetry());
		Assert.True(loader.CanRetry());

		// The same objects are run again, which shows that a retry reuses the failed instance. The
		// deletion runs before the loader, so the ghostless row is already gone. That leaves the
		// loader with only the two uploaded challenges.
		Backend.Run(deletion.ExecuteDeleteChallengeAsync());
		Backend.Run(hiding.ExecuteHideChallengeAsync(player));
		Backend.Run(loader.ExecuteDownloadChallengesAsync());
		Assert.True(deletion.Succeeded);
		Assert.True(hiding.Succeeded);
		Assert.False(download(player).Single(c => c.ChallengeID == shown.ChallengeID).IsVisible);
		Assert.True(isGone(without_ghost));
		Assert.True(loader.Succeeded);
		Assert.Equal(2, loader.challenges_.Count);
	}
}
