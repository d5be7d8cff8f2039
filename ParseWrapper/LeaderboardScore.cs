/*
 * Holds one leaderboard row: user id, shortened display name, score, rank, linked player id,
 * update time and optional metadata link or bytes. Only rank, metadata and update time can change
 * after construction.
 */
using System;

namespace ParseWrapper
{
	public class LeaderboardScore
	{
        private string fb_id_ = "";
		private string metadata_link_ = "";
		private byte[] metadata_buffer_ = null;
        private DateTime updated_at_;

		private string user_id_ = "";
		private string user_ = "";
		private int score_ = -1;
		private int rank_ = -1;

		public LeaderboardScore (string user_id, string user_name, int rank, int score, string fb_id)
		{
			user_id_ = user_id;
			user_ = getFormatedUserName(user_name);
			rank_ = rank;
			score_ = score;

            fb_id_= fb_id;
		}        
		
        public string FBUserID
        {
            get { return fb_id_; }
        }
		public string MetadataLink
		{
			get { return metadata_link_; }
			set { metadata_link_ = value; }	
		}
		public byte[] MetadataBuffer
		{
			get { return metadata_buffer_; }
			set { metadata_buffer_ = value; }	
		}
		public string UserID
		{
			get { return user_id_; }		
		}
		public string Username
		{
			get { return user_; }		
		}
		public int Score
		{
			get { return score_; }		
		}
		public int Rank
		{
			get { return rank_; }
			set { rank_ = value; }
		}
        public DateTime UpdatedAt
        {
            get { return updated_at_; }
            set { updated_at_ = value; }
        }

        /// <summary>
        /// Shortens a full name to its first word plus the next letter and a dot. "Abc Defg" has
        /// its space at index 3 and a length of 8, which is more than 6, so it becomes "Abc D.".
        /// When two or fewer characters follow the space ("Abc De"), only "Abc" is kept. With no
        /// space, or a leading space, the name is returned unchanged, and null or empty gives "".
        /// </summary>
        private string getFormatedUserName(string name)
        {
            if (String.IsNullOrEmpty(name))
                return "";

            int pos = name.IndexOf(" ");
            if (pos <= 0)
                return name;

            return (name.Length > pos + 3) ? name.Substring(0, pos + 2) + "." : name.Substring(0, pos);
        }
	}
}
