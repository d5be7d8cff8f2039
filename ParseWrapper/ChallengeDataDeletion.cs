/*
 * Removes or hides one challenge ParseObject on the server as a retryable sequence of coroutines.
 * A delete first removes the object under its "Ghost" key, when there is one, and then the
 * challenge itself. A hide instead rewrites the challenge's "status" and saves it. current_state_
 * records which step is pending, so calling an Execute method again resumes at the step that
 * failed, and each call counts one try against max_retries_. Nested coroutines run through
 * coroutine_starter_, which has to be assigned before either Execute method is called.
 */
using Parse;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using System.Threading.Tasks;

namespace ParseWrapper {
	public class ChallengeDataDeletion {

		/// <summary>
		/// Both Execute methods return at once in CANCELLED or DELETION_FINISHED, so no request is
		/// sent after either.
		/// </summary>
		public enum State {
			IDLE,
			CANCELLED,
			DELETING_GHOST_PENDING,
			DELETING_CHALLENGE_PENDING,
			DELETION_FINISHED
		}

		public State CurrentState { get { return current_state_; } }
		public bool Success { get { return success_; } }
		public bool HasStarted { get { return current_state_ != State.IDLE; } }
		public bool Finished { get { return current_state_ == State.DELETION_FINISHED; } }
		public bool Succeeded { get { return Finished && success_; } }
		public bool Failed { get { return Finished && !success_; } }
		public bool Canceled { get { return current_state_ == State.CANCELLED; } }

		private State current_state_;
		private bool success_;
		private int times_tried_;
		private float retry_time_;
		/// <summary>
		/// This is the number of tries allowed before a failure cancels. With 2, a failure on the
		/// first call leaves a retry, and a failure on the second call cancels, since CanRetry then
		/// checks 2 &lt; 2.
		/// </summary>
		private int max_retries_ = 2;

		private ParseObject obj_to_delete_;

		public MonoBehaviour coroutine_starter_;

		public ChallengeDataDeletion(ParseObject obj_to_delete)
		{
			current_state_ = State.IDLE;
			obj_to_delete_ = obj_to_delete;
		}

		public IEnumerator ExecuteDeleteChallengeAsync() {
			if (current_state_ == State.CANCELLED || current_state_ == State.DELETION_FINISHED) {
				yield break;
			}

			// Counted once per call, however many server requests the call makes.
			times_tried_++;

			StaticDbg.__LOG("ExecuteDeleteChallengeAsync " + times_tried_);

			switch (current_state_)
			{
				// IDLE and ghost-pending both start at the ghost; a retry after a failed challenge
				// delete goes on at the challenge.
				case State.IDLE:
				case State.DELETING_GHOST_PENDING:
					yield return coroutine_starter_.StartCoroutine(deleteGhostObject());
					break;
				case State.DELETING_CHALLENGE_PENDING:
					yield return coroutine_starter_.StartCoroutine(deleteChallengeObject());
					break;
			}
		}

		public IEnumerator ExecuteHideChallengeAsync(string hide_for) {
			if (current_state_ == State.CANCELLED || current_state_ == State.DELETION_FINISHED) {
				yield break;
			}
			
			times_tried_++;
			
			StaticDbg.__LOG("ExecuteHideChallengeAsync " + times_tried_);
			
			// The ghost-pending state matches no case here, so such a call only uses up a try.
			switch (current_state_)
			{
			case State.IDLE:
			case State.DELETING_CHALLENGE_PENDING:
				yield return coroutine_starter_.StartCoroutine(hideChallengeObject(hide_for));
				break;
			}
		}

		public void CancelDeletion()
		{
			current_state_ = State.CANCELLED;
		}

		public bool CanRetry()
		{
			return HasStarted && !Finished && !Canceled && times_tried_ < max_retries_;
		}

