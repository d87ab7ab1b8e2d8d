using System;
using System.IO;
using System.Collections;
using System.Threading;

using EPO.Framework.Messaging;

namespace RalviVio.PostBoxes
{
	public class DirectoryPostBox : PostBox 
	{
		private FileListPostBoxes pb_Interactive;
		private FileListPostBoxes pb_Alarm;
		private FileListPostBoxes pb_High;
		private FileListPostBoxes pb_Normal;
		private FileListPostBoxes pb_Low;

		private ArrayList postBoxes = new ArrayList();

		private ManualResetEvent waitHandle = new ManualResetEvent(false);
		private bool eventIsSet = false;

		public DirectoryPostBox(string name) : base(name)
		{
			// WATCH OUT!!! When you REMOVE post boxes AFTER RELEASE, you break backward compatibility.
			this.pb_Interactive	= new FileListPostBoxes(name, "PB", "PBInter");	this.postBoxes.Add(this.pb_Interactive);
			this.pb_Alarm		= new FileListPostBoxes(name, "PB", "PBAlarm");	this.postBoxes.Add(this.pb_Alarm);
			this.pb_High		= new FileListPostBoxes(name, "PB", "PBHigh");	this.postBoxes.Add(this.pb_High);
			this.pb_Normal		= new FileListPostBoxes(name, "PB", "PB");		this.postBoxes.Add(this.pb_Normal);
			this.pb_Low			= new FileListPostBoxes(name, "PB", "PBLow");	this.postBoxes.Add(this.pb_Low);
		}

		protected override void Dispose(bool disposed)
		{
			base.Dispose(disposed);
			if (disposed)
			{
				this.pb_Interactive	= null;
				this.pb_Alarm		= null;
				this.pb_High		= null;
				this.pb_Normal		= null;
				this.pb_Low			= null;

				ArrayList l = this.postBoxes;
				this.postBoxes = null;

				if (l != null)
				{
					foreach (PostBox postBox in l)
					{
						postBox.Dispose();
					}
				}

				this.waitHandle.Close();
				this.waitHandle = null;
			}
		}

		/// <summary>
		/// Gets a list of all post box names handled by the current implementation.
		/// </summary>
		/// <returns>list of post box names</returns>
		public static string[] GetAllPostBoxNames()
		{
			ArrayList list = new ArrayList();

			FileListPostBoxes.GetAllPostBoxesInDir("PB", "PBInter", list);
			FileListPostBoxes.GetAllPostBoxesInDir("PB", "PBAlarm", list);
			FileListPostBoxes.GetAllPostBoxesInDir("PB", "PBHigh", list);
			FileListPostBoxes.GetAllPostBoxesInDir("PB", "PB", list);
			FileListPostBoxes.GetAllPostBoxesInDir("PB", "PBLow", list);

			return (string[])list.ToArray(typeof(string));
		}

		protected bool EventIsSet
		{
			get
			{
				lock (this)
				{
					return this.eventIsSet;
				}
			}

			set
			{
				lock (this)
				{
					if (this.eventIsSet != value)
					{
						if (this.waitHandle != null)
						{
							if (value)
								this.waitHandle.Set();
							else
								this.waitHandle.Reset();
						}
						this.eventIsSet = value;
					}
				}
			}
		}

		protected override void RealStore(Message message)
		{
			lock (this)
			{
				if (this.postBoxes == null)
					throw new ObjectDisposedException("Postbox has been closed");

				FileListPostBoxes pb;

				switch (message.Priority)
				{
					case Message.PriorityLevel.Interactive:
						pb = this.pb_Interactive;
						break;
					case Message.PriorityLevel.Alarm:
						pb = this.pb_Alarm;
						break;
					case Message.PriorityLevel.High:
						pb = this.pb_High;
						break;
					case Message.PriorityLevel.Normal:
						pb = this.pb_Normal;
						break;
					case Message.PriorityLevel.Low:
						pb = this.pb_Low;
						break;
					default:
						pb = this.pb_Normal;
						break;
				}

				pb.DirectStore(message);
				EventIsSet = true;
			}
		}

