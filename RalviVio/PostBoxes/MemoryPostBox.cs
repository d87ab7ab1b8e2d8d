namespace RalviVio.PostBoxes
{
	using EPO.Framework;
	using EPO.Framework.Messaging;
	using System;
	using System.Collections;
	using System.Threading;

	///<summary>
	///An extremly simple implementation of a post box. The messages are stored inside the process memory and not recoverable
	///if the process is killed.
	///</summary>
	public sealed class MemoryPostBox : PostBox
	{
		private Queue messages = new Queue ();
		private ManualResetEvent waitHandle = new ManualResetEvent (false);

		/// <summary>
		/// Creates a memory post box of the specified name.
		/// </summary>
		/// <param name="name">The name of the post box.</param>
		public MemoryPostBox (string name) : base (name)
		{
		}

		/// <summary>See mother method in Object</summary>
		/// <overloads/>
		protected override void Dispose (bool disposed)
		{
			base.Dispose (disposed);
			if (disposed) {
				waitHandle.Close ();
			}
		}

		/// <summary>Notifies this post box that the CPU or memory is too low. See mother method in base class</summary>
		/// <returns>See mother method in base class</returns>
		/// <overloads/>
		public override bool NotifyWeAreLowInSpace ()
		{
			return false;
		}

		/// <summary>Removes the oldest stored element of this post box. See mother method in base class</summary>
		/// <returns>See mother method in base class</returns>
		/// <overloads/>
		public override bool DropOldest ()
		{
			lock (this) {
				int previousCount = messages.Count;
				if (previousCount == 0) {
					return false;
				}

				messages.Dequeue ();
				if (previousCount == 1) {
					waitHandle.Reset ();
				}

				return true;
			}
		}

		/// <summary>Gets statistics about this post box. See mother method in base class</summary>
		/// <returns>See mother method in base class</returns>
		/// <overloads/>
		public override PostBox.Info GetInfo ()
		{
			lock (this) {
				DateTime oldestUtc = DateTime.MinValue;
				long size = 0;
				int count = 0;
				foreach (string messageStr in messages) {
					if (count == 0) {
						oldestUtc = new Message (messageStr).LocalTimeCreatedUtc;
					}
					size += messageStr.Length * 2;
					++count;
				}
				return new PostBox.Info (oldestUtc, count, size);
			}
		}

		/// <summary>See mother method in Object class</summary>
		/// <overloads/>
		protected override void RealStore (Message message)
		{
			lock (this) {
				messages.Enqueue (message.MessageAsString);
				if (messages.Count == 1) {
					waitHandle.Set ();
				}
			}
		}

		/// <summary>
		/// Extracts one message from this post box. If this post is empy, returns null immediately (does not lock).
		/// </summary>
		/// <returns>The oldest unextracted message in this post box.</returns>
		public override Message Extract ()
		{
			lock (this) {
				int previousCount = messages.Count;
				if (previousCount == 0) {
					return null;
				}

				string messageStr = (string) (messages.Dequeue ());
				if (previousCount == 1) {
					waitHandle.Reset ();
				}
				return new Message (messageStr);
			}
		}

		/// <summary>
		/// Drops all the stored messages in this post box.
		/// </summary>
		public override void Flush ()
		{
			lock (this) {
				messages.Clear ();
				waitHandle.Reset ();
			}
		}

		/// <summary>Gets whether or not there is some message stored in this post box.</summary>
		/// <overloads/>
		public override bool HaveAny
		{
			get
			{
				return Count != 0;
			}
		}

		/// <summary>Gets the number of messages stored in this post box.</summary>
		/// <overloads/>
		public override int Count
		{
			get
			{
				lock (this) {
					return messages.Count;
				}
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
	}
}
