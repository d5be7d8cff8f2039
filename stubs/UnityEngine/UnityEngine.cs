// A plain stand-in of the Unity engine, not the engine: only the members this library calls.
// Debug.Log writes to standard output; MonoBehaviour.StartCoroutine runs a routine to its end
// before returning, as the engine's frames would run it: `yield return null` waits one frame
// (a short sleep here), and a yielded Coroutine has ended before the caller resumes.
using System;
using System.Collections;
using System.Threading;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) {
			Console.WriteLine(message);
		}
	}

	public class Coroutine
	{
	}

	public class MonoBehaviour
	{
		private const int FRAME_MS_ = 5;

		public Coroutine StartCoroutine(IEnumerator routine) {
			while (routine.MoveNext()) {
				if (routine.Current == null) {
					Thread.Sleep(FRAME_MS_);
				}
			}
			return new Coroutine();
		}
	}
}
