/*
 * Fetches the challenges a user takes part in, as challengee ("open") and as challenger
 * ("pending"), from the Parse "Challenges" class. Each complete record becomes a
 * ChallengeDescription whose visibility follows its "status" field. The two queries run in order
 * inside ExecuteDownloadChallengesAsync, and each marks its own done flag on success; the download
 * finishes only when both flags are set. A separate path, ExecuteDownloadChallengeMetadataAsync,
 * fetches the ghost object of an uploaded challenge and finishes on its own. Both paths share
 * current_state_, times_tried_ and the retry limit, and both need coroutine_starter_ assigned
 * first.
 */
using Parse;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using System.Threading.Tasks;

namespace ParseWrapper {

	public class ChallengeDownloadDescription {
		
		public string user_id_ = "";
		
		/// <summary>
		/// Read by CanRetry. With 2, the first failed call may be retried, and a failure on the
		/// second call cancels.
		/// </summary>
		public int max_retries_ = 2;
		
		public ChallengeDownloadDescription(string user_id) {
			user_id_ = user_id;
		}
	}
	
	public class ChallengeDataLoader {

		public enum ReportType
		{
			REPORT_CHALLENGE,
			REPORT_WIN,
			REPORT_LOSS
		}

		public enum State {
			IDLE,
			CANCELLED,
			DOWNLOAD_CHALLENGES_PENDING,
			DOWNLOAD_METADATA_PENDING,
			DOWNLOAD_FINISHED
		}

		public State CurrentState { get { return current_state_; } }
		public bool Success { get { return success_; } }
		public bool HasStarted { get { return current_state_ != State.IDLE; } }
		public bool Finished { get { return current_state_ == State.DOWNLOAD_FINISHED; } }
		public bool Succeeded { get { return Finished && success_; } }
		public bool Failed { get { return Finished && !success_; } }
		public bool Canceled { get { return current_state_ == State.CANCELLED; } }
		
		private State current_state_;
		private bool success_;
		private int times_tried_;
		private float retry_time_;
		/// <summary>
		/// Kept across calls so a retry skips a query that already succeeded and does not add its
		/// results to challenges_ a second time.
		/// </summary>
		private bool open_challenges_done_;
		private bool pending_challenges_done_;
		
		public List<ChallengeDescription> challenges_ = new List<ChallengeDescription>();
		private ChallengeDownloadDescription download_desc_;
		
		public MonoBehaviour coroutine_starter_;
		
		public ChallengeDataLoader(ChallengeDownloadDescription download_desc)
		{
			current_state_ = State.IDLE;
			
			download_desc_ = download_desc;

			open_challenges_done_ = false;
			pending_challenges_done_ = false;
			challenges_.Clear();
		}
		
		public IEnumerator ExecuteDownloadChallengesAsync() {
			if (current_state_ == State.CANCELLED || current_state_ == State.DOWNLOAD_FINISHED) {
				yield break;
			}

			// One try per call, shared by both queries.
			times_tried_++;
			
			StaticDbg.__LOG("ExecuteDownloadChallengesAsync " + times_tried_);

			if (!open_challenges_done_) {
				yield return coroutine_starter_.StartCoroutine(downloadOpenChallenges());
			}

			if (!pending_challenges_done_) {
				yield return coroutine_starter_.StartCoroutine(downloadPendingChallenges());
			}
		}

		public IEnumerator ExecuteDownloadChallengeMetadataAsync(ChallengeUploadDescription challenge_desc) {
			if (current_state_ == State.CANCELLED || current_state_ == State.DOWNLOAD_FINISHED) {
				yield break;
			}
			
			// A missing challenge or "Ghost" key cancels at once without using up a try.
			if (challenge_desc.challenge_obj_ == null || !challenge_desc.challenge_obj_.ContainsKey("Ghost"))
			{
				StaticDbg.__LOG("Aborting metadata download. challenge_obj_ invalid");
				CancelDownload();
				yield break;
			}
			
			times_tried_++;
			
			StaticDbg.__LOG("ExecuteDownloadChallengeMetadataAsync " + times_tried_);
			
			current_state_ = State.DOWNLOAD_METADATA_PENDING;
			
			ParseObject metadata = challenge_desc.challenge_obj_.Get<ParseObject>("Ghost");
			
			// A null ghost value gives no task and cancels like a failed request.
			Task<ParseObject> t = (metadata != null) ? metadata.FetchIfNeededAsync<ParseObject>() : null;
			
			if (t == null) {
				StaticDbg.__LOG("Aborting metadata download. Query == null");
				CancelDownload();
				yield break;
			}
			
			while(!t.IsCompleted)
			{
				yield return null;
			}
			
			if (t.IsFaulted)
			{
				if (t.Exception != null && CanRetry())
				{
					StaticDbg.__LOG("Metadata did not download. Limit reached. Ex: " + t.Exception.ToString());
				}
				else
				{
					StaticDbg.__LOG("Aborting metadata download. Times tried = " + download_desc_.max_retries_);
					CancelDownload();
				}
			}
			else
			{
				// The fetched ghost is handed back through challenge_desc. finish accepts it
				// without the query flags because the state is metadata-pending.
				challenge_desc.metadata_obj_ = t.Result;
				
				finish(true);
			}
		}
		