		/// <summary>
		/// Drops the oldest message from the post box if something is in it
		/// otherwise don't do anything.
		/// </summary>
		/// <returns>dropped something (ie. if message queue was not empty)</returns>
		public override bool DropOldest()
		{
			lock (this)
			{
				if (this.postBoxes == null)
				{
					EventIsSet = false;
					return(false);
				}

				DateTime oldest = DateTime.MaxValue;
				PostBox oldestPostBox = null;
				
				// find out which post box should drop oldest message
				for (int i=0;i<this.postBoxes.Count;i++)
				{
					PostBox pb = (PostBox)this.postBoxes[i];

					PostBox.Info info = pb.GetInfo();
					if (info != null)
					{
						if (info.Count > 0 && info.OldestUtc < oldest)
						{
							oldest = info.OldestUtc;
							oldestPostBox = pb;
						}
					}
				}

				if (oldestPostBox == null)
				{
					EventIsSet = false;
					return false;
				}

				bool r = oldestPostBox.DropOldest();

				if (Count == 0)
					EventIsSet = false;

				return(r);
			}
		}

		/// <summary>
		/// Extracts the message from the post box for processing.
		/// The message will not be returned by this function again.
		/// </summary>
		/// <returns>message extracted from post box. Returns null if there are no messages in the box.</returns>
		public override Message Extract()
		{
			lock (this)
			{
				if (this.postBoxes == null)
				{
					EventIsSet = false;
					return null;
				}

				foreach (PostBox pb in this.postBoxes)
				{
					Message msg = pb.Extract();
					if (msg != null)
					{
						EventIsSet = this.HaveAny;
						return msg;
					}
				}

				EventIsSet = false;
				return null;
			}
		}

		/// <summary>
		/// Makes the the post box aware that we are running low on space.
		/// This method should be the same as if the post box had thrown an IOException with
		/// errorCode in [dskfull, quotaexceeded], but should be AsyncCallback for certain post
		/// box types (that intentionally doesn't throw an exception on Store if space is low).
		/// Returns true if the current post box considers store operations as failed due to no
		/// space.
		/// </summary>
		/// <returns>true if post box is capable of responding to this type of notification</returns>
		public override bool NotifyWeAreLowInSpace()
		{
			bool result = false;

			lock (this)
			{
				if (this.postBoxes != null)
				{
					foreach (PostBox pb in this.postBoxes)
					{
						result |= pb.NotifyWeAreLowInSpace();
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Retrives information about the post box.
		/// Use this function only to report or log information.
		/// Your application MUST NOT depend on this info, only use it
		/// for UI and logging.
		/// Do not store the info object, get a new one when you need it.
		/// </summary>
		/// <returns>Information about the post box: OldestUtc, Count, Bytes size</returns>
		public override PostBox.Info GetInfo()
		{
			lock (this)
			{
				DateTime oldest = DateTime.MinValue;
				int count = 0;
				long size = 0;

				if (this.postBoxes != null)
				{
					foreach (PostBox pb in this.postBoxes)
					{
						PostBox.Info info = pb.GetInfo();
						if (info.Count > 0)
						{
							if (count == 0 || info.OldestUtc < oldest)
								oldest = info.OldestUtc;

							count += info.Count;
							size += info.Size;
						}
					}
				}

				return new PostBox.Info(oldest, count, size);
			}
		}

		/// <summary>
		/// Flushes all messages from the post box.
		/// Do not use.
		/// </summary>
		public override void Flush()
		{
			lock (this)
			{
				foreach (PostBox pb in this.postBoxes)
				{
					pb.Flush();
				}
				EventIsSet = false;
			}
		}

		/// <summary>
		/// Returns true if there is info to Extract
		/// </summary>
		public override bool HaveAny
		{
			get
			{
				lock (this)
				{
					if (this.postBoxes == null)
						return false;

					foreach (PostBox pb in this.postBoxes)
					{
						if (pb.Count != 0)
							return true;
					}
					return false;
				}
			}
		}

		/// <summary>
		/// Gets the count of the number of messages in the post box
		/// </summary>
		public override int Count
		{
			get
			{
				lock (this)
				{
					if (this.postBoxes == null)
						return 0;

					int total = 0;

					foreach (PostBox pb in this.postBoxes)
					{
						total += pb.Count;
					}
					EventIsSet = total != 0;
					return total;
				}
			}
		}

		/// <summary>
		/// returns the WaitHandle object from a ManualResetEvent class. use it with WaitAny, WaitOne, WaitAll etc.
		/// </summary>
		public override WaitHandle WaitHandle
		{
			get { return this.waitHandle; }
		}
	}
}
