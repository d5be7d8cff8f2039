/*
 * Wraps one downloaded challenge ParseObject together with the two flags the loader computes for
 * the current user, ownership and visibility. Each field getter returns "" or 0 when the object is
 * null or lacks the key, so callers can read an incomplete record without checks.
 */
using Parse;
using UnityEngine;

namespace ParseWrapper {
	public class ChallengeDescription {
		public ChallengeDescription(bool own_challenge, bool is_visible, ParseObject obj)
		{
			own_challenge_ = own_challenge;
			is_visible_ = is_visible;
			obj_ = obj;
		}

		private bool own_challenge_;
		private bool is_visible_;
		private ParseObject obj_;

		public bool OwnChallenge { get { return own_challenge_; } }
		/// <summary>
		/// Only visibility can change after construction; the object and ownership are fixed.
		/// </summary>
		public bool IsVisible { get { return is_visible_; } set { is_visible_ = value; } }
		public bool IsValid { get { return (obj_ != null); } } 
		/// <summary>
		/// A record without the "active" key counts as inactive.
		/// </summary>
		public bool IsActive { get { return (obj_ != null && obj_.ContainsKey("active") && obj_.Get<bool>("active")); } }

		public string ChallengeID { get { return (obj_ != null) ? obj_.ObjectId : ""; } }
		public string CreatedBy { get { return (obj_ != null && obj_.ContainsKey("createdBy")) ? obj_.Get<string>("createdBy") : ""; } }
		public string Challenger { get { return (obj_ != null && obj_.ContainsKey("challenger")) ? obj_.Get<string>("challenger") : ""; } }
		public string Challengee { get { return (obj_ != null && obj_.ContainsKey("challengee")) ? obj_.Get<string>("challengee") : ""; } }
		public int Track { get { return (obj_ != null && obj_.ContainsKey("track")) ? obj_.Get<int>("track") : 0; } }
		public int Vehicle { get { return (obj_ != null && obj_.ContainsKey("vehicle")) ? obj_.Get<int>("vehicle") : 0; } }
		public int Wins { get { return (obj_ != null && obj_.ContainsKey("wins")) ? obj_.Get<int>("wins") : 0; } }
		public int Losses { get { return (obj_ != null && obj_.ContainsKey("losses")) ? obj_.Get<int>("losses") : 0; } }

		public int DaysSinceLastUpdate
		{
			get
			{
				if (obj_ != null && obj_.UpdatedAt != null)
				{
					// Both sides are compared in UTC, so the player's time zone does not matter; a
					// future timestamp gives 0 or a negative number.
					System.DateTime now = System.DateTime.UtcNow;

					System.TimeSpan diff = now.Subtract(obj_.UpdatedAt.Value.ToUniversalTime());

					// The cast truncates toward zero, so 1.9 days gives 1 and only full days
					// count.
					return (int)diff.TotalDays;
				}
				return 0;
			}
		}

		public ParseObject FullObject { get { return obj_; } }
	}
}
