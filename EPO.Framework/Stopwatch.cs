using System;

namespace EPO.Framework
{
	/// <summary>Measures time: Start begins a new measurement, Stop ends it, Elapsed is the time measured.</summary>
	public class Stopwatch
	{
		private DateTime startedUtc;
		private TimeSpan stopped;
		private bool running;

		public void Start ()
		{
			startedUtc = DateTime.UtcNow;
			running = true;
		}

		public void Stop ()
		{
			stopped = Elapsed;
			running = false;
		}

		public TimeSpan Elapsed
		{
			get { return running ? DateTime.UtcNow - startedUtc : stopped; }
		}
	}
}
