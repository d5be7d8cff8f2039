/*
 * Logs through Unity only when DEBUG_LOG_ENABLED_ is set.
 */
using UnityEngine;

public static class StaticDbg
{
	public static bool DEBUG_LOG_ENABLED_;
	
	public static void __LOG(string text) {
		if(DEBUG_LOG_ENABLED_) {
			Debug.Log(text);
		}
	}
}
