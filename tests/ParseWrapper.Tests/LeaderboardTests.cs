/*
 * These tests upload scores and read leaderboards back through the pusher and loader classes.
 * GlobalBoard is an IClassFixture, so xUnit builds it once and every test in the class shares it.
 * Tests only read that shared board, and a test that writes makes its own board with
 * Backend.NewId. upload asserts success and returns the pusher, so a test can check the rank and
 * score it reports. Ghost bytes are stored in a separate class named after the board plus _Ghosts,
 * and the board rows point to them.
 */
using System.Collections.Generic;
using System.Linq;
using Parse;
using ParseWrapper;
using Xunit;

/// <summary>
/// One board of 23 rows, uploaded best first by one logged-in "John Smith" under the ids in
/// ids_: row i scores 10 * (i + 1), has stored rank i + 1 and a ghost of one byte i. Row 4 is
/// the player's own.
/// </summary>
public class GlobalBoard
{
	/// <summary>
	/// Field initializers run before the constructor body. So the board name and the logged-in
	/// player exist before the 23 uploads.
	/// </summary>
	public readonly string board_ = Backend.NewId("Board");
	public readonly string player_ = Backend.LogInNewPlayer("John Smith");
	public readonly List<string> ids_ = new List<string>();

	public GlobalBoard() {
		for (int i = 0; i < 23; i++) {
			ids_.Add(i == 4 ? player_ : player_ + "_" + i);
			LeaderboardTests.upload(board_, ids_[i], 10 * (i + 1), new[] { (byte)i });
		}
	}
}

public class LeaderboardTests : IClassFixture<GlobalBoard>
{
	private readonly GlobalBoard board_;

	public LeaderboardTests(GlobalBoard board) {
		board_ = board;
	}

	/// <summary>
	/// The prefix goes in front of the stored field names, for example lb_7_ gives lb_7_Score and
	/// lb_7_Ghost.
	/// </summary>
	internal static LeaderboardDataPusher upload(string board, string user_id, int score, byte[] ghost, string prefix = "") {
		var upload_desc = new LeaderboardDataPusher.UploadDescription(1);
		upload_desc.lb_name_ = board;
		upload_desc.metadata_location_ = board + "_Ghosts";
		upload_desc.userid_ = user_id;
		upload_desc.score_ = score;
		upload_desc.uploaded_metadata_ = ghost;
		upload_desc.upload_prefix_ = prefix;
		var pusher = new LeaderboardDataPusher(upload_desc, true) { coroutine_starter_ = Backend.host_ };
		Backend.Run(pusher.ExecuteUploadScoreAsync());
		Assert.True(pusher.Succeeded);
		return pusher;
	}

	LeaderboardDataLoader loader(LeaderboardDataLoader.DownloadDescription download_desc = null) {
		download_desc = download_desc ?? new LeaderboardDataLoader.DownloadDescription(1, board_.board_, board_.board_ + "_Ghosts", board_.player_);
		return new LeaderboardDataLoader(download_desc) { coroutine_starter_ = Backend.host_ };
	}

	static ParseObject row(string board, string user_id) {
		return Backend.Wait(ParseObject.GetQuery(board).WhereEqualTo("userID", user_id).FindAsync()).Single();
	}

	static byte[] ghostData(ParseObject row, string key) {
		// The ghost comes back as a pointer, so it is fetched before its Data bytes are read.
		return Backend.Wait(row.Get<ParseObject>(key).FetchIfNeededAsync()).Get<byte[]>("Data");
	}