		public void CancelDownload()
		{
			current_state_ = State.CANCELLED;

			// Setting both flags makes ExecuteDownloadChallengesAsync skip the second query after
			// the first has cancelled.
			open_challenges_done_ = true;
			pending_challenges_done_ = true;
		}
		
		public bool CanRetry()
		{
			return HasStarted && !Finished && !Canceled && times_tried_ < download_desc_.max_retries_;
		}
		
		IEnumerator downloadOpenChallenges() {
			StaticDbg.__LOG("downloadOpenChallenges");

			current_state_ = State.DOWNLOAD_CHALLENGES_PENDING;
			
			ParseQuery<ParseObject> query = ParseObject.GetQuery("Challenges");
			query = query.WhereEqualTo("challengee", download_desc_.user_id_);
			
			Task<IEnumerable<ParseObject>> t = null;
			
			t = query.FindAsync();
			
			if (t == null) {
				StaticDbg.__LOG("Aborting download. Query == null");
				CancelDownload();
				yield break;
			}
			
			while(!t.IsCompleted)
			{
				yield return null;
			}

			// Set only when the query did not fault, so a retry runs a failed query again.
			if (!t.IsFaulted) open_challenges_done_ = true;

			challengeDownloadFinished(t);

			yield return null;
		}
		
		IEnumerator downloadPendingChallenges() {
			// State is not set here; it stays challenges-pending from the open query, run in this
			// call or an earlier one.
			StaticDbg.__LOG("downloadPendingChallenges");
			
			ParseQuery<ParseObject> query = ParseObject.GetQuery("Challenges");
			query = query.WhereEqualTo("challenger", download_desc_.user_id_);
			
			Task<IEnumerable<ParseObject>> t = null;
			
			t = query.FindAsync();
			
			if (t == null) {
				StaticDbg.__LOG("Aborting download. Query == null");
				CancelDownload();
				yield break;
			}
			
			while(!t.IsCompleted)
			{
				yield return null;
			}

			if (!t.IsFaulted) pending_challenges_done_ = true;
			
			challengeDownloadFinished(t);
		}
		
		void challengeDownloadFinished(Task<IEnumerable<ParseObject>> result)
		{
			// A cancelled download adds no more results.
			if (current_state_ == State.CANCELLED)
			{
				return;
			}
			
			StaticDbg.__LOG("challengeDownloadFinished");
			
			if (result.IsFaulted)
			{
				if (result.Exception != null && CanRetry())
				{
					StaticDbg.__LOG("Challenges did not download. Limit reached. Ex: " + result.Exception.ToString());
					return;
				}
				else
				{
					StaticDbg.__LOG("Aborting download. Times tried = " + download_desc_.max_retries_);
					CancelDownload();
					return;
				}
			}
			else
			{
				if (result.Result != null) {
					foreach (ParseObject parse_obj in result.Result) {
						// Records missing any of these keys are skipped; "vehicle" and "status"
						// are optional.
						if (parse_obj != null && parse_obj.ContainsKey("createdBy") && parse_obj.ContainsKey("challenger") && parse_obj.ContainsKey("challengee") && parse_obj.ContainsKey("track") 
						    && parse_obj.ContainsKey("wins") && parse_obj.ContainsKey("losses")) 
						{
							string challenger = parse_obj.Get<string>("challenger");
							string creator = parse_obj.Get<string>("createdBy");

							// A missing status counts as 0, which is visible to both sides.
							int status = 0;

							if (parse_obj.ContainsKey("status")) {
								status = parse_obj.Get<int>("status");
							}
							
							bool status_visible = false;

							// Status 1 hides the challenge from its creator, 2 from everyone but
							// the creator, and 3 from all; any other value leaves it hidden. For
							// the user who created it, status 1 gives false and 2 gives true.
							switch (status) {
							case 0:
								status_visible = true;
								break;
							case 1:
								status_visible = (creator != download_desc_.user_id_);
								break;
							case 2:
								status_visible = (creator == download_desc_.user_id_);
								break;
							case 3:
								status_visible = false;
								break;
							}

							// Ownership means the user is the challenger, whoever created the
							// record.
							challenges_.Add(new ChallengeDescription(challenger == download_desc_.user_id_, status_visible, parse_obj));
						}
					}
				}
			}
			
			// Called after each successful query, but finish only completes once both done flags
			// are set.
			finish(true);
		}
		
		void finish(bool success)
		{
			if (current_state_ == State.DOWNLOAD_FINISHED)
			{
				return;
			}

			// The challenge path waits for both queries, while the metadata path needs neither
			// flag.
			if (current_state_ != State.DOWNLOAD_METADATA_PENDING)
			{
				if (!open_challenges_done_ || !pending_challenges_done_)
				{
					return;
				}
			}

			if (success) {
				StaticDbg.__LOG(challenges_.Count + " Challenges downloaded successfully!");
			} else {
				StaticDbg.__LOG("Failed to downloaded challenges!");
			}

			current_state_ = State.DOWNLOAD_FINISHED;
			success_ = success;
		}
	}
}
