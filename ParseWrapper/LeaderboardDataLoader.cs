/*
 * Downloads leaderboard rows from Parse as Unity coroutines and turns them into LeaderboardScore
 * objects with ranks. A caller builds a DownloadDescription, creates the loader, sets
 * coroutine_starter_, then starts one Execute coroutine. Each Execute coroutine builds a
 * ParseQuery, polls the task once per frame and passes the finished task to a processing step.
 * That step fills Scores, UserScore or the summary lists and sets status_. Callers poll status_
 * through Finished, Succeeded, Failed and Canceled, and the result lists are shared fields that
 * each fetch clears or overwrites.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Generic;
using Parse;
using UnityEngine;
using ParseWrapper;

namespace ParseWrapper
{
	/// <summary>
	/// Holds one download's settings, its progress state and its results; every Execute method
	/// reads download_desc_ and writes into the same fields.
	/// </summary>
	public class LeaderboardDataLoader
	{
		
		// Data providers
		private List<LeaderboardScore> scores_       = new List<LeaderboardScore>();
		/// <summary>
		/// Never holds the player's own row, because processDownloadData moves a row whose userID
		/// equals userid_ into user_score_ instead.
		/// </summary>
		public  List<LeaderboardScore> Scores { get { return scores_; } }

		/// <summary>
		/// Set by processDownloadData when the player's row appears, or taken from the argument of
		/// ExecuteGetUserRankAsync; Reset does not clear it.
		/// </summary>
		private LeaderboardScore user_score_ = null;
		public LeaderboardScore UserScore { get { return user_score_; } }

		/// <summary>
		/// One inner list per entry of lb_ids_, at the same index; SummaryUserData is parallel and
		/// holds null where the player has no score on that board.
		/// </summary>
		private List<List<LeaderboardScore>> summary_friends_data_ = new List<List<LeaderboardScore>>();
		public  List<List<LeaderboardScore>> SummaryFriendsData { get { return summary_friends_data_; } }

		private List<LeaderboardScore> summary_user_data_ = new List<LeaderboardScore>();
		public  List<LeaderboardScore> SummaryUserData { get { return summary_user_data_; } }

		private int leaderboard_id_;
		public int LeaderboardID { get { return leaderboard_id_; } }

		/// <summary>
		/// Stays -1 until a download returns a non-null result, then holds the count of accepted
		/// rows, the player's row included.
		/// </summary>
		private int lb_entries_ = -1;
		public  int Entries { get { return lb_entries_; } }
		private string entries_filter_ = "";
		public  string EntriesFilter { set { entries_filter_ = value; } }
		/// <summary>
		/// Page size used by the short-page rank rule and the rank estimate; global fetches set 20
		/// and the rank scan sets 100, while friend and user fetches keep whatever value is left.
		/// </summary>
		private int max_entries_ = -1;
		private List<string> friends_;
		private int times_tried_ = 0;
		
		public class DownloadDescription
		{
			/// <summary>
			/// Summary fetches build the score key "lb_&lt;id&gt;_Score" from each id here; the
			/// other fetches ignore this list.
			/// </summary>
			public List<int> lb_ids_         = new List<int>();
			public bool      sort_lowest_best_ = true;
			public bool      load_userscore_ = false;
			/// <summary>
			/// Chooses which row's replay link is kept: -1 turns selection off, 0 keeps the last
			/// row that has one, and a positive value keeps the last such row scoring below it, or
			/// the first such row if none does. With 100 and linked rows scoring 120, 90, 95, the
			/// row scoring 95 wins.
			/// </summary>
			public int       score_compare_ = -1;
			public int       max_retries_ = 2;
			public string    lb_name_        = "";
			public string    metadata_location_        = "";
			public string    userid_         = "";
			public string    entry_id_       = "";
			/// <summary>
			/// Prefix for the "&lt;field&gt;Score" sort column and the "&lt;field&gt;Ghost" replay
			/// pointer.
			/// </summary>
			public string    field_to_sort_  = "";
			public DownloadDescription(int lb_id, string lb_name, string metadata_location, string user_id)
			{
				lb_ids_.Clear();
				lb_ids_.Add(lb_id);
				init(lb_name, metadata_location, user_id);
			}
			/// <summary>
			/// Stores the caller's list itself, so later changes the caller makes to that list show
			/// up in summary fetches.
			/// </summary>
			public DownloadDescription(List<int> lb_ids, string lb_name, string metadata_location, string user_id)
			{
				lb_ids_ = lb_ids;
				init(lb_name, metadata_location, user_id);
			}
			/// <summary>
			/// Restores the optional settings to their defaults, so callers change sort order,
			/// user-score loading or the compare threshold only after construction.
			/// </summary>
			private void init(string lb_name, string metadata_location, string user_id)
			{
				lb_name_ = lb_name;
				metadata_location_ = metadata_location;
				userid_ = user_id;
				sort_lowest_best_ = true;
				load_userscore_ = false;
				entry_id_ = "";
				field_to_sort_ = "";
				score_compare_ = -1;
				max_retries_ = 2;
			}
		}
		
        /// <summary>
        /// Finished tests status_ &gt;= CANCELLED, so CANCELLED, SUCCEEDED and FAILED must stay the
        /// last three values.
        /// </summary>
        public enum Status
        {
            NOT_STARTED,
            PENDING,
            FETCHING_GLOBAL_SCORES,
            FETCHING_FRIEND_SCORES,
            FETCHING_SUMMARY_SCORES,
            FETCHING_USER_SCORE,
            FETCHING_USER_RANK,
            CANCELLED,
            SUCCEEDED,
            FAILED,
        }
		
		public LeaderboardDataLoader(DownloadDescription download_desc)
		{
			download_desc_ = download_desc;
            status_ = Status.NOT_STARTED;
            lb_entries_ = -1;
		}
		
		/// <summary>
		/// Ascending order, so the lowest score comes first; used when sort_lowest_best_ is set.
		/// </summary>
		private static int SortByTime(LeaderboardScore a, LeaderboardScore b)
		{
			if (a.Score < b.Score)
				return -1;
			else if (a.Score > b.Score)
				return 1;
			return 0;
		}

		/// <summary>
		/// Descending order, so the highest score comes first; used when a higher score ranks
		/// better.
		/// </summary>
		private static int SortByDistance(LeaderboardScore a, LeaderboardScore b)
		{
			if (a.Score > b.Score)
				return -1;
			else if (a.Score < b.Score)
				return 1;
			return 0;
		}
		
        public Status status_ = Status.NOT_STARTED;
		public bool HasStarted { get { return status_ != Status.NOT_STARTED; } }
		public bool Finished { get { return status_ >= Status.CANCELLED; } }
		public bool Succeeded { get { return status_ == Status.SUCCEEDED; } }
		public bool Failed { get { return status_ == Status.FAILED; } }
		public bool Canceled { get { return status_ == Status.CANCELLED; } }

        private DownloadDescription download_desc_;
		/// <summary>
		/// Must be set before any Execute method reaches its processing step, because each one
		/// starts that step through StartCoroutine on this object.
		/// </summary>
		public MonoBehaviour coroutine_starter_;

		/// <summary>
		/// Only changes the status: a running Parse task or coroutine keeps going and may still
		/// fill the lists, but the processing steps then leave the status at CANCELLED instead of
		/// SUCCEEDED.
		/// </summary>
		public void CancelDownload()
		{
            status_ = Status.CANCELLED;
		}
		
		/// <summary>
		/// Returns false, so every faulted task takes the cancel or fail branch of the processing
		/// steps.
		/// </summary>
		public bool CanRetry()
		{
			return false;
		}
		/// <summary>
		/// Clears the progress state only; the score lists and user_score_ keep their last
		/// contents.
		/// </summary>
		public void Reset()
		{
            status_ = Status.NOT_STARTED;
			times_tried_= 0;
			lb_entries_ = -1;
		}
		
        /// <summary>
        /// Loads one page of 20 rows ordered by "&lt;field&gt;Score", starting after skip_entries
        /// rows. Rows without that column are excluded, and the player's own row goes to UserScore,
        /// so Scores can hold 19 entries.
        /// </summary>
        public IEnumerator ExecuteGetGlobalScoresAsync(int skip_entries)
        {
			scores_.Clear();
			times_tried_++;
            
            status_ = Status.FETCHING_GLOBAL_SCORES;
			
            ParseQuery<ParseObject> query = null;
			max_entries_ = 20;
			
			StaticDbg.__LOG("ExecuteGetGlobalScoresAsync "+download_desc_.lb_name_+" "+download_desc_.field_to_sort_+" "+skip_entries);
				
			query = ParseObject.GetQuery(download_desc_.lb_name_);
			query = query.WhereExists(download_desc_.field_to_sort_ + "Score");
			query = query.Include("userPtr");
			if (download_desc_.sort_lowest_best_)
				query = query.OrderBy(download_desc_.field_to_sort_+"Score");
			else
				query = query.OrderByDescending(download_desc_.field_to_sort_+"Score");
			if (skip_entries > 0)
				query = query.Skip(skip_entries);
			query = query.Limit(max_entries_);
            Task<IEnumerable<ParseObject>> result = query.FindAsync();
            // A null task means no request was made, so the download ends as CANCELLED.
            if (result == null)
            {
                StaticDbg.__LOG("Aborting download. Query == null");
                CancelDownload();
                yield break;
            }
            
            while (!result.IsCompleted)
                yield return null;
			
			// Passes skip_entries on so that rewritten ranks continue from the skipped rows.
			yield return coroutine_starter_.StartCoroutine(processDownloadData(result, skip_entries));
		}
		
        /// <summary>
        /// Loads every friend's row ordered by score with no page limit. In processing, the friend
        /// status makes stored "rank" columns ignored, so ranks are positions within the friends'
        /// rows.
        /// </summary>
        public IEnumerator ExecuteGetFriendScoresAsync(List<string> friends)
        {
			scores_.Clear();
			times_tried_++;
			friends_ = friends;
            
            status_ = Status.FETCHING_FRIEND_SCORES;
			
            StaticDbg.__LOG("ExecuteGetFriendScoresAsync "+download_desc_.lb_name_);
				
			ParseQuery<ParseObject> query = ParseObject.GetQuery(download_desc_.lb_name_);
			query = query.WhereExists(download_desc_.field_to_sort_ + "Score");
			query = query.Include("userPtr");
				
			query = query.WhereContainedIn("userID", friends_);
			if (download_desc_.sort_lowest_best_)
				query = query.OrderBy(download_desc_.field_to_sort_+"Score");
			else
				query = query.OrderByDescending(download_desc_.field_to_sort_+"Score");
			
            Task<IEnumerable<ParseObject>> result = query.FindAsync();
            if (result == null)
            {
                StaticDbg.__LOG("Aborting download. Query == null");
                CancelDownload();
                yield break;
            }
			
            while (!result.IsCompleted)
                yield return null;
			
			yield return coroutine_starter_.StartCoroutine(processDownloadData(result));
		}
		
        /// <summary>
        /// One query fetches all friends' rows without a score-column filter; processSummaryData
        /// splits them per board. The player's row only arrives if the player's id is in the
        /// friends list.
        /// </summary>
        public IEnumerator ExecuteGetSummaryScoresAsync(List<string> friends)
        {
			summary_friends_data_.Clear();
			summary_user_data_.Clear();
			times_tried_++;
			friends_ = friends;
            
            status_ = Status.FETCHING_SUMMARY_SCORES;
			
            StaticDbg.__LOG("ExecuteGetSummaryScoresAsync "+download_desc_.lb_name_);
				
			
			ParseQuery<ParseObject> query = ParseObject.GetQuery(download_desc_.lb_name_);
			query = query.WhereContainedIn("userID", friends_);
			query = query.Include("userPtr");
            Task<IEnumerable<ParseObject>> result = query.FindAsync();
            if (result == null)
            {
                StaticDbg.__LOG("Aborting download. Query == null");
                CancelDownload();
                yield break;
            }
			
            while (!result.IsCompleted)
                yield return null;
			
			yield return coroutine_starter_.StartCoroutine(processSummaryData(result));
		}
		
        /// <summary>
        /// Fetches the player's rows into user_score_, and scores_ is not cleared first. The rank
        /// comes from position or the stored "rank" column, but the short-page rule can overwrite
        /// it when max_entries_ is still positive from an earlier fetch.
        /// </summary>
        public IEnumerator ExecuteGetUserScoreAsync()
        {
			times_tried_++;
			
            status_ = Status.FETCHING_USER_SCORE;
			
            StaticDbg.__LOG("ExecuteGetUserScoreAsync "+download_desc_.userid_+" for "+download_desc_.lb_name_);
				
			ParseQuery<ParseObject> query = ParseObject.GetQuery(download_desc_.lb_name_);
			query = query.WhereEqualTo("userID", download_desc_.userid_);
			query = query.Include("userPtr");
        	Task<IEnumerable<ParseObject>> result = query.FindAsync();
            if (result == null)
            {
                StaticDbg.__LOG("Aborting download. Query == null");
                CancelDownload();
                yield break;
            }
			
            while (!result.IsCompleted)
                yield return null;
			
			yield return coroutine_starter_.StartCoroutine(processDownloadData(result));
		}
		
        /// <summary>
        /// Needs a score for the player, such as UserScore after ExecuteGetUserScoreAsync; a null
        /// argument fails at once.
        /// </summary>
        public IEnumerator ExecuteGetUserRankAsync(LeaderboardScore user_score)
        {
			times_tried_++;
			user_score_ = user_score;
			
            status_ = Status.FETCHING_USER_RANK;
            StaticDbg.__LOG("ExecuteGetUserRankAsync "+download_desc_.lb_name_);
			if (user_score_ == null)
			{
				status_ = Status.FAILED;
				yield break;
			}
			
			string score_string = download_desc_.field_to_sort_+"Score";
            {
                ParseQuery<ParseObject> query = null;
				// Selects rows at or better than the player's score, ties included, so the
				// player's own row and equal scores are in the result.
				if (download_desc_.sort_lowest_best_)
					query = ParseObject.GetQuery(download_desc_.lb_name_).WhereLessThanOrEqualTo(score_string, user_score_.Score);
				else
					query = ParseObject.GetQuery(download_desc_.lb_name_).WhereGreaterThanOrEqualTo(score_string, user_score_.Score);
				if (download_desc_.sort_lowest_best_)
					query = query.OrderBy(score_string);
				else
					query = query.OrderByDescending(score_string);

                // Counting uses the number of matching rows directly as the rank; otherwise up to
                // 100 rows are scanned and the rank is estimated.
                if (supports_parse_counting_)
                {
                    Task<int> count_result = query.CountAsync();
                    if (count_result == null)
                    {
                        StaticDbg.__LOG("Aborting download. counting query == null");
                        CancelDownload();
                        yield break;
                    }

                    while (!count_result.IsCompleted)
                        yield return null;

                    userCountingFinished(count_result);
                    yield break;
                }

                // The rank estimate reads at most 100 rows at or better than the player's score.
                // userRankLoadFinished compares against the same max_entries_.
                max_entries_ = 100;
                query = query.Limit(max_entries_);
                Task<IEnumerable<ParseObject>> result = query.FindAsync();
                if (result == null)
                {
                    StaticDbg.__LOG("Aborting download. Query == null");
                    CancelDownload();
                    yield break;
                }

                while (!result.IsCompleted)
                    yield return null;

                userRankLoadFinished(result);
            }
		}
		
        private IEnumerator processDownloadData(Task<IEnumerable<ParseObject>> result, int skip_entries = 0)
        {
			// Since CanRetry returns false, a faulted task always logs and cancels.
			if (result.IsFaulted)
			{
				if (result.Exception != null && CanRetry())
				{
					StaticDbg.__LOG("Could not download scores. Limit reached. Ex: "+result.Exception);
				}
				else
				{
                    StaticDbg.__LOG("Aborting download. Times tried = "+download_desc_.max_retries_);
					CancelDownload();
				}
				yield break;
			}
			lb_entries_ = -1;
			string metadata_link = "";
			if (result.Result != null)
			{
				bool has_proper_rank = false;
				int local_user_rank = -1;
				LeaderboardScore highest_score_data = null;
				string metadata_key = download_desc_.field_to_sort_+"Ghost";
				string score_key = download_desc_.field_to_sort_+"Score";
				// cur_rank counts accepted rows, while cur_rank_entries is the rank shown, which
				// can jump ahead to a stored "rank" value.
				int cur_rank = 0;
				int cur_rank_entries = 0;
				int score_compare = download_desc_.score_compare_;
					
				foreach (ParseObject score_object in result.Result)
				{
					// A row counts only with a userID, a user pointer, the score column and a
					// displayName on the user; skipped rows do not advance any rank.
					if (score_object.ContainsKey("userID") && score_object.ContainsKey("userPtr") && score_object.ContainsKey(score_key))
					{
						ParseObject user_data = score_object.Get<ParseObject>("userPtr");
						if (user_data.ContainsKey("displayName") )
						{
							cur_rank++;
							if (status_ != Status.FETCHING_FRIEND_SCORES && score_object.ContainsKey("rank"))
							{
								has_proper_rank = true;
								int queried_rank = score_object.Get<int>("rank");
								if (queried_rank > 0)
								{
									// A stored rank ahead of the running rank is taken as is;
									// otherwise the running rank moves up by one, and a stored
									// rank of 0 leaves it unchanged. Stored ranks 5, 5, 0 give 5,
									// 6, 6.
									if (queried_rank > cur_rank_entries)
										cur_rank_entries = queried_rank;
									else
										cur_rank_entries++;
								}
							}
							else
								cur_rank_entries++;
							// Keeps a shown rank from falling below the row's position on the
							// page.
							if (cur_rank_entries < cur_rank)
								cur_rank_entries = cur_rank;
							
							// An empty string stands in for a missing facebookID.
							string fbid = user_data.ContainsKey("facebookID") ? user_data.Get<string>("facebookID") : "";
							LeaderboardScore score_data = new LeaderboardScore(score_object.Get<string>("userID"), user_data.Get<string>("displayName"), cur_rank_entries, score_object.Get<int>(score_key), fbid);
							if (score_object.UpdatedAt != null)
								score_data.UpdatedAt = score_object.UpdatedAt.Value.ToUniversalTime();

							StaticDbg.__LOG("adding "+score_data.Username+" at rank "+cur_rank_entries+" with score "+score_data.Score);	

							// Rows without a "<field>Ghost" pointer never take part in replay
							// selection.
							if (score_compare >= 0 && score_object.ContainsKey(metadata_key))
							{
								if (score_compare == 0 || metadata_link == "" || 
									score_data.Score < score_compare)
								{
									metadata_link = score_object.Get<ParseObject>(metadata_key).ObjectId;
									highest_score_data = score_data;
								}
							}
							
							// local_user_rank records the player's position among accepted rows,
							// which the short-page rule uses to leave the player's slot free.
							if (score_data.UserID == download_desc_.userid_)
							{
								local_user_rank = cur_rank;
								user_score_ = score_data;
							}
							else
								scores_.Add(score_data);
						}
					}
				}
				lb_entries_ = cur_rank;
				// Only the chosen row gets the link, and fetchMetadata finds that row again by
				// comparing links.
				if (highest_score_data != null)
					highest_score_data.MetadataLink = metadata_link;

				// A short page (fewer rows than max_entries_) with stored ranks gets sequential
				// ranks after the skipped rows. Rows ahead of the player get i+1 and rows after get
				// i+2, leaving the player's slot free; with the player at position 3, other rows get
				// 1, 2, 4, 5, and 41, 42, 44, 45 on a page skipped by 40.
				if (max_entries_ > 0 && cur_rank < max_entries_) // possibly need to fake the rank
				{
					if (has_proper_rank)
					{
						// The player's position counts only when the player was on this page;
						// otherwise local_user_rank stays -1 and every row gets i+1.
						if (user_score_ != null && local_user_rank > 0)
							user_score_.Rank = skip_entries + local_user_rank;
						for (int i = 0; i < scores_.Count; i++)
						{
							if (i < local_user_rank-1 || local_user_rank < 0)
								scores_[i].Rank = skip_entries + i+1;
							else
								scores_[i].Rank = skip_entries + i+2;
						}
					}
				}
			}

            StaticDbg.__LOG("downloadFinished with results "+scores_.Count);
			if (metadata_link != "")
				StaticDbg.__LOG("Metadata id "+metadata_link);
			if (user_score_ != null)
				StaticDbg.__LOG("found user score "+user_score_.Username+" with score "+user_score_.Score+" and rank "+user_score_.Rank);
				
			// Replay data is fetched before SUCCEEDED is set, so a polling caller sees the buffer
			// once it sees success. A download cancelled by that fetch or by the caller stays
			// cancelled.
			if (metadata_link != "")
			{
                yield return coroutine_starter_.StartCoroutine(fetchMetadata(metadata_link));
			}
            // A failed replay fetch sets CANCELLED, so this check keeps that result instead of
            // reporting success.
            if (!Canceled) status_ = Status.SUCCEEDED;
		}

        private IEnumerator processSummaryData(Task<IEnumerable<ParseObject>> result)
        {
			// As in processDownloadData, CanRetry is false, so a fault always cancels.
			if (result.IsFaulted)
			{
				if (result.Exception != null && CanRetry())
				{
					StaticDbg.__LOG("Could not download scores. Limit reached. Ex: "+result.Exception);
				}
				else
				{
                    StaticDbg.__LOG("Aborting download. Times tried = "+download_desc_.max_retries_);
					CancelDownload();
				}
				yield break;
			}
			
			if (result.Result != null)
			{
				// The full result is scanned once per board id, because a single row can hold
				// scores for several boards.
				for (int i = 0; i < download_desc_.lb_ids_.Count; i++)
				{
					summary_friends_data_.Add(new List<LeaderboardScore>());
					// A null placeholder keeps SummaryUserData aligned with SummaryFriendsData
					// when the player has no score on a board.
					summary_user_data_.Add(null);

					string score_key = "lb_"+download_desc_.lb_ids_[i]+"_Score";
					
					foreach (ParseObject score_object in result.Result)
					{
						if (score_object.ContainsKey("userID") && score_object.ContainsKey("userPtr") && score_object.ContainsKey(score_key))
						{
							ParseObject user_data = score_object.Get<ParseObject>("userPtr");
							if (user_data.ContainsKey("displayName") )
							{
								string fbid = user_data.ContainsKey("facebookID") ? user_data.Get<string>("facebookID") : "";
								// Rank -1 is a placeholder until the ranking pass below sets it.
								LeaderboardScore score_data = new LeaderboardScore(score_object.Get<string>("userID"),
										user_data.Get<string>("displayName"),
										-1,
										score_object.Get<int>(score_key), fbid);
								if (score_object.UpdatedAt != null)
									score_data.UpdatedAt = score_object.UpdatedAt.Value.ToUniversalTime();

								StaticDbg.__LOG("adding "+score_data.Username+" with score "+score_data.Score);	

								if (score_data.UserID == download_desc_.userid_)
								{
									summary_user_data_[i] = score_data;
								}
								else
									summary_friends_data_[i].Add(score_data);
							}
						}
					}
				}
			}
			
			// Runs even when the result was null, in which case the lists are empty and nothing is
			// ranked.
			for (int i = 0; i < summary_friends_data_.Count; i++)
			{
				if (download_desc_.sort_lowest_best_)
					summary_friends_data_[i].Sort(SortByTime);
				else
					summary_friends_data_[i].Sort(SortByDistance);
				
                // offset becomes 1 once the player's slot has been placed, pushing each later
                // friend down one rank.
                int offset = 0;
                
                for (int j = 0; j < summary_friends_data_[i].Count; j++)
                {
					if (summary_friends_data_[i][j] != null)
					{
						if (summary_user_data_[i] != null && offset == 0)
						{
							// The player goes ahead of a friend on a strictly better score, or on
							// an equal score stored earlier. With lowest-best scores 40, 60, 70
							// and a player score of 50, the friends get ranks 1, 3, 4 and the
							// player gets 2.
							bool user_ahead = false;
							if (download_desc_.sort_lowest_best_ && 
								  summary_user_data_[i].Score < summary_friends_data_[i][j].Score )
							    user_ahead = true;
							else if (!download_desc_.sort_lowest_best_ && 
									  summary_user_data_[i].Score > summary_friends_data_[i][j].Score)
								user_ahead = true;
                            else if(summary_user_data_[i].Score == summary_friends_data_[i][j].Score &&
                               summary_user_data_[i].UpdatedAt.Ticks < summary_friends_data_[i][j].UpdatedAt.Ticks)
                                user_ahead = true;
                            
							if (user_ahead)
							{
								summary_user_data_[i].Rank = j+1;
								offset = 1;
							}
						}
						summary_friends_data_[i][j].Rank = j+1+offset;
					}
                }
				// A player behind every friend on the board takes the place after them.
				if (summary_user_data_[i] != null && offset == 0)
					summary_user_data_[i].Rank = summary_friends_data_[i].Count+1;
			}
			
            StaticDbg.__LOG("downloadFinished with results "+summary_friends_data_.Count+" "+summary_user_data_.Count);
			
			// A cancel made while this ran is kept instead of being turned into success.
			if (!Canceled) status_ = Status.SUCCEEDED;
		}
        
        /// <summary>
        /// Does nothing when metadata_location_ is empty; otherwise it loads one object by id and
        /// copies its "Data" bytes onto the score carrying this link.
        /// </summary>
        private IEnumerator fetchMetadata(string metadata_link)
        {
			if (download_desc_.metadata_location_ != "")
			{
					ParseQuery<ParseObject> query = null;
					query = ParseObject.GetQuery(download_desc_.metadata_location_);
					Task<ParseObject> result = query.GetAsync(metadata_link);
					if (result == null)
					{
						StaticDbg.__LOG("Aborting download. metadata query == null");
						CancelDownload();
						yield break;
					}
					while (!result.IsCompleted)
						yield return null;

				if (result.IsFaulted)
				{
					StaticDbg.__LOG("Failed to download metadata");
					// Cancelling here stops processDownloadData from setting SUCCEEDED after it
					// resumes.
					CancelDownload();
				}
				else
				{
					ParseObject metadata = result.Result;
					if (metadata != null && metadata.ContainsKey("Data"))
					{
						// Checks the player's score first, then the first entry in Scores whose
						// link matches, and stops there.
						if (user_score_ != null && user_score_.MetadataLink == metadata_link)
						{
							user_score_.MetadataBuffer = metadata.Get<byte[]>("Data");
						}
						else
						{
							for (int i = 0; i < scores_.Count; i++)
							{
								if (scores_[i].MetadataLink == metadata_link)
								{
									scores_[i].MetadataBuffer = metadata.Get<byte[]>("Data");
									break;
								}
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Uses the counted number of rows at or better than the player's score as the rank, so
        /// ties count as ahead of the player.
        /// </summary>
        private void userCountingFinished(Task<int> result)
        {
			if (user_score_ == null)
			{
				status_ = Status.FAILED;
				return;
			}
			if (result.IsFaulted)
			{
				// A failed count turns counting off, so later rank requests fall back to scanning
				// rows.
				supports_parse_counting_ = false;
				if (result.Exception != null && CanRetry())
				{
					StaticDbg.__LOG("Could not count scores. Limit reached. Ex: "+result.Exception);
				}
				else
				{
					status_ = Status.FAILED;
					if (result.Exception != null)
					{
						StaticDbg.__LOG("Aborting download. Counting failed. Ex "+result.Exception);
					}
					else
					{
						StaticDbg.__LOG("Aborting download. Counting failed.");
					}
				}
                return;
			}

            user_score_.Rank = result.Result;
            if (!Canceled) status_ = Status.SUCCEEDED;
            StaticDbg.__LOG("found rank "+user_score_.Rank+" and score "+user_score_.Score);
		}
		
		
		/// <summary>
		/// Estimates the player's rank from up to max_entries_ rows at or better than the player's
		/// score, in score order. Rows that lack "rank" or "userID" or are the player's own are
		/// skipped for the estimate but still counted in position.
		/// </summary>
		private void userRankLoadFinished(Task<IEnumerable<ParseObject>> result)
		{
			if (user_score_ == null)
			{
				status_ = Status.FAILED;
				return;
			}
			try
			{
                string score_key = download_desc_.field_to_sort_+"Score";
				double time_delta = 0;
				int user_rank = 0;
				int users_passed_me = 0;
				int users_before_me = 0;
                int users_after_me = 0;
                int my_cur_rank = 0;
                // Both times are made UTC so that score ages and tie order are compared on one
                // clock.
                System.DateTime now = DateTime.UtcNow;
                System.DateTime user_score_updated = user_score_.UpdatedAt.ToUniversalTime();
				foreach (var player in result.Result)
				{
				    my_cur_rank++;
					if (player.ContainsKey("rank") && player.ContainsKey("userID") && 
				 	    user_score_.UserID != player.Get<String>("userID"))
					{
                        // A row with no UpdatedAt counts as updated now, with age 0.
                        System.DateTime player_score_updated_at = player.UpdatedAt != null ? player.UpdatedAt.Value.ToUniversalTime() : now;

                        TimeSpan player_score_age = now.Subtract(player_score_updated_at) ;
                        double diff = player_score_age.TotalMinutes;
						// Tracks the most recently updated other row; its stored rank and the
						// number of rows ahead of it anchor the estimate for a full page.
						if (time_delta == 0 || diff < time_delta)
						{
							time_delta = diff;
							user_rank = player.Get<int>("rank");
                            users_passed_me = my_cur_rank-1;
						}
						int cur_score = player.Get<int>(score_key);
						// Equal scores are split by update time: rows stored before the player's
						// count as ahead and the others as behind.
						if (cur_score == user_score_.Score)
						{
                            TimeSpan player_score_updated = user_score_updated.Subtract(player_score_updated_at);
                            if (player_score_updated.TotalSeconds > 0)
                                users_before_me++;
                            else
                                ++users_after_me;
						}
					}
				}
                // A short scan means every better row was read, so the rank is the row count minus
                // later-stored ties; 10 rows with 2 later ties give rank 8.
                if (my_cur_rank < max_entries_)
                    user_score_.Rank = my_cur_rank-users_after_me;
                else
                {
                    // On a full page the anchor rank is raised to at least max_entries_. An anchor
                    // with stored rank 80 at position 30 and 3 earlier ties gives 100 + 29 + 3 =
                    // 132.
                    if (user_rank < max_entries_)
                        user_rank = max_entries_;
                    user_score_.Rank = user_rank + users_passed_me + users_before_me;
                }
				if (!Canceled) status_ = Status.SUCCEEDED;
				StaticDbg.__LOG("found rank "+user_score_.Rank+" and score "+user_score_.Score);
			}
			catch (System.Exception ex)
			{
				status_ = Status.FAILED;
                StaticDbg.__LOG("Failed to evaluate user score. Exception: "+ex);
			}
		}

		/// <summary>
		/// When true, ExecuteGetUserRankAsync counts rows with CountAsync instead of scanning them;
		/// a failed count sets it false.
		/// </summary>
		bool supports_parse_counting_ = false;
	}
}