	[Fact]
	public void UploadKeepsOneRowWithTheBestScoreAndItsGhost() {
		string board = Backend.NewId("Upload");
		string player = Backend.LogInNewPlayer("Ann Lee");
		upload(board, "first_" + player, 300, new byte[] { 9 });
		upload(board, "second_" + player, 450, new byte[] { 9 });

		// The player's 500 ranks third behind 300 and 450, since this board counts the lowest
		// score as best.
		Assert.Equal(3, upload(board, player, 500, new byte[] { 1 }).UserRank);
		ParseObject created = row(board, player);
		Assert.Equal(500, created.Get<int>("Score"));
		Assert.Equal(3, created.Get<int>("rank"));
		Assert.Equal(ParseUser.CurrentUser.ObjectId, created.Get<ParseObject>("userPtr").ObjectId);
		Assert.Equal(new byte[] { 1 }, ghostData(created, "Ghost"));

		// With 400 the player moves to second place. The same ghost row is rewritten with {2}
		// rather than a new one added, so the ghost class still holds 3 rows: two for the other
		// ids and one for the player.
		Assert.Equal(2, upload(board, player, 400, new byte[] { 2 }).UserRank);
		ParseObject better = row(board, player);
		Assert.Equal(400, better.Get<int>("Score"));
		Assert.Equal(created.Get<ParseObject>("Ghost").ObjectId, better.Get<ParseObject>("Ghost").ObjectId);
		Assert.Equal(new byte[] { 2 }, ghostData(better, "Ghost"));
		Assert.Equal(3, Backend.Wait(ParseObject.GetQuery(board + "_Ghosts").CountAsync()));

		// A worse 600 changes nothing on the row. The pusher reports the stored 400 and rank 2
		// instead.
		LeaderboardDataPusher worse = upload(board, player, 600, new byte[] { 3 });
		Assert.Equal(400, worse.UserScore);
		Assert.Equal(2, worse.UserRank);
		Assert.Equal(400, row(board, player).Get<int>("Score"));
		Assert.Equal(new byte[] { 2 }, ghostData(row(board, player), "Ghost"));

		// A prefixed upload writes only lb_7_Score and lb_7_Ghost, so the plain Score of 400 stays
		// as it was.
		upload(board, player, 70, new byte[] { 4 }, "lb_7_");
		ParseObject prefixed = row(board, player);
		Assert.Equal(70, prefixed.Get<int>("lb_7_Score"));
		Assert.Equal(400, prefixed.Get<int>("Score"));
		Assert.Equal(new byte[] { 4 }, ghostData(prefixed, "lb_7_Ghost"));
	}

	[Fact]
	public void GlobalPagesFollowTheBoardsOrderAndStoredRanks() {
		var download_desc = new LeaderboardDataLoader.DownloadDescription(1, board_.board_, board_.board_ + "_Ghosts", board_.player_) { score_compare_ = 0 };
		LeaderboardDataLoader page = loader(download_desc);
		Backend.Run(page.ExecuteGetGlobalScoresAsync(2));
		Assert.True(page.Succeeded);
		// The page from offset 2 covers board rows 2 to 21, with their stored ranks 3 to 22. The
		// player's row 4 is left out of Scores and returned as UserScore, with score 50 and rank
		// 5.
		int[] others = Enumerable.Range(2, 20).Where(i => i != 4).ToArray();
		Assert.Equal(others.Select(i => board_.ids_[i]), page.Scores.Select(s => s.UserID));
		Assert.Equal(others.Select(i => i + 1), page.Scores.Select(s => s.Rank));
		// The display name John Smith is shown as John S.
		Assert.All(page.Scores, s => Assert.Equal("John S.", s.Username));
		Assert.Equal(50, page.UserScore.Score);
		Assert.Equal(5, page.UserScore.Rank);
		Assert.Equal(new byte[] { 21 }, page.Scores.Last().MetadataBuffer);

		LeaderboardDataLoader last_page = loader();
		Backend.Run(last_page.ExecuteGetUserScoreAsync());
		// Offset 20 gives the last three rows, ranks 21 to 23. The UserScore set by the earlier
		// call keeps rank 5.
		Backend.Run(last_page.ExecuteGetGlobalScoresAsync(20));
		Assert.Equal(new[] { 21, 22, 23 }, last_page.Scores.Select(s => s.Rank));
		Assert.Equal(5, last_page.UserScore.Rank);

		// With highest-best order the first score is 230, which is row 22 at 10 * 23.
		var highest_best = new LeaderboardDataLoader.DownloadDescription(1, board_.board_, "", board_.player_) { sort_lowest_best_ = false };
		LeaderboardDataLoader descending = loader(highest_best);
		Backend.Run(descending.ExecuteGetGlobalScoresAsync(0));
		Assert.Equal(230, descending.Scores.First().Score);
		Assert.Equal(descending.Scores.Select(s => s.Score).OrderByDescending(score => score), descending.Scores.Select(s => s.Score));
	}

