// The game's part, in short: signs a player up, uploads a score and shows the board's first page.
// Usage: USER_ID "DISPLAY NAME" SCORE, against the backend that stubs/parse-server/start.sh starts.
using System;
using Parse;
using ParseWrapper;
using UnityEngine;

// Exit code 2 marks bad arguments, including a score that int.TryParse rejects. Code 1 marks a
// failed login or a failed request. Code 0 means full success.
if (args.Length != 3 || !int.TryParse(args[2], out int score)) {
	Console.Error.WriteLine("usage: dotnet run --project example -- USER_ID \"DISPLAY NAME\" SCORE");
	return 2;
}
string user_id = args[0];

ParseClient.Initialize();
var host = new MonoBehaviour();

var users = new ParseUserWrapper();
// Each result flag is read straight after StartCoroutine returns, so these steps rely on the
// coroutine having run to its end by then. For a new id, sign-up has to come before login.
host.StartCoroutine(users.signUpUser(user_id));
host.StartCoroutine(users.loginUser(user_id));
if (!users.LoginSuccess) {
	Console.Error.WriteLine("could not log in " + user_id);
	return 1;
}
// This sets the name on the local current user only. The cloud save on the next line is what
// stores it on the backend.
ParseUser.CurrentUser["displayName"] = args[1];
host.StartCoroutine(users.saveParseUserViaCloud());

var upload_desc = new LeaderboardDataPusher.UploadDescription(1) {
	lb_name_ = "Leaderboard", metadata_location_ = "LeaderboardGhosts", userid_ = user_id, score_ = score,
	uploaded_metadata_ = new byte[] { 1, 2, 3, 4 }
};
var pusher = new LeaderboardDataPusher(upload_desc, true) { coroutine_starter_ = host };
host.StartCoroutine(pusher.ExecuteUploadScoreAsync());
// UserRank is printed straight after the upload, so it shows whatever the pusher holds once the
// upload coroutine returns.
Console.WriteLine("uploaded " + score + ": rank " + pusher.UserRank);

var download_desc = new LeaderboardDataLoader.DownloadDescription(1, "Leaderboard", "LeaderboardGhosts", user_id);
var loader = new LeaderboardDataLoader(download_desc) { coroutine_starter_ = host };
host.StartCoroutine(loader.ExecuteGetGlobalScoresAsync(0));
foreach (LeaderboardScore entry in loader.Scores) {
	Console.WriteLine(entry.Rank + ". " + entry.Username + " " + entry.Score);
}
// UserScore may be null, so it is checked before its fields are used.
if (loader.UserScore != null) {
	Console.WriteLine("you: " + loader.UserScore.Rank + ". " + loader.UserScore.Username + " " + loader.UserScore.Score);
}
return (pusher.Succeeded && loader.Succeeded) ? 0 : 1;
