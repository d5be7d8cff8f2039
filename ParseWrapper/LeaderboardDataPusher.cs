/*
 * Uploads one player's leaderboard score to Parse, along with an optional linked metadata blob,
 * through a resumable state machine run as Unity coroutines. ExecuteUploadScoreAsync reads
 * current_state_ and resumes at the matching step. The steps are: find the player's existing row
 * by object id or by userID, optionally fetch the row's linked "Ghost" object, optionally estimate
 * the player's rank, then save the row and the metadata in one call. Each network step polls its
 * Parse Task once per frame and records progress in current_state_. Callers read that state
 * through the public properties to decide whether to call ExecuteUploadScoreAsync again.
 * coroutine_starter_ must be assigned before the first call, because every nested step is started
 * through it.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Parse;

namespace ParseWrapper
{
    public class LeaderboardDataPusher
    {
        /// <summary>
        /// Declared order matters. startUpload tests for a value below USERSCORE_PENDING, so IDLE,
        /// CANCELLED and both CHECK_* states sort before the rank states, and the upload states
        /// sort after them.
        /// </summary>
        public enum State
        {
            IDLE                        = 0,
            CANCELLED                   = 1,
            CHECK_EXISTING_SCORE_PENDING        = 2,
            CHECK_EXISTING_METADATA_PENDING     = 3,
            USERSCORE_PENDING           = 4,
            USERSCORE_FINISHED          = 5,
            UPLOAD_METADATA_PENDING     = 6,
            UPLOAD_METADATA_FINISHED    = 7,
            UPLOAD_FINISHED             = 8,
        }

        /// <summary>
        /// Shared with the caller. fetchedExistingObject clears its entry_id_ after a failed fetch,
        /// so the next attempt searches by userID instead.
        /// </summary>
        private UploadDescription upload_data_;
        private bool get_userrank_;

        private State current_state_;

        private bool success_;

        /// <summary>
        /// -1 means not known yet. startUpload writes a rank column only when this is above zero.
        /// </summary>
        private int userrank_ = -1;
        private int userscore_ = -1;
        private bool pending_userrank_request_;

        /// <summary>
        /// Counts every call to ExecuteUploadScoreAsync, including calls that find nothing to
        /// resume. CanRetry compares it with max_retries_.
        /// </summary>
        private int times_tried_;

        private float retry_time_;
        /// <summary>
        /// Chooses between a server-side CountAsync and a capped, manual FindAsync in
        /// RequestUserRank. It starts false, and userCountingFinished sets it false after a
        /// counting failure that can still be retried.
        /// </summary>
        private bool supports_parse_counting_;
        /// <summary>
        /// The existing leaderboard row, set only when the fetched object holds a score column. Its
        /// UpdatedAt is the reference time used to split tied scores into older and newer.
        /// </summary>
        private ParseObject user_obj_;
        /// <summary>
        /// Index 0 is the leaderboard row, which is null until startUpload creates one. Index 1,
        /// when present, is the metadata object. Both are passed to a single SaveAllAsync call.
        /// </summary>
        private List<ParseObject> objs_to_update_ = new List<ParseObject>();
        /// <summary>
        /// Row cap for manual counting. A result shorter than this is taken to be the complete set
        /// of rows that are better than or equal to the new score.
        /// </summary>
        private int max_entries_ = -1; //used for manual rank counting

        /// <summary>
        /// Every nested coroutine is started through this component, so it must be set before
        /// ExecuteUploadScoreAsync runs.
        /// </summary>
        public MonoBehaviour coroutine_starter_;

        public State CurrentState { get { return current_state_; } }
        public bool Success{ get { return success_; } }
        public int UserRank { get { return userrank_; } }
        public int UserScore { get { return userscore_; } }
        public bool PendingUserRankRequest { get { return pending_userrank_request_; } }

        /// <summary>
        /// Any state other than IDLE counts as started, including CANCELLED.
        /// </summary>
        public bool HasStarted { get { return current_state_ != State.IDLE; } }
        public bool Finished { get { return current_state_ == State.UPLOAD_FINISHED; } }
        /// <summary>
        /// Succeeded and Failed can only be true after UPLOAD_FINISHED. A cancelled upload is
        /// neither.
        /// </summary>
        public bool Succeeded { get { return Finished && success_; } }
        public bool Failed { get { return Finished && !success_; } }
        public bool Canceled { get { return current_state_ == State.CANCELLED; } }

        /// <summary>
        /// Inputs for one upload: the target class and column prefix, the scoring direction, the
        /// score, the player's identity and optional metadata bytes.
        /// </summary>
        public class UploadDescription
        {   
            /// <summary>
            /// True means lower scores rank higher. It flips both the keep-old-score test and the
            /// rank query's comparison and sort order.
            /// </summary>
            public bool sort_lowest_best_;
            public bool is_competition_;

            public int score_;
            public int event_id_;
            public int max_retries_;
            public string lb_name_;
            public string metadata_location_;
            public string userid_;
            public string entry_id_;
            public string ghost_id_;
            /// <summary>
            /// Prepended to "Score" and "Ghost" to form column names, so one class can hold several
            /// score columns side by side.
            /// </summary>
            public string upload_prefix_;

            /// <summary>
            /// Null means no metadata, and then both the Ghost fetch and the metadata object are
            /// skipped.
            /// </summary>
            public byte[] uploaded_metadata_ = null;
            

            public UploadDescription(int event_id)
            {
                sort_lowest_best_ = true;
                is_competition_ = false;
                score_ = -1;
                // With 2, one retry is allowed. The first call leaves times_tried_ at 1, and 1 < 2
                // permits a retry. The second call leaves it at 2, so a second failure cancels.
                max_retries_ = 2;

                event_id_ = event_id;
                userid_ = "";
                entry_id_ = "";
                lb_name_ = "";
                metadata_location_ = "";
                upload_prefix_ = "";
                uploaded_metadata_ = null;
            }

            public void SetPlayerData(string upload_id, string ghost_id)
            {
                // A non-empty id makes checkExistingScore fetch that row directly instead of
                // searching by userID.
                entry_id_ = upload_id;
                ghost_id_ = ghost_id;
            }
        }

        public LeaderboardDataPusher(UploadDescription upload_data, bool get_userrank)
        {
            upload_data_ = upload_data;
            get_userrank_ = get_userrank;
            current_state_ = State.IDLE;
        }

        // Retryable Upload Wrapper
        // It can be canceled before ever starting, so don't rely on HasStarted for return false.
        public IEnumerator ExecuteUploadScoreAsync()
        {
            // Incremented before the state is checked, so calls that resume nothing still count
            // toward max_retries_.
            ++times_tried_;
            StaticDbg.__LOG("ExecuteUploadScoreAsync " + times_tried_);
            // Resumes at the step that last stopped. Lookup states repeat their lookup, and
            // UPLOAD_METADATA_PENDING saves the already prepared objects again. The rank,
            // cancelled and finished states do nothing.
            switch (current_state_)
            {
                case State.IDLE:
                case State.CHECK_EXISTING_SCORE_PENDING:
                    yield return coroutine_starter_.StartCoroutine(checkExistingScore());
                    break;
                case State.CHECK_EXISTING_METADATA_PENDING:
                    // The leaderboard row from the earlier lookup is kept at index 0, so only the
                    // Ghost fetch is repeated.
                    if (objs_to_update_.Count > 0)
                    {
                        yield return coroutine_starter_.StartCoroutine(checkExistingMetadata(objs_to_update_[0]));
                    }
                    break;
                case State.UPLOAD_METADATA_PENDING:
                    yield return coroutine_starter_.StartCoroutine(startUpload());
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Finds the player's existing row. A completed query passes to fetchedExistingObject or
        /// searchedExistingUser, and both feed proceedWithFetchedResult. A faulted query leaves the
        /// state at CHECK_EXISTING_SCORE_PENDING for the caller to retry.
        /// </summary>
        private IEnumerator checkExistingScore()
        {
            current_state_ = State.CHECK_EXISTING_SCORE_PENDING;

            ParseQuery<ParseObject> query = null;
            // With an object id the row is fetched directly. Otherwise every row whose userID
            // matches is requested, and the first non-null one is used.
            if (upload_data_.entry_id_ != "")
            {
                query = ParseObject.GetQuery(upload_data_.lb_name_);

                var query_data = query.GetAsync(upload_data_.entry_id_);
                // A null task cannot be polled, so the upload is cancelled instead of being left
                // pending.
                if (query_data == null)
                {
                    StaticDbg.__LOG("Aborting upload. existing object query == null");
                    CancelUpload();
                    yield break;
                }

                while (!query_data.IsCompleted) yield return null;

                yield return coroutine_starter_.StartCoroutine(fetchedExistingObject(query_data));
            }
            else
            {   
                query = ParseObject.GetQuery(upload_data_.lb_name_).WhereEqualTo("userID", upload_data_.userid_);

                var query_data = query.FindAsync();
                if (query_data == null)
                {
                    StaticDbg.__LOG("Aborting upload. existing user query == null");
                    CancelUpload();
                    yield break;
                }

                while (!query_data.IsCompleted) yield return null;

                yield return coroutine_starter_.StartCoroutine(searchedExistingUser(query_data));
            }
        }

        /// <summary>
        /// Fetches the object the row links under prefix + "Ghost". On success,
        /// proceedWithFetchedResult stores it at index 1 and starts the upload, because the state
        /// is now CHECK_EXISTING_METADATA_PENDING.
        /// </summary>
        private IEnumerator checkExistingMetadata(ParseObject obj)
        {
            current_state_ = State.CHECK_EXISTING_METADATA_PENDING;

            var metadata = obj.Get<ParseObject>(upload_data_.upload_prefix_ + "Ghost");
            var metadata_query = metadata.FetchIfNeededAsync();
            if (metadata_query == null)
            {
                StaticDbg.__LOG("Aborting upload. metadata query == null");
                CancelUpload();
                yield break;
            }

            while (!metadata_query.IsCompleted) yield return null;

            yield return coroutine_starter_.StartCoroutine(fetchedExistingObject(metadata_query));
        }

        private IEnumerator fetchedExistingObject(Task<ParseObject> result)
        {
            // A cancel issued while the task was running drops the result here.
            if (current_state_ == State.CANCELLED) yield break;
                
            StaticDbg.__LOG("fetchedExistingObject " + (!result.IsFaulted));
            if (result.IsFaulted)
            {
                StaticDbg.__LOG("Could not fetch existing object. Limit reached");
                // Clearing the id makes the next lookup search by userID. The state stays pending,
                // so ExecuteUploadScoreAsync repeats the lookup on the next call.
                upload_data_.entry_id_ = "";
            }
            else
            {
                yield return coroutine_starter_.StartCoroutine(proceedWithFetchedResult(result.Result));
            }
        }

        private IEnumerator searchedExistingUser(Task<IEnumerable<ParseObject>> result)
        {
            if (current_state_ == State.CANCELLED) yield break;
                
            StaticDbg.__LOG("searchedExistingUser " + (!result.IsFaulted));
            if (result.IsFaulted)
            {
                StaticDbg.__LOG("Could not find existing user. Limit reached");
            }
            else
            {
                ParseObject fetched_obj = null;

                // Takes the first non-null match. With no match, fetched_obj stays null, which
                // leads startUpload to create a new row.
                foreach (var o in result.Result)
                {
                    if (o != null)
                    {
                        fetched_obj = o;
                        break;
                    }
                }

                yield return coroutine_starter_.StartCoroutine(proceedWithFetchedResult(fetched_obj));
            }
        }

        /// <summary>
        /// Decides whether an upload is needed. If the stored score is at least as good, it
        /// finishes without uploading. Otherwise it queues the object and moves on to the Ghost
        /// fetch or the upload. The same method handles the leaderboard row and then, in the
        /// metadata state, the Ghost object, so the list receives index 0 and then index 1.
        /// </summary>
        private IEnumerator proceedWithFetchedResult(ParseObject fetched_obj)
        {
            StaticDbg.__LOG("proceedWithFetchedResult " + current_state_);

            if (fetched_obj != null && fetched_obj.ContainsKey(upload_data_.upload_prefix_ + "Score"))
            {
                user_obj_ = fetched_obj;
                var old_score = user_obj_.Get<int>(upload_data_.upload_prefix_ + "Score");
                // && binds before ||. Example with lowest best: old 50 and new 60 gives 50 <= 60,
                // so the old score stands and nothing is uploaded. A new 40 fails the test and the
                // upload proceeds. Equal scores keep the old row.
                if (upload_data_.sort_lowest_best_ && old_score <= upload_data_.score_ || 
                    !upload_data_.sort_lowest_best_ && old_score >= upload_data_.score_)
                {
                    // This counts as success. When a rank was requested, the stored score and any
                    // stored rank are reported instead of being computed.
                    current_state_ = State.UPLOAD_METADATA_FINISHED;
                    finish(true);
                    if (get_userrank_)
                    {
                        userscore_ = old_score;
                        if (user_obj_.ContainsKey("rank"))
                        {
                            userrank_ = user_obj_.Get<int>("rank");
                        }
                    }
                    yield break;
                }
            }

            // A null is queued too, and startUpload replaces a null at index 0 with a new row.
            objs_to_update_.Add(fetched_obj);

            if (current_state_ == State.CHECK_EXISTING_SCORE_PENDING)
            {
                // The Ghost is fetched only when there is new metadata and the row already links
                // one, so that object is updated instead of a second one being created.
                if (upload_data_.uploaded_metadata_ != null && fetched_obj != null && fetched_obj.ContainsKey(upload_data_.upload_prefix_ + "Ghost"))
                {
                    StaticDbg.__LOG("Fetching Ghost");
                    yield return coroutine_starter_.StartCoroutine(checkExistingMetadata(fetched_obj));
                }
                else
                {
                    yield return coroutine_starter_.StartCoroutine(startUpload());
                }
            }
            else if (current_state_ == State.CHECK_EXISTING_METADATA_PENDING)
            {
                yield return coroutine_starter_.StartCoroutine(startUpload());
            }
        }

        /// <summary>
        /// Fills and saves the queued objects. When a rank is wanted, RequestUserRank runs first,
        /// but only while the state sorts before USERSCORE_PENDING, so a retry from
        /// UPLOAD_METADATA_PENDING skips it. Index 0 must already exist, and
        /// proceedWithFetchedResult adds it before any call here.
        /// </summary>
        private IEnumerator startUpload()
        {
            if (get_userrank_ &&
                current_state_ < State.USERSCORE_PENDING)
            {
                yield return coroutine_starter_.StartCoroutine(RequestUserRank());
                // Only a cancelling rank step stops the upload. A retryable counting failure
                // leaves USERSCORE_FINISHED, and the upload continues without a rank.
                if (current_state_ == State.CANCELLED) yield break;
            }

            StaticDbg.__LOG("startUpload " + upload_data_.lb_name_);
            // Set before saving so that a failed save is resumed here by ExecuteUploadScoreAsync.
            current_state_ = State.UPLOAD_METADATA_PENDING;
            if (objs_to_update_[0] == null) objs_to_update_[0] = new ParseObject(upload_data_.lb_name_);
                
            objs_to_update_[0]["userID"] = upload_data_.userid_;
            objs_to_update_[0]["userPtr"] = ParseUser.CurrentUser;
            // userrank_ stays -1 when no rank was computed, so no rank column is written.
            if (userrank_ > 0)
                objs_to_update_[0]["rank"] = userrank_;
            objs_to_update_[0][upload_data_.upload_prefix_ + "Score"] = upload_data_.score_;

            if (upload_data_.uploaded_metadata_ != null)
            {
                var ghost_key = upload_data_.upload_prefix_ + "Ghost";
                // Creates the metadata object when none was fetched, whether index 1 is missing or
                // null, and points the row's ghost column at it.
                if (objs_to_update_.Count < 2 || objs_to_update_[1] == null)
                {
                    if (objs_to_update_.Count < 2)
                    {
                        objs_to_update_.Add(new ParseObject(upload_data_.metadata_location_));
                    }
                    else
                    {
                        objs_to_update_[1] = new ParseObject(upload_data_.metadata_location_);
                    }
                    objs_to_update_[0][ghost_key] = objs_to_update_[1];
                }
                else if (!objs_to_update_[0].ContainsKey(ghost_key) || objs_to_update_[0][ghost_key] == null)
                {
                    objs_to_update_[0][ghost_key] = objs_to_update_[1];
                }

                objs_to_update_[1]["Data"] = upload_data_.uploaded_metadata_;
            }
                
            // The row and its metadata are saved in one call, and a retry saves the same list
            // again.
            var save_task = ParseObject.SaveAllAsync(objs_to_update_);
            if (save_task == null)
            {
                StaticDbg.__LOG("Aborting upload. save == null");
                CancelUpload();
                yield break;
            }

            while (!save_task.IsCompleted) yield return null;

            uploadFinished(save_task);
        }

        private void uploadFinished(Task result)
        {
            // A cancel issued during the save discards the result, and finish is not called.
            if (current_state_ == State.CANCELLED) return;

            StaticDbg.__LOG("uploadFinished");
            if (result.IsFaulted)
            {
                // A fault with an exception and retries left keeps UPLOAD_METADATA_PENDING so the
                // caller can resume. Any other fault cancels.
                if (result.Exception != null && CanRetry())
                {
                    StaticDbg.__LOG("Score did not submit. Limit reached. Ex: " + result.Exception.ToString());
                }
                else
                {
                    StaticDbg.__LOG("Aborting download. Times tried = " + upload_data_.max_retries_);
                    CancelUpload();
                }
            }
            else
            {
                StaticDbg.__LOG("Score submitted successfully!");
                // The intermediate state is replaced by UPLOAD_FINISHED inside finish.
                current_state_ = State.UPLOAD_METADATA_FINISHED;
                finish(true);
            }
        }
            
        // Extra Options
        public void CancelUpload()
        {
            // Only changes the state. A running task continues, and the completion steps that test
            // for CANCELLED drop its result.
            current_state_ = State.CANCELLED;
        }

        public bool CanRetry()
        {
            // True while the upload has left IDLE, has not reached UPLOAD_FINISHED, and fewer
            // calls than max_retries_ have been made.
            return HasStarted && !Finished && times_tried_ < upload_data_.max_retries_;
        }

        /// <summary>
        /// Estimates the player's rank among rows that score at least as well as the new score.
        /// With an empty lb_name_ it does nothing and the state is left unchanged.
        /// </summary>
        public IEnumerator RequestUserRank()
        {
            if (upload_data_.lb_name_ != "")
            {
                current_state_ = State.USERSCORE_PENDING;

                ParseQuery<ParseObject> query = null;
                // Selects every row whose score is at least as good as this one; the player's new
                // score is not saved yet, so it is not among them.
                if (upload_data_.sort_lowest_best_)
                {
                    query = ParseObject.GetQuery(upload_data_.lb_name_).WhereLessThanOrEqualTo(upload_data_.upload_prefix_ + "Score", upload_data_.score_);
                }
                else
                {
                    query = ParseObject.GetQuery(upload_data_.lb_name_).WhereGreaterThanOrEqualTo(upload_data_.upload_prefix_ + "Score", upload_data_.score_);
                }


                if (upload_data_.sort_lowest_best_)
                {
                    // Sorting best first means the capped manual fetch keeps the best rows, so the
                    // stored ranks it reads come from the top of the board.
                    query = query.OrderBy(upload_data_.upload_prefix_ + "Score");
                }
                else
                {
                    query = query.OrderByDescending(upload_data_.upload_prefix_ + "Score");
                }

                // Counting returns only a number. The other branch fetches up to 100 rows and
                // derives the rank from them.
                if (supports_parse_counting_)
                {
                    var query_rank = query.CountAsync();
                    if (query_rank == null)
                    {
                        StaticDbg.__LOG("Aborting upload. counting query == null");
                        CancelUpload();
                        yield break;
                    }

                    while (!query_rank.IsCompleted) yield return null;

                    userCountingFinished(query_rank);
                }
                else
                {
                    // Actually count the rank, Hold the phone.
                    max_entries_ = 100;
                    // A full page of 100 rows is treated as possibly incomplete, and
                    // userScoreLoadFinished then estimates the rank.
                    query = query.Limit(max_entries_);
                    var query_data = query.FindAsync();
                    if (query_data == null)
                    {
                        StaticDbg.__LOG("Aborting upload. userrank query == null");
                        CancelUpload();
                        yield break;
                    }

                    while (!query_data.IsCompleted) yield return null;

                    userScoreLoadFinished(query_data);
                }
            }
        }
            
        /// <summary>
        /// Derives the rank from the fetched rows. If the task faulted, reading result.Result
        /// throws, and the catch logs it with userrank_ left unchanged.
        /// </summary>
        private void userScoreLoadFinished(Task<IEnumerable<ParseObject>> result)
        {
            current_state_ = State.USERSCORE_FINISHED;

            try
            {
                double min_time_from_more_recent_entry = 0.0;
                int num_faster_dupe_scores = 0;
                int num_entries = 0;
                int num_more_recent_dupe_scores = 0;
                int num_same_older = 0;
                int num_same_newer = 0;

                int check_userScore = upload_data_.score_;
                // A score above zero that is already known is kept. Otherwise the new score
                // becomes the reported score.
                if (userscore_ > 0)
                {
                    if ((upload_data_.sort_lowest_best_ && userscore_ < upload_data_.score_) || 
                        (!upload_data_.sort_lowest_best_ && userscore_ > upload_data_.score_))
                    {
                        check_userScore = userscore_;
                    }
                }
                else
                {
                    userscore_ = check_userScore;
                }

                var now = DateTime.UtcNow;
                // Reference time for ties: the existing row's last update, or now for a player
                // without a row.
                var curr_obj_time = now;
                if (user_obj_ != null && user_obj_.UpdatedAt != null)
                {
                    curr_obj_time = user_obj_.UpdatedAt.Value;
                    curr_obj_time = curr_obj_time.ToUniversalTime();
                }
                foreach (var i in result.Result)
                {
                    // Counted before the filter, so num_entries covers every returned row,
                    // including the player's own row and rows without a rank or userID.
                    ++num_entries;
                    if (!i.ContainsKey("rank") || !i.ContainsKey("userID") || upload_data_.userid_ == i.Get<string>("userID")) continue;

                    var i_time = i.UpdatedAt != null ? i.UpdatedAt.Value.ToUniversalTime() : now;
                    var entrydt = now.Subtract(i_time);
                    var entry_minutes = entrydt.TotalMinutes;
                    // Tracks the most recently updated row of another player, with 0.0 meaning
                    // none found yet. It keeps that row's stored rank and the number of rows ahead
                    // of it in the sorted list.
                    if (min_time_from_more_recent_entry == 0.0 || entry_minutes < min_time_from_more_recent_entry)
                    {
                        min_time_from_more_recent_entry = entry_minutes;
                        num_faster_dupe_scores = i.Get<int>("rank");
                        num_more_recent_dupe_scores = num_entries - 1;
                    }
                    int other_score = i.Get<int>(upload_data_.upload_prefix_ + "Score");
                    // Ties with the new score are split by whether they were updated before the
                    // player's reference time.
                    if (other_score == upload_data_.score_)
                    {
                        if ((curr_obj_time.Subtract(i_time)).TotalSeconds > 0.0)
                        {
                            ++num_same_older;
                        }
                        else
                        {
                            ++num_same_newer;
                        }
                    }
                }
                if (num_entries < max_entries_)
                {
                    StaticDbg.__LOG("num_entries " + num_entries + " num_same_newer " + num_same_newer);
                    // This is the whole list (assuming no-one else clicked submit in the couple of ms it took to upload this entry).
                    // So the rank is simply the number of entries - number of entries with same score and more recent create time than this user.
                    userrank_ = num_entries - num_same_newer + 1;
                }
                else
                {
                    // This is scary. If we're uploading a relatively poor score there's a chance that a bunch of devs
                    // uploading scores in the 60s were not counted for this user.
                    // Conversely, if we are uploading a good score, then other entries in excess of 100 might mean
                    // that our actual rank is much lower than we believe.
                    // If this player posts multiple entries we then have a chance that a more recent dupe score entry
                    // might not have been counted, since we have no idea about the distance in time between entries/
                    // We'll do our best to estimate something plausible.
                    if (num_faster_dupe_scores < max_entries_)
                        num_faster_dupe_scores = max_entries_;
                    // Example: the newest other row has stored rank 40 and sits at position 5 with
                    // 3 older ties. The rank is raised to 100, giving 100 + 5 + 3 = 108.
                    userrank_ = num_faster_dupe_scores + num_more_recent_dupe_scores + num_same_older;
                }
            }
            catch (Exception e)
            {
                StaticDbg.__LOG("Failed to evaluate user score. Exception: " + e.ToString());
            }
            StaticDbg.__LOG("found rank " + userrank_ + " and score " + userscore_);
        }

        /// <summary>
        /// Takes the server count. On a retryable fault, manual counting is selected for later
        /// calls and the state stays USERSCORE_FINISHED, so startUpload saves without a rank. Any
        /// other fault cancels.
        /// </summary>
        private void userCountingFinished(Task<int> result)
        {
            current_state_ = State.USERSCORE_FINISHED;

            if (result.IsFaulted)
            {
                if (result.Exception != null && CanRetry())
                {
                    supports_parse_counting_ = false; // Anonymous or unauthorized access counting. Very sad.
                    StaticDbg.__LOG("Aborting upload. counting failed. Ex " + result.Exception.ToString());
                }
                else
                {
                    CancelUpload();
                    if (result.Exception != null)
                    {
                        StaticDbg.__LOG("Aborting upload. counting failed. Ex " + result.Exception.ToString());
                    }
                    else
                    {
                        StaticDbg.__LOG("Aborting upload. counting failed.");
                    }
                }
            }
            else
            {
                int check_userScore = upload_data_.score_;
                if (userscore_ > 0)
                {
                    if ((upload_data_.sort_lowest_best_ && userscore_ < upload_data_.score_) || 
                        (!upload_data_.sort_lowest_best_ && userscore_ > upload_data_.score_))
                    {
                        check_userScore = userscore_;
                    }
                }
                else
                {
                    userscore_ = check_userScore;
                }
                // The count holds the rows at least as good, ties included, but not the player's
                // own new score, so the 1-based rank is one more.
                userrank_ = result.Result + 1;
                StaticDbg.__LOG("found rank " + userrank_ + " and score " + userscore_);
            }
        }

        /// <summary>
        /// Only the first call takes effect, which fixes success_ and logs the ids the save
        /// assigned.
        /// </summary>
        private void finish(bool success)
        {
            if (current_state_ == State.UPLOAD_FINISHED) return;

            StaticDbg.__LOG("finished upload " + success);
            current_state_ = State.UPLOAD_FINISHED;
            success_ = success;
            if (success_ && objs_to_update_.Count > 0 && objs_to_update_[0] != null)
            {
                var id = objs_to_update_[0].ObjectId;
                var metadata_id = (objs_to_update_.Count > 1 && objs_to_update_[1] != null) ? objs_to_update_[1].ObjectId : "";
                StaticDbg.__LOG("Saved object ids " + id + " " + metadata_id);
            }
        }
    }
}