	[Fact]
	public void FriendsAreNumberedInTheBoardsOrder() {
		LeaderboardDataLoader friends = loader();
		// The friends are passed in the order 9, 2, 15 but come back in board order 2, 9, 15. They
		// are numbered 1 to 3 among themselves, not with their stored ranks 3, 10 and 16.
		Backend.Run(friends.ExecuteGetFriendScoresAsync(new List<string> { board_.ids_[9], board_.ids_[2], board_.ids_[15] }));
		Assert.True(friends.Succeeded);
		Assert.Equal(new[] { board_.ids_[2], board_.ids_[9], board_.ids_[15] }, friends.Scores.Select(s => s.UserID));
		Assert.Equal(new[] { 1, 2, 3 }, friends.Scores.Select(s => s.Rank));
	}

	[Fact]
	public void OwnScoreAndItsRank() {
		LeaderboardDataLoader own = loader();
		Backend.Run(own.ExecuteGetUserScoreAsync());
		Assert.True(own.Succeeded);
		Assert.Equal(50, own.UserScore.Score);

		LeaderboardDataLoader rank = loader();
		// Only the score 50 from the first call is passed on. The loader works out rank 5 for it.
		Backend.Run(rank.ExecuteGetUserRankAsync(new LeaderboardScore(board_.player_, "John Smith", -1, own.UserScore.Score, "")));
		Assert.True(rank.Succeeded);
		Assert.Equal(5, rank.UserScore.Rank);
	}

	[Fact]
	public void AQueryThatTheServerRefusesCancels() {
		// A sort field the server refuses ends in Canceled.
		var download_desc = new LeaderboardDataLoader.DownloadDescription(1, board_.board_, "", board_.player_) { field_to_sort_ = "no such " };
		LeaderboardDataLoader refused = loader(download_desc);
		Backend.Run(refused.ExecuteGetGlobalScoresAsync(0));
		Assert.True(refused.Canceled);
	}

	[Fact]
	public void SummaryRanksThePlayerAmongFriendsOnEachBoard() {
		string board = Backend.NewId("Summary");
		string player = Backend.LogInNewPlayer("Ann Lee");
		string[] friends = { player + "_1", player + "_2", player + "_3" };
		upload(board, friends[0], 100, null, "lb_7_");
		upload(board, friends[1], 200, null, "lb_7_");
		upload(board, player, 300, null, "lb_7_");
		// On lb_7_ the scores are 100, 200, 300 for the player and 500, so the friends rank 1, 2
		// and 4 and the player ranks 3. On lb_9_ the third friend has no row, leaving friends 1
		// and 2 and the player 3. Index 0 holds the lb_7_ results and index 1 the lb_9_ results.
		upload(board, friends[2], 500, null, "lb_7_");
		upload(board, friends[0], 100, null, "lb_9_");
		upload(board, friends[1], 200, null, "lb_9_");
		upload(board, player, 300, null, "lb_9_");

		LeaderboardDataLoader summary = loader(new LeaderboardDataLoader.DownloadDescription(new List<int> { 7, 9 }, board, "", player));
		Backend.Run(summary.ExecuteGetSummaryScoresAsync(friends.Append(player).ToList()));
		Assert.True(summary.Succeeded);
		Assert.Equal(friends, summary.SummaryFriendsData[0].Select(s => s.UserID));
		Assert.Equal(new[] { 1, 2, 4 }, summary.SummaryFriendsData[0].Select(s => s.Rank));
		Assert.Equal(3, summary.SummaryUserData[0].Rank);
		Assert.Equal(new[] { 1, 2 }, summary.SummaryFriendsData[1].Select(s => s.Rank));
		Assert.Equal(3, summary.SummaryUserData[1].Rank);
	}
}
