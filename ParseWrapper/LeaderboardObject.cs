/*
 * Plain data holder for one leaderboard entry; it has no behavior.
 */
using UnityEngine;
using Parse;
using System;

namespace ParseWrapper
{
	public class LeaderboardObject
	{
		/// <summary>
		/// Nullable, so an entry may exist before any identifier is assigned.
		/// </summary>
		public Guid? Id{ get; set;}
		public string UserID{ get; set; }
		public string DisplayName{ get; set; }
		public int Score{ get; set; }
		public int Rank{ get; set; }

	}
}
