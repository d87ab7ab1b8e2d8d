namespace RalviVio.PostBoxes
{
	using EPO.Framework;
	using EPO.Framework.Messaging;
	using EPO.Framework.Threading;
	using System;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Threading;

	///<summary>
	///A post box storing messages in multiple files.
	///</summary>
	public class FileListPostBoxes : PostBox
	{
		private static ArrayList allFileListPostBoxes = new ArrayList();
		private static string basePath = null;
		private static object staticLock = new object ();

		private string postBoxFileNameWithoutExt;
		private string directoryPrefix;
		private string filePrefix;
		private int nextNumber = 0;
		private ManualResetEvent waitHandle = new ManualResetEvent (false);
		private bool eventIsSet = false;
		private ArrayList postBoxFiles = new ArrayList ();
		private PostBox.Info cachedInfo = null;
		private static long maxSizeOfFile = 5 * 1024 * 1024;

		private static MonitorThread postBoxMonitorThread = null;

		/// <summary>
		/// Creates a file list based post box.
		/// </summary>
		/// <param name="name">The name of the postbox.</param>
		/// <param name="directoryPrefix">
		/// The prefix to add before any directory name used while storing this postbox in the file system.
		/// Use the value of this parameter to filter only your postboxes when using <c>GetAllPostBoxesInDir</c>.
		/// </param>
		/// <param name="filePrefix">
		/// The prefix to add before any file name used while storing this postbox in the file system.
		/// Use the value of this parameter to filter only your postboxes when using <c>GetAllPostBoxesInDir</c>.
		/// </param>
		public FileListPostBoxes (string name, string directoryPrefix, string filePrefix) : base (name)
		{
			this.directoryPrefix = directoryPrefix;
			this.filePrefix = filePrefix;
			postBoxFileNameWithoutExt = BuildPostBoxDataFileName (directoryPrefix, filePrefix, name, "");

			string dir = Path.GetDirectoryName (postBoxFileNameWithoutExt);
			if (Directory.Exists (dir)) {
				// find our files
				ArrayList numbersFound = new ArrayList ();
				Hashtable files = new Hashtable ();
				foreach (string file in Directory.GetFiles (dir)) {
					string testFile = file.ToUpper ().Replace("/","\\");
					string testPrefixName = postBoxFileNameWithoutExt.ToUpper().Replace("/","\\") + ".";
					if (testFile.StartsWith (testPrefixName) && Path.GetExtension (file).ToLower ().EndsWith (".pbx")) {
						string strNumber = Path.GetExtension (Path.GetFileNameWithoutExtension (file));

						int num = 0;
						if (strNumber == null) {
							strNumber = "";
						}
						else if (strNumber.StartsWith (".")) {
							strNumber = strNumber.Substring (1);
						}
						if (strNumber != "") {
							try {
								num = int.Parse (strNumber, CultureInfo.InvariantCulture);
							}
							catch {
								// nothing
							}
						}

						if (!numbersFound.Contains (num)) {
							numbersFound.Add (num);
							if (num >= nextNumber) {
								nextNumber = num + 1;
							}
						}
						ArrayList list = (ArrayList) (files [num]);
						if (list == null) {
							list = new ArrayList ();
							files.Add (num, list);
						}
						list.Add (file);
					}
				}
				numbersFound.Sort ();
				foreach (int i in numbersFound) {
					ArrayList list = (ArrayList) (files [i]);
					foreach (string file in list) {
						postBoxFiles.Add (new PostBoxFile (file));
					}
				}
			}

			CheckCleanUpFile ();

			lock (allFileListPostBoxes) {
				if (allFileListPostBoxes.Count == 0) {
					if (postBoxMonitorThread != null) {
						postBoxMonitorThread.AskToQuit ();
						postBoxMonitorThread = null;
					}
					MonitorThread m = new MonitorThread ();
					m.Start ();
					postBoxMonitorThread = m;
				}
				allFileListPostBoxes.Add (this);
			}
		}

		/// <summary>See mother method in Object class</summary>
		/// <overloads/>
		protected override void Dispose (bool disposed)
		{
			base.Dispose (disposed);

			if (disposed) {
				lock (this) {
					if (postBoxFiles != null) {
						ArrayList tmp = postBoxFiles;
						postBoxFiles = null;

						foreach (PostBoxFile file in tmp) {
							if (file.Count == 0) {
								file.DeleteFile ();
							}
							else {
								file.Close ();
							}
						}
					}
					waitHandle.Close ();
					waitHandle = null;
				}

				lock (allFileListPostBoxes) {
					allFileListPostBoxes.Remove (this);
					if (allFileListPostBoxes.Count == 0) {
						if (postBoxMonitorThread != null) {
							postBoxMonitorThread.AskToQuit ();
							postBoxMonitorThread = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the path to post boxes storage folder.
		/// The default value is the postboxes folder at EPO root folder.
		/// You can use environment variables in this string.
		/// </summary>
		public static string BasePath
		{
			get
			{
				lock (staticLock) {
					if (basePath == null) {
						basePath = EPOApp.ExpandFileName (@"Postboxes");
					}
					return basePath;
				}
			}
			set
			{
				lock (staticLock) {
					basePath = value;
				}
			}
		}

		private static string BuildPostBoxDataFileName (string directoryPrefix, string filePrefix, string postBoxName, string ext)
		{
			return Path.Combine (BasePath, PostBoxFile.EscapePostBoxName (directoryPrefix, filePrefix, postBoxName) + ext);
		}

		private static void GetAllPostBoxesInDir (string dir, string directoryPrefix, string filePrefix, string prefix, ArrayList result)
		{
			foreach (string file in Directory.GetFiles (dir)) {
				string fileName = Path.GetFileName (file);
				if (!fileName.ToLower ().StartsWith ((filePrefix + "_").ToLower ())) {
					continue;
				}
				if (Path.GetExtension (file).ToLower ().EndsWith (".pbx")) {
					string postBoxName = Path.GetFileNameWithoutExtension (fileName);
					postBoxName = Path.GetFileNameWithoutExtension (postBoxName);
					postBoxName = PostBoxFile.UnEscapePostBoxName (directoryPrefix, filePrefix, postBoxName);
					string fullPostBoxName = prefix + postBoxName;
					string fullPostBoxNameUP = fullPostBoxName.ToUpper ();
					bool found = false;
					foreach (object obj in result) {
						if (obj.ToString ().ToUpper () == fullPostBoxNameUP) {
							found = true;
							break;
						}
					}
					if (!found) {
						result.Add (fullPostBoxName);
					}
				}
			}
			foreach (string directory in Directory.GetDirectories (dir)) {
				if (directory == "." || directory == "..") {
					continue;
				}
				string directoryName = Path.GetFileName (directory);
				if (!directoryName.ToLower ().StartsWith ((directoryPrefix + "_").ToLower ())) {
					continue;
				}
				string postBoxName = PostBoxFile.UnEscapePostBoxName (directoryPrefix, filePrefix, directoryName);
				GetAllPostBoxesInDir (directory, directoryPrefix, filePrefix, prefix + postBoxName + "/", result);
			}
		}

		/// <summary>
		/// Add the names of the post boxes found in this post boxes repository, at the end of the specified array.
		/// </summary>
		/// <param name="directoryPrefix">The prefix to look for in the name of the directories used to store the postboxes.</param>
		/// <param name="filePrefix">The prefix to look for in the name of the files used to store the postboxes files.</param>
		/// <param name="result">The array where to add our results.</param>
		public static void GetAllPostBoxesInDir (string directoryPrefix, string filePrefix, ArrayList result)
		{
			string dir = BasePath;
			Directory.CreateDirectory (dir);

			GetAllPostBoxesInDir (dir, directoryPrefix, filePrefix, "", result);
		}

		/// <summary>
		/// Gets or sets whether the wait handle is set (event fired).
		/// </summary>
		protected bool EventIsSet
		{
			get
			{
				lock (this) {
					return eventIsSet;
				}
			}
			set
			{
				lock (this) {
					if (eventIsSet != value) {
						if (waitHandle != null) {
							if (value) {
								waitHandle.Set ();
							}
							else {
								waitHandle.Reset ();
							}
						}
						eventIsSet = value;
					}
				}
			}
		}

		/// <summary>Notifies this post box that the CPU or memory is too low. See mother method in base class</summary>
		/// <returns>See mother method in base class</returns>
		/// <overloads/>
		public override bool NotifyWeAreLowInSpace ()
		{
			bool fileFound = CheckCleanUpFile ();

			if (fileFound) {
				return true;
			}

			return false;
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
				bool droppedSomething = false;

				if (postBoxFiles != null) {
					foreach (PostBoxFile postBoxFile in postBoxFiles) {
						if (postBoxFile.DropOldest ()) {
							droppedSomething = true;
							break;
						}
					}
				}
				if (droppedSomething) {
					cachedInfo = null;
				}
				return droppedSomething;
			}
		}

		/// <summary>Gets statistics about this post box. See mother method in base class</summary>
		/// <returns>See mother method in base class</returns>
		/// <overloads/>
		public override PostBox.Info GetInfo ()
		{
			lock (this) {
				if (cachedInfo != null) {
					return cachedInfo;
				}

				DateTime oldestUtc = DateTime.MinValue;
				int count = 0;
				long size = 0;

				if (postBoxFiles != null) {
					foreach (PostBoxFile postBoxFile in postBoxFiles) {
						PostBox.Info info = postBoxFile.GetInfo ();
						if (info.Count > 0) {
							if ((count == 0) || (info.OldestUtc < oldestUtc)) {
								oldestUtc = info.OldestUtc;
							}
							count += info.Count;
							size += info.Size;
						}
					}
				}

				cachedInfo = new PostBox.Info (oldestUtc, count, size);
				return cachedInfo;
			}
		}

		/// <summary>
		/// Checks if clean up is needed (removes empty postbox files).
		/// </summary>
		/// <returns><c>True</c> if we removed some files, <c>false</c> if no file was removed.</returns>
		public bool CheckCleanUpFile ()
		{
			lock (this) {
				if (postBoxFiles == null) {
					return false;
				}
				bool fileFound = false;

				ArrayList toRemove = null;
				foreach (PostBoxFile file in postBoxFiles) {
					if (file.Count == 0) {
						if (toRemove == null) {
							toRemove = new ArrayList ();
						}
						toRemove.Add (file);
					}
				}

				if (toRemove != null) {
					foreach (PostBoxFile file in toRemove) {
						file.DeleteFile ();
						postBoxFiles.Remove (file);
						fileFound = true;
					}
				}

				if (fileFound) {
					cachedInfo = null;
					EventIsSet = Count != 0;
				}
				return fileFound;
			}
		}

		/// <summary>Gets called every once and a while by the monitoring thread.</summary>
		protected void PeriodicallyCheck ()
		{
			CheckCleanUpFile ();
		}

		/// <summary>See mother method in Object class</summary>
		/// <overloads/>
		protected override void RealStore (Message message)
		{
			lock (this) {
				if (postBoxFiles == null) {
					throw new ObjectDisposedException ("Postbox has been closed");
				}
				cachedInfo = null;
				PostBoxFile file = null;
				if (postBoxFiles.Count > 0) {
					file = (PostBoxFile) postBoxFiles [postBoxFiles.Count - 1];
					if (file.FileSize >= MaxSizeOfFile) {
						file = null;
					}
				}
				if (file == null) {
					// find a number unused
					string fileName;
					while (true) {
						fileName = string.Format (CultureInfo.InvariantCulture, "{0}.{1}.pbx", postBoxFileNameWithoutExt, nextNumber);
						++nextNumber;
						if (!File.Exists (fileName)) {
							break;
						}
					}
					file = new PostBoxFile (fileName);
					postBoxFiles.Add (file);
				}
				file.Store (message);
				EventIsSet = true;
			}
		}

		/// <summary>
		/// Extracts one message from this post box. If this post is empy, returns null immediately (does not lock).
		/// </summary>
		/// <returns>The oldest unextracted message in this post box.</returns>
		public override Message Extract ()
		{
			lock (this) {
				if (postBoxFiles == null) {
					EventIsSet = false;
					return null;
				}
				Message message = null;
				while (message == null) {
					if (postBoxFiles.Count <= 0) {
						nextNumber = 0;
						break;
					}

					PostBoxFile file = (PostBoxFile) postBoxFiles [0];
					message = file.Extract ();
					if (message == null || file.Count == 0) {
						cachedInfo = null;
						file.DeleteFile ();
						postBoxFiles.RemoveAt (0);
					}
				}
				if (message == null) {
					EventIsSet = false;
				}
				else {
					cachedInfo = null;
					EventIsSet = HaveAny;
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
				cachedInfo = null;
				if (postBoxFiles != null) {
					while (postBoxFiles.Count > 0) {
						PostBoxFile file = (PostBoxFile) postBoxFiles [0];
						file.DeleteFile ();
						postBoxFiles.RemoveAt (0);
					}
				}
				EventIsSet = false;
			}
		}

		/// <summary>Gets whether or not there is some message stored in this post box.</summary>
		/// <overloads/>
		public override bool HaveAny
		{
			get
			{
				lock (this) {
					if (postBoxFiles == null) return false;
					foreach (PostBoxFile file in postBoxFiles) {
						if (file.Count != 0) {
							return true;
						}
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
					if (postBoxFiles == null) {
						return 0;
					}
					int count = 0;
					foreach (PostBoxFile file in postBoxFiles) {
						count += file.Count;
					}
					EventIsSet = count != 0;
					return count;
				}
			}
		}

		/// <summary>A waithandle which will be signaled when a new message is available through Extract.</summary>
		public override WaitHandle WaitHandle
		{
			get
			{
				return waitHandle;
			}
		}

		/// <summary>
		/// Gets or sets the maximum file size. The default is 5Mo.
		/// </summary>
		public static long MaxSizeOfFile
		{
			get
			{
				lock (staticLock) {
					return maxSizeOfFile;
				}
			}
			set
			{
				lock (staticLock) {
					maxSizeOfFile = value;
				}
			}
		}

		private class MonitorThread : BackgroundJob
		{
			protected override object Run ()
			{
				while (!QuitWaitHandle.WaitOne (20000, false)) {
					ArrayList list;
					lock (allFileListPostBoxes) {
						list = (ArrayList) (allFileListPostBoxes.Clone ());
					}
					foreach (FileListPostBoxes postBox in list) {
						try {
							postBox.PeriodicallyCheck ();
						}
						catch {
						}
					}
					list = null;
				}
				return null;
			}
		}
	}
}
