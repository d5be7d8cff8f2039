/*
 * Builds and saves a challenge record on Parse for one report: either a new challenge with its
 * ghost data, or a win or loss against an existing challenge. ChallengeUploadDescription carries
 * the players, track, vehicle, ghost bytes and any Parse objects already fetched.
 * ChallengeDataPusher's constructor edits those objects, creates any that are missing and queues
 * them in objs_to_update_. ExecuteUpdateChallengeAsync then saves the whole queue in one batch
 * from a coroutine. The pusher moves from IDLE to UPLOAD_PENDING and ends in UPLOAD_FINISHED or
 * CANCELLED; a failed save stays pending while attempts remain, so the caller may run the
 * coroutine again.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Parse;
using System.Threading.Tasks;

namespace ParseWrapper
{
    /// <summary>
    /// Shared, mutable input for ChallengeDataPusher: the pusher's constructor writes any challenge
    /// or ghost object it creates back into challenge_obj_ and metadata_obj_, so the caller sees
    /// them afterwards.
    /// </summary>
    public class ChallengeUploadDescription
    {
        public bool new_challenge_ = false;
        /// <summary>
        /// Raw ghost bytes. A REPORT_CHALLENGE is cancelled at construction when this is null;
        /// otherwise the bytes are stored in the ghost object's "Data" field.
        /// </summary>
        public byte[] metadata_ = null;
        /// <summary>
        /// Null means no record exists yet, and the pusher then creates a "Challenges" object with
        /// zero wins and losses.
        /// </summary>
        public ParseObject challenge_obj_ = null;
        public ParseObject metadata_obj_ = null;
        /// <summary>
        /// Upper bound on save attempts, checked by CanRetry; with 2, a failed first attempt may be
        /// retried once, and a second failure cancels.
        /// </summary>
        public int max_retries_ = 2;

        public string challenger_ = "";
        public string challengee_ = "";

        public int track_ = -1;
        public int vehicle_ = -1;

        public string display_name_ = "";
        public string fb_id_ = "";

        public ChallengeUploadDescription(bool new_challenge)
        {
            new_challenge_ = new_challenge;
            challenge_obj_ = null;
            metadata_obj_ = null;
        }

        public void SetChallengeData(string challenger, string challengee)
        {
            challenger_ = challenger;
            challengee_ = challengee;
        }
        public void SetOpponentDisplayData(string display_name, string fb_id)
        {
            display_name_= display_name;
            fb_id_= fb_id;
        }

        /// <summary>
        /// Both outputs are reset to 0 first, so a missing object or a missing key reads as zero
        /// rather than leaving the caller's values.
        /// </summary>
        public void GetStandings(ref int wins, ref int losses)
        {
            wins = 0;
            losses = 0;
            if (challenge_obj_ == null)
                return;

            if (challenge_obj_.ContainsKey("wins"))
                wins = challenge_obj_.Get<int>("wins");
            if (challenge_obj_.ContainsKey("losses"))
                losses = challenge_obj_.Get<int>("losses");
        }

        /// <summary>
        /// Compares the stored "createdBy" with challenger_ for a new challenge but with
        /// challengee_ for an existing one; returns false when there is no object or no
        /// "createdBy".
        /// </summary>
        public bool IsChallengeCreator()
        {
            if (challenge_obj_ == null || !challenge_obj_.ContainsKey("createdBy"))            
                return false;

            if (!new_challenge_)
                return (challenge_obj_.Get<string>("createdBy") == challengee_);
            
            return (challenge_obj_.Get<string>("createdBy") == challenger_);
        }
    }

	public class ChallengeDataPusher
	{
        public enum ReportType
        { 
            REPORT_CHALLENGE,
            REPORT_WIN,
            REPORT_LOSS,
        };
        public enum State
        {
            IDLE,
            CANCELLED,
            UPLOAD_PENDING,
            UPLOAD_FINISHED,
        };

        private State            current_state_;
        private bool             success_;
        private int              times_tried_;
        private float            retry_time_;
        private ReportType       report_type_;

        /// <summary>
        /// Held by reference; the constructor changes its Parse objects in place.
        /// </summary>
        private ChallengeUploadDescription  challenge_desc_;

        /// <summary>
        /// Objects saved together by SaveAllAsync, in this order: the user (only for a record
        /// created here), the challenge, then the ghost object if there is one.
        /// </summary>
        private List<ParseObject> objs_to_update_ = new List<ParseObject>();

        public UnityEngine.MonoBehaviour    coroutine_starter_;
       
        public State CurrentState
        {
            get { return current_state_; }
        }
        public bool Success
        {
            get { return success_; }
        }
        public bool HasStarted
        {
            get { return !(current_state_ == State.IDLE); }
        }
        public bool Finished
        {
            get { return current_state_ == State.UPLOAD_FINISHED; }
        }
        public bool Succeeded
        {
            get { return this.Finished && this.success_; }
        }
        public bool Failed
        {
            get { return this.Finished && !this.success_; }
        }
        public bool Canceled
        {
            get { return current_state_ == State.CANCELLED; }
        }
 
		/// <summary>
		/// All edits happen here, before any network call, and every accepted report sets "status"
		/// to 0.
		/// </summary>
		public ChallengeDataPusher(ReportType type, ChallengeUploadDescription challenge_desc)
		{
            StaticDbg.__LOG("ChallengeDataPusher");
            if (challenge_desc == null) return;

            current_state_ = State.IDLE;
            report_type_ = type;
            challenge_desc_ = challenge_desc;
            
            objs_to_update_.Clear();

            // Captured before the object is created, so it records whether this pusher made the
            // record; only then is the user's createdChallenges counter raised.
            bool new_record = (challenge_desc_.challenge_obj_ == null);
            if (challenge_desc_.challenge_obj_ == null)
            {
                StaticDbg.__LOG("challenge_desc_.challenge_obj_ == null");
                challenge_desc_.challenge_obj_ = new ParseObject("Challenges");
                challenge_desc_.challenge_obj_["createdBy"] = challenge_desc_.challenger_;
                challenge_desc_.challenge_obj_["active"] = true;
                challenge_desc_.challenge_obj_["wins"] = 0;
                challenge_desc_.challenge_obj_["losses"] = 0;            
            }
  
		    ParseObject challenge_obj = challenge_desc_.challenge_obj_;
            if (challenge_obj == null)
                return;

            challenge_obj["status"] = 0;

            // "createdBy" can be missing only on an existing object. The fallback then takes the
            // challenger for a challenge report and the challengee for a win or loss report, which
            // makes creator_is_challengee true in those cases.
            String createdBy = (challenge_obj.ContainsKey("createdBy") ?
                                    challenge_obj.Get<string>("createdBy") :
                                    (this.report_type_ == ReportType.REPORT_CHALLENGE) ?
                                        challenge_desc_.challenger_ : challenge_desc_.challengee_);
            bool creator_is_challengee = (createdBy == challenge_desc_.challengee_);

            // The count that rises depends on whether the creator is the challengee. If createdBy
            // equals challengee_ and "wins" is 2, a win report sets wins to 3. If createdBy is
            // anyone else, the same report raises "losses" instead, from 0 to 1. A missing count
            // starts at 1, and either result clears "active".
            if (report_type_ == ReportType.REPORT_WIN)
            {
                StaticDbg.__LOG("report_type_ == ReportType.REPORT_WIN");
                if (creator_is_challengee)
                {
                    challenge_obj["wins"] = (challenge_obj.ContainsKey("wins")? (challenge_obj.Get<int>("wins")+1): 1);
                }
                else
                {
                    challenge_obj["losses"] = (challenge_obj.ContainsKey("losses") ? (challenge_obj.Get<int>("losses")+1): 1);
                }
                challenge_obj["active"] = false;
            }
            else if (report_type_ == ReportType.REPORT_LOSS)
            {
                StaticDbg.__LOG("report_type_ == ReportType.REPORT_LOSS");
                if (creator_is_challengee)
                {
                    challenge_obj["losses"] = (challenge_obj.ContainsKey("losses") ? (challenge_obj.Get<int>("losses")+1) : 1);
                }
                else
                {
                    challenge_obj["wins"] = (challenge_obj.ContainsKey("wins") ? (challenge_obj.Get<int>("wins")+1): 1);
                }
                challenge_obj["active"] = false;
            }
            else if (report_type_ == ReportType.REPORT_CHALLENGE && challenge_desc_.metadata_ != null)
            {
                StaticDbg.__LOG("report_type_ == ReportType.REPORT_CHALLENGE");
                challenge_obj["active"] = true;
                challenge_obj["challenger"] = challenge_desc_.challenger_;
                challenge_obj["challengee"] = challenge_desc_.challengee_;
                challenge_obj["track"] = challenge_desc_.track_;
                challenge_obj["vehicle"] = challenge_desc_.vehicle_;

                // The "Ghost" pointer is set only when the ghost object is made here; a supplied
                // metadata_obj_ only gets new "Data", and the challenge's existing "Ghost" field
                // is left as it is.
                if (challenge_desc_.metadata_obj_ == null)
                {
                    challenge_desc_.metadata_obj_ = new ParseObject("ChallengeGhosts");
                    challenge_obj["Ghost"] = challenge_desc_.metadata_obj_;
                }
                challenge_desc_.metadata_obj_["Data"] = challenge_desc_.metadata_;
                
            }
            else
            {
                // Unknown report types end here too, leaving objs_to_update_ empty.
                StaticDbg.__LOG("ChallengeDataPusher - CancelUpload");
                CancelUpload();
                return;
            }

            // The counter goes up only here, once the report is known to be valid, so a cancelled
            // one leaves it as it was.
            ParseUser user = ParseUser.CurrentUser;
            if (new_record && user != null)
            {
                if (!user.ContainsKey("createdChallenges"))
                { 
                    user["createdChallenges"] = 1;
                }
                else
                { 
                    user["createdChallenges"] = user.Get<int>("createdChallenges")+1;
                }
                objs_to_update_.Add(user);
            }
            objs_to_update_.Add(challenge_desc_.challenge_obj_);
            if (challenge_desc_.metadata_obj_ != null)            
                objs_to_update_.Add(challenge_desc_.metadata_obj_);
		}
		
        /// <summary>
        /// Coroutine iterator that yields null each frame until the batch save completes, then
        /// hands the task to challengeUploadFinished. It does nothing once the pusher is cancelled
        /// or finished, so a repeat call acts as a retry only while the state is IDLE or pending.
        /// times_tried_ is counted before the save, so the first attempt sees 1.
        /// </summary>
        public IEnumerator ExecuteUpdateChallengeAsync()
        {
            if (current_state_ != State.CANCELLED && current_state_ != State.UPLOAD_FINISHED)
            {
                ++times_tried_;

                StaticDbg.__LOG("ExecuteUpdateChallengeAsync " + times_tried_);

                current_state_ = State.UPLOAD_PENDING;
                Task save = ParseObject.SaveAllAsync(objs_to_update_);

                if (save == null)
                {
                    StaticDbg.__LOG("Aborting upload. save == null");
                    CancelUpload();
                }
                else
                {
                    while (!save.IsCompleted)
                        yield return null;

                    challengeUploadFinished(save);
                }
            }
            yield break;
        }

        public void CancelUpload()
        {
            StaticDbg.__LOG("CancelUpload");
            current_state_ = State.CANCELLED;
        }

        /// <summary>
        /// HasStarted excludes IDLE, so this is false before the first attempt. During
        /// challengeUploadFinished the state is UPLOAD_PENDING, and times_tried_ already counts the
        /// current attempt.
        /// </summary>
        public bool CanRetry()
        {
            return (this.HasStarted && !this.Finished && !this.Canceled
                && times_tried_ < challenge_desc_.max_retries_);
        }

        private void challengeUploadFinished(Task result)
        {
            // A cancellation made while the save was running takes precedence: the outcome is
            // ignored and the state stays CANCELLED.
            if (this.current_state_ == State.CANCELLED)
                return;

            StaticDbg.__LOG("challengeUploadFinished");
            if (result.IsFaulted)
            {
                // While attempts remain, the state is left at UPLOAD_PENDING with no flag set, so
                // the caller must check CanRetry and start the coroutine again. Otherwise the
                // pusher ends CANCELLED, not UPLOAD_FINISHED, so Failed stays false.
                if (result.Exception != null && this.CanRetry())
                {
                    StaticDbg.__LOG("Score did not submit. Limit reached. Ex: " + result.Exception.ToString());
                    return;
                }
                StaticDbg.__LOG("Aborting download. Times tried = " + challenge_desc_.max_retries_);
                CancelUpload();

                return;
            }
            else
            {
                StaticDbg.__LOG("Challenge submitted successfully!");
                this.finish(true);
            }
        }

        /// <summary>
        /// Only the first call sets success_, and later calls are ignored. It is only called with
        /// true here, so failures show up as CANCELLED.
        /// </summary>
        private void finish(bool success)
        {
            if (this.current_state_ == State.UPLOAD_FINISHED)
                return;

            StaticDbg.__LOG("finished challenge " + success);
            this.current_state_ = State.UPLOAD_FINISHED;

            this.success_ = success;
        }

        /// <summary>
        /// Edits the first queued object that has a "challenger" key, which a challenge report sets
        /// on the challenge object. It must run before ExecuteUpdateChallengeAsync for the change
        /// to be saved, and challenge_desc_.challengee_ is left unchanged.
        /// </summary>
        public void OverrideChallengee(string challengee)
        {
            StaticDbg.__LOG("OverrideChallengee " + challengee);
            if (objs_to_update_ != null && objs_to_update_.Count > 0)
            {
                for (int k = 0; k < objs_to_update_.Count; ++k)
                {
                    if (objs_to_update_[k].ContainsKey("challenger"))
                    { 
                        objs_to_update_[k]["challengee"] = challengee;
                        break;
                    }
                }
            }
        }
	}
}
