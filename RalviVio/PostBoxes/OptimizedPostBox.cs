namespace RalviVio.PostBoxes
{
	using EPO.Framework;
	using EPO.Framework.Messaging;
	using EPO.Framework.Threading;
	using System;
	using System.Collections;
	using System.Threading;

	///<summary>
	///A post box which does mix of many postboxes (FileListPostBoxes) and MemoryPostBox.
	///<p>
	///It keeps track of the messages in memory. When some time has passed an no one has tried to extract something
	///from the post box, everything is written in the files. As such, when things are happening normally, it is
	///a MemoryPostBox. When there is too much activity or when processing is done slowly, messages
	///are automatically written in files to save memory resources.
	///</p>
	/// <seealso cref="FileListPostBoxes"/><seealso cref="MemoryPostBox"/>
	///</summary>
	public class OptimizedPostBox : PostBox
	{
		private static ArrayList allOptimizedPostBoxes = new ArrayList ();
		private readonly PostBox realStoragePostBox;
		private readonly int maxCostCountInMemory = 100;
		private readonly TimeSpan writeAllWhenNotReadingForTime = TimeSpan.FromSeconds (5);
		private readonly bool storeAsString = false;
		private readonly bool uncacheXml = true;
		private readonly bool allowKeepingWeakReferenceIfUncachingXml = true;

		private ManualResetEvent waitHandle = new ManualResetEvent (false);
		private ArrayList internalStorage = new ArrayList ();
		private long internalStorageCostCount = 0;
		private bool haveAnyInRealPostBox = true;
		private DateTime lastExtractAt = DateTime.MinValue;
		private bool allowPeriodicallyCheck = true;

		private static MonitorThread postBoxMonitorThread = null;
		private static readonly TimeSpan checkWhenNotReadingInterval = TimeSpan.FromSeconds (2);

		/// <summary>
		/// Constructor of the OptimizedPostBox class.
		/// </summary>
		/// <param name="realStoragePostBox">
		/// A post box used to store the content of this post box <br/>
		/// when there are too many messages in memory.
		/// <note>
		/// Do not use this post box for anything else, it will be managed automatically by the optimized post box.
		/// </note>
		/// </param>
		public OptimizedPostBox (PostBox realStoragePostBox) : base (realStoragePostBox.Name)
		{
			this.realStoragePostBox = realStoragePostBox;

			PeriodicallyCheck ();

			lock (allOptimizedPostBoxes) {
				if (allOptimizedPostBoxes.Count == 0) {
					if (postBoxMonitorThread != null) {
						postBoxMonitorThread.AskToQuit ();
						postBoxMonitorThread = null;
					}
					MonitorThread m = new MonitorThread ();
					m.Start ();
					postBoxMonitorThread = m;
				}
				allOptimizedPostBoxes.Add (this);
			}
		}

		/// <summary>See mother method in Object class</summary>
		/// <overloads/>
		protected override void Dispose (bool disposed)
		{
			base.Dispose (disposed);
			if (disposed) {
				WriteAllToFile ();
				realStoragePostBox.Dispose ();
				waitHandle.Close ();

				lock (allOptimizedPostBoxes) {
					allOptimizedPostBoxes.Remove (this);
					if (allOptimizedPostBoxes.Count == 0) {
						if (postBoxMonitorThread != null) {
							postBoxMonitorThread.AskToQuit ();
							postBoxMonitorThread = null;
						}
					}
				}
			}
		}

		// This is an optimization, only to get rid of some weak references being allocated
		private void ClearInternalStorage ()
		{
			internalStorage = new ArrayList (internalStorage.ToArray ());
		}

		/// <summary>
		/// Forces all the messages stored in memory to be saved in real storage post box. <br/>
		/// This method is useful if you know things will stop for a while, and you can continue processing later, but you do not want to keep
		/// references in memory.
		/// </summary>
		/// <returns><c>True</c> if messages have been written, <c>false</c> if no message were written (memory was empty).</returns>
		protected bool WriteAllToFile ()
		{
			lock (this) {
				bool something = false;

				while (true) {
					if (internalStorage.Count <= 0) {
						break;
					}
					object obj = internalStorage [0];
					Message message = (obj as Message);
					if (message == null) {
						message = new Message (obj.ToString ());
					}
					realStoragePostBox.Store (message);
					internalStorage.RemoveAt (0);
					ClearInternalStorage ();
					haveAnyInRealPostBox = true;
					internalStorageCostCount -= MessageCost (message);
					something = true;
				}
				internalStorageCostCount = 0;

				return something;
			}
		}

		/// <summary>
		/// Called periodically, will call WriteAllToFile() if no one has been reading messages for a while.
		/// </summary>
		protected void PeriodicallyCheck ()
		{
			lock (this) {
				if (!allowPeriodicallyCheck) {
					return;
				}
				if (lastExtractAt + writeAllWhenNotReadingForTime < DateTime.Now) {
					// if our post box has been flushed, we may write stuff which is not useful any more... But
					// that is just a bit of timing
					allowPeriodicallyCheck = false;
					WriteAllToFile ();
				}
				haveAnyInRealPostBox = realStoragePostBox.Count > 0;
				if (haveAnyInRealPostBox) {
					waitHandle.Set ();
				}
				else {
					if (internalStorage.Count > 0) {
						waitHandle.Set ();
					}
					else {
						waitHandle.Reset ();
					}
				}
			}
		}

		private int MessageCost (Message message)
		{
			return 1;
		}

		/// <summary>See mother method in Object class</summary>
		/// <overloads/>
		protected override void RealStore (Message message)
		{
			object obj;
			if (storeAsString) {
				obj = message.MessageAsString;
			}
			else {
				if (uncacheXml) {
					message.UnCacheXml (allowKeepingWeakReferenceIfUncachingXml);
				}
				obj = message;
			}
			int cost = MessageCost (message);

			lock (this) {
				allowPeriodicallyCheck = true;
				if (haveAnyInRealPostBox) {
					realStoragePostBox.Store (message);
				}
				else {
					message = null;
					internalStorageCostCount += cost;
					internalStorage.Add (obj);
					while (internalStorageCostCount > maxCostCountInMemory) {
						int index = internalStorage.Count - 1;
						if (index < 0) {
							internalStorageCostCount = 0;
							break;
						}
						object lastStored = internalStorage [index];
						Message msg = (lastStored as Message);
						if (msg == null) {
							msg = new Message (lastStored.ToString ());
						}
						realStoragePostBox.Store (msg);
						internalStorage.RemoveAt (index);
						ClearInternalStorage ();
						haveAnyInRealPostBox = true;
						internalStorageCostCount -= MessageCost (msg);
					}
				}
				waitHandle.Set ();
			}
		}

		/// <summary>
		/// Extracts one message from this post box. If this post is empy, returns null immediately (does not lock).
		/// </summary>
		/// <returns>The oldest unextracted message in this post box.</returns>
		public override Message Extract ()
		{
			lock (this) {
				lastExtractAt = DateTime.Now;

				if (internalStorage.Count <= 0) {
					internalStorageCostCount = 0;
					Message realMessage = realStoragePostBox.Extract ();
					if (realMessage == null) {
						haveAnyInRealPostBox = false;
						waitHandle.Reset ();
					}
					else {
						allowPeriodicallyCheck = true;
					}
					return realMessage;
				}

				allowPeriodicallyCheck = true;
				object obj = internalStorage [0];
				Message message = (obj as Message);
				if (message == null) {
					message = new Message (obj.ToString ());
				}
				internalStorage.RemoveAt (0); ClearInternalStorage ();
				internalStorageCostCount -= MessageCost (message);
				if (internalStorage.Count == 0) {
					internalStorageCostCount = 0;
					if (!haveAnyInRealPostBox) {
						waitHandle.Reset ();
					}
				}
				return message;
			}
		}

		/// <summary>
		/// Drops all the stored messages in this post box.
		/// </summary>
		public override void Flush ()
		{
			lock (this) {
				lastExtractAt = DateTime.Now;
				internalStorageCostCount = 0;
				internalStorage.Clear ();
				realStoragePostBox.Flush ();
				haveAnyInRealPostBox = false;
				waitHandle.Reset ();
			}
		}

		/// <summary>Gets whether or not there is some message stored in this post box.</summary>
		/// <overloads/>
		public override bool HaveAny
		{
			get
			{
				lock (this) {
					if (internalStorage.Count != 0) {
						return true;
					}
					if (haveAnyInRealPostBox) {
						return true;
					}
					return false;
				}
			}
		}

		/// <summary>Gets the number of messages stored in this post box.</summary>
		/// <overloads/>
		public override int Count
		{
			get
			{
				lock (this) {
					if (haveAnyInRealPostBox) {
						return internalStorage.Count + realStoragePostBox.Count;
					}
					return internalStorage.Count;
				}
			}
		}

		/// <summary>Notifies this post box that the CPU or memory is too low.</summary>
		/// <returns><c>True</c> if something has been dropped, <c>false</c> if the post was already empty.</returns>
		/// <overloads/>
		public override bool NotifyWeAreLowInSpace ()
		{
			bool result = false;
			lock (this) {
				if (realStoragePostBox != null) {
					result = realStoragePostBox.NotifyWeAreLowInSpace ();
				}
			}
			return result;
		}

		/// <summary>
		/// Removes the oldest stored element of this post box.
		/// </summary>
		/// <returns>
		/// <c>True</c> if something has been dropped, <c>false</c> if the post was already empty.
		/// </returns>
		public override bool DropOldest ()
		{
			lock (this) {
				if (haveAnyInRealPostBox && internalStorage.Count == 0) {
					if (realStoragePostBox.DropOldest ()) {
						if (realStoragePostBox.Count == 0) {
							haveAnyInRealPostBox = false;
							if (Count == 0) {
								waitHandle.Reset ();
							}
						}
						return true;
					}
				}
				if (internalStorage.Count != 0) {
					internalStorageCostCount -= MessageCost (internalStorage [0] as Message);
					internalStorage.RemoveAt (0);
					if (!HaveAny) {
						waitHandle.Reset ();
					}
					return true;
				}
				return false;
			}
		}

		/// <summary>Gets statistics about this post box.</summary>
		/// <returns>See mother method in base class</returns>
		/// <overloads/>
		public override PostBox.Info GetInfo ()
		{
			lock (this) {
				DateTime oldestUtc = DateTime.MinValue;
				int count = 0;
				long size = 0;
				if (haveAnyInRealPostBox) {
					PostBox.Info info = realStoragePostBox.GetInfo ();
					if (internalStorage.Count == 0) {
						return info;
					}
					if (info.Count > 0) {
						oldestUtc = info.OldestUtc;
						count += info.Count;
						size += info.Size;
					}
				}

				bool first = true;
				foreach (Message message in internalStorage) {
					if (first) {
						first = false;
						if (count == 0 || message.LocalTimeCreatedUtc < oldestUtc) {
							oldestUtc = message.LocalTimeCreatedUtc;
						}
					}
					++count;
					size += ((message.MessageAsString.Length * 2));
				}
				return new PostBox.Info (oldestUtc, count, size);
			}
		}

		/// <summary>A wait handle which will be signaled when a new message is available through Extract.</summary>
		public override WaitHandle WaitHandle
		{
			get
			{
				return waitHandle;
			}
		}

		private class MonitorThread : BackgroundJob
		{
			protected override object Run ()
			{
				while (!QuitWaitHandle.WaitOne (checkWhenNotReadingInterval, false)) {
					ArrayList list;
					lock (allOptimizedPostBoxes) {
						list = (ArrayList) (allOptimizedPostBoxes.Clone ());
					}
					foreach (OptimizedPostBox postBox in list) {
						try {
							postBox.PeriodicallyCheck ();
						}
						catch {
							// nothing
						}
					}
					list = null;
				}
				return null;
			}
		}
	}
}