		IEnumerator deleteGhostObject() {
			StaticDbg.__LOG("deleteGhostObject");
			
			// A missing key and a null value both count as no ghost, and the challenge is then
			// deleted directly.
			ParseObject gho = obj_to_delete_.ContainsKey("Ghost") ? obj_to_delete_.Get<ParseObject>("Ghost") : null;
			
			if (gho == null) {
				StaticDbg.__LOG("skip GhostObject");
				yield return coroutine_starter_.StartCoroutine(deleteChallengeObject());
				yield break;
			}
			// Set before the request so that a failed ghost delete is resumed at the ghost on the
			// next call.
			current_state_ = State.DELETING_GHOST_PENDING;
			
			Task t = obj_to_delete_.Get<ParseObject>("Ghost").DeleteAsync();
			
			if (t == null) {
				StaticDbg.__LOG("Aborting deletion. Query == null");
				CancelDeletion();
				yield break;
			}
			
			// A ghost delete that did not fault goes straight on to the challenge; a failed one
			// leaves it at ghost-pending for a retry, and cancels once no retry is left.
			while(!t.IsCompleted)
			{
				yield return null;
			}
			if (!t.IsFaulted) yield return coroutine_starter_.StartCoroutine(deleteChallengeObject());
			else if (!CanRetry()) CancelDeletion();
		}
		
		IEnumerator deleteChallengeObject() {
			StaticDbg.__LOG("deleteChallengeObject");
			
			// Set before the request so a retry deletes the challenge again rather than the ghost
			// that is already gone.
			current_state_ = State.DELETING_CHALLENGE_PENDING;
			
			Task t = obj_to_delete_.DeleteAsync();
			
			if (t == null) {
				StaticDbg.__LOG("Aborting deletion. Query == null");
				CancelDeletion();
				yield break;
			}
			
			while(!t.IsCompleted)
			{
				yield return null;
			}
			
			// On a fault the state stays challenge-pending while retries remain; once the limit is
			// reached, the deletion is cancelled.
			if (t.IsFaulted)
			{
				if (t.Exception != null && CanRetry())
				{
					StaticDbg.__LOG("Challenge did not delete. Ex: " + t.Exception.ToString());
				}
				else
				{
					StaticDbg.__LOG("Aborting deletion. Times tried = " + max_retries_);
					CancelDeletion();
				}
			}
			else
			{
				finish(true);
			}
		}

		IEnumerator hideChallengeObject(string hide_for) {
			StaticDbg.__LOG("deleteChallengeObject");

			// Status is rewritten only on the first attempt; on a retry the object already holds
			// the new value and is just saved again. A hide of an unhidden challenge (status 0) by
			// its creator sets 1 and by anyone else sets 2. A hide of an already hidden one sets
			// 3, which the loader shows to nobody.
			if (current_state_ == State.IDLE && hide_for != "")
			{
				if (obj_to_delete_.ContainsKey("status") && obj_to_delete_.ContainsKey("createdBy"))
				{
					int status = obj_to_delete_.Get<int>("status");

					if (status == 0) 
					{
						string creator = obj_to_delete_.Get<string>("createdBy");
						obj_to_delete_["status"] = (hide_for == creator) ? 1 : 2;
					}
					else
					{
						obj_to_delete_["status"] = 3;
					}
				}
			}

			current_state_ = State.DELETING_CHALLENGE_PENDING;
			
			Task t = obj_to_delete_.SaveAsync();
			
			if (t == null) {
				StaticDbg.__LOG("Aborting hide. Query == null");
				CancelDeletion();
				yield break;
			}
			
			while(!t.IsCompleted)
			{
				yield return null;
			}
			
			// A failed save stays challenge-pending while retries remain and cancels after that.
			if (!t.IsFaulted)
				finish(true);
			else if (!CanRetry())
				CancelDeletion();
		}
		
		/// <summary>
		/// Takes effect once; a later call keeps the first state and result.
		/// </summary>
		void finish(bool success)
		{
			if (current_state_ == State.DELETION_FINISHED)
			{
				return;
			}

			StaticDbg.__LOG("Deleting challenges success " + success);

			current_state_ = State.DELETION_FINISHED;
			success_ = success;
		}
	}
}
