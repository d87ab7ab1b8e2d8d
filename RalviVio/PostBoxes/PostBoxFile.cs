/*
 * Keeps a queue of messages in one append-only file where each record starts with a marker byte
 * ('T' live, 'F' retired), a version byte and a little-endian data length; versions 2 and 3 then
 * hold the sent time and expiry timeout, followed by the UTF-8 XML, which is encrypted in version
 * 3. UpdateEntiesCache scans the file into entriesCache, an in-memory list of live record
 * positions sorted oldest first. Store appends a record and inserts its entry into that list.
 * Extract and DropOldest pop the oldest entry, and reading or dropping it rewrites its marker to
 * 'F' so later scans skip it; retired records stay in the file and are only counted in
 * unusedEntriesInFile. A closed handle or an elapsed CacheTimeOut forces a full rescan, while an
 * earlier expiry time triggers a lighter pass that only prunes expired entries; the queue
 * operations lock on this, which also guards the pooled buffers used by the nested FileEntry
 * reader and writer.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using EPO.Framework;
using EPO.Framework.IO;
using EPO.Framework.Messaging;
using EPO.Framework.Settings;

namespace RalviVio.PostBoxes {
  public class PostBoxFile {
    private readonly string dataFile;
    private readonly string backupDataFile;
    /// <summary>
    /// Derives the backup path from the data file: same directory, same name with a .bak extension,
    /// so box/q.dat gives box/q.bak.
    /// </summary>
    public PostBoxFile(string dataFile)
      :this(dataFile, Path.Combine(Path.GetDirectoryName(dataFile), Path.GetFileNameWithoutExtension(dataFile) + ".bak"))
    {
    }
    /// <summary>
    /// Pooled buffers reused by every read and write instead of allocating per message: byteBuffer1
    /// holds a record's raw bytes (and, when encrypting, first the plaintext), byteBuffer2 the
    /// decrypted plaintext, charBuffer the decoded text. They are instance state shared by all
    /// calls, and they are only touched from inside operations that hold lock(this).
    /// </summary>
    private readonly ByteBuffer byteBuffer1 = new ByteBuffer(512, 8196);
    private readonly ByteBuffer byteBuffer2 = new ByteBuffer(512, 8196);
    private readonly CharBuffer charBuffer = new CharBuffer(512, 8196);

		/// <summary>
		/// IV handed to the configured encryptor both when writing and when reading version 3
		/// records, so both directions use this instance's value.
		/// </summary>
		private readonly byte[] iv = EPO.Framework.Settings.Encryption.Configuration.CreateIV("PostboxFile");

    private static readonly Encoding encoding = System.Text.Encoding.UTF8;

    /// <summary>
    /// Null means closed; Store, Extract, DropOldest and GetInfo treat a null handle as the signal
    /// to rescan the file before using the cache.
    /// </summary>
    private Stream openFile = null;
    /// <summary>
    /// Live entries sorted by sent time with the oldest at index 0; Extract, DropOldest and GetInfo
    /// all work from the front.
    /// </summary>
    private ArrayList entriesCache = new ArrayList();
    /// <summary>
    /// Time after which the next UpdateEntiesCache does a full rescan; MinValue forces one.
    /// </summary>
    private DateTime entriesCachedValidTillUtc = DateTime.MinValue;
    /// <summary>
    /// Records known to be retired, expired or unreadable; a full rescan recounts it from the file,
    /// and each pop or pruned entry adds one.
    /// </summary>
    private int unusedEntriesInFile = 0;
    /// <summary>
    /// Earliest expiry among cached entries; once reached, UpdateEntiesCache prunes expired entries
    /// without rereading the file. MaxValue means none expires.
    /// </summary>
    private DateTime quickScanNeededAfterUtc = DateTime.MinValue;

    /// <summary>
    /// Last GetInfo result; every change to the file or the cache sets it back to null.
    /// </summary>
    private PostBox.Info cachedInfo = null;
    
    public PostBoxFile(string dataFile, string backupFileName) {
      this.dataFile = dataFile;
      this.backupDataFile = backupFileName;

      // The directory must exist before OpenFile, which opens with OpenOrCreate.
      string directoryName = new FileInfo(dataFile).DirectoryName;
      Directory.CreateDirectory(directoryName);

      OpenFile();

      try {
        // The initial scan reads the whole file; if it throws, the file is treated as corrupt.
        UpdateEntiesCache();
			}
			catch {
				// Moves the unreadable file aside to the first free name of the form
				// <name>.corrupt1, .corrupt2 and so on, closing this instance's handle before
				// copying and deleting; any failure here is swallowed so the original scan
				// exception is the one rethrown.
				try {
					int idx = 1;
					string path = Path.Combine(Path.GetDirectoryName(dataFile), Path.GetFileNameWithoutExtension(dataFile) + ".corrupt");
					while (true) {
						string nextFile = path + idx.ToString();
						if (!File.Exists(nextFile)) {
							if (openFile != null) {
								Stream stream = openFile;
								openFile = null;
								stream.Close();
							}
							File.Copy(dataFile, nextFile, true);
							File.Delete(dataFile);
							break;
						}
						idx++;
					}
        }
        catch {
        }
        // Construction still fails after the file was moved aside; a new instance would then start
        // from an empty file.
        throw;
      }
    }

    /// <summary>
    /// Characters escaped by EscapePostBoxName; each one's replacement letter sits at the same
    /// index in replaceChars, so '.' (index 10) becomes "_K" and '_' itself becomes "_A". Escaping
    /// '_' too means every '_' in the output starts an escape or ends a prefix.
    /// </summary>
    private static readonly char[] invalidChars = "_\\\"'?*:<>|.%#".ToCharArray();
    private static readonly char[] replaceChars = "ABCDEFGHIJKLM".ToCharArray();

    /// <summary>
    /// Turns a post box name into a path: escapes each listed character as '_' plus its letter,
    /// then gives every '/'-separated segment a prefix, directoryPrefix plus '_' for segments
    /// followed by another '/' and filePrefix plus '_' for the last. With prefixes D and F, "x/y.z"
    /// becomes "D_x/F_y_Kz" and "x" becomes "F_x".
    /// </summary>
    public static string EscapePostBoxName(string directoryPrefix, string filePrefix, string postBoxName) {
      int start = 0;
      while (true) {
        start = postBoxName.IndexOfAny(invalidChars, start);
        if (start < 0) {
          break;
        }
        char replace = replaceChars[Array.IndexOf(invalidChars, postBoxName[start])];
        postBoxName = postBoxName.Remove(start, 1);
        postBoxName = postBoxName.Insert(start, "_" + replace.ToString());
        // Steps past the inserted pair; searching again from start would find the new '_', which
        // is itself in invalidChars, and never finish.
        start += 2;
      }
      // The search starts at index 1, so a leading '/' does not open a directory segment.
      start = postBoxName.IndexOf('/', 1);
      if (start < 0) {
        postBoxName = filePrefix + "_" + postBoxName;
      }
      else {
        postBoxName = directoryPrefix + "_" + postBoxName;
        // Moves start along with the prepended prefix so it still points at the same '/'.
        start += directoryPrefix.Length + 1;
      }
      while (true) {
        if (start < 0) {
          break;
        }
        int end = postBoxName.IndexOf('/', start + 1);
        if (end >= 0) {
          postBoxName = postBoxName.Insert(start + 1, directoryPrefix + "_");
          // Moves end by the inserted prefix so it still points at the next '/'.
          end += directoryPrefix.Length + 1;
        }
        else {
          postBoxName = postBoxName.Insert(start + 1, filePrefix + "_");
          break;
        }
        start = end;
      }
      return postBoxName;
    }

    /// <summary>
    /// Reverses EscapePostBoxName: drops everything up to the first '_', strips a directory or file
    /// prefix after each '/', then turns each '_' plus a letter A to M back into its character.
    /// With prefixes D and F, "D_x/F_y_Kz" becomes "x/F_y_Kz", then "x/y_Kz", then "x/y.z".
    /// </summary>
    public static string UnEscapePostBoxName(string directoryPrefix, string filePrefix, string postBoxName) {
      // remove special prefix for VVMID's
      int pos = postBoxName.IndexOf('_');
      if (pos >= 0) {
        postBoxName = postBoxName.Substring(pos+1);
      }
      // remove special directory prefix when DNS encoded
      pos = -1;
      while (true) {
        pos = postBoxName.IndexOf('/', pos + 1);
        if (pos < 0) {
          break;
        }
        // Stops at a '/' within the last three characters, where no prefix and its '_' can follow.
        if (pos >= postBoxName.Length - 3) {
          break; // no proper directory instruction found
        }
        // Prefixes are matched in upper case; the '/' is kept and only the prefix with its '_' is
        // removed.
        string candidateDirectoryPrefix = "/" + directoryPrefix.ToUpper() + "_";
        if (postBoxName.Substring(pos, candidateDirectoryPrefix.Length) == candidateDirectoryPrefix) {
          postBoxName = postBoxName.Remove(pos+1, candidateDirectoryPrefix.Length-1);
        }
        else {
          candidateDirectoryPrefix = "/" + filePrefix.ToUpper() + "_";
          if (postBoxName.Substring(pos, candidateDirectoryPrefix.Length) == candidateDirectoryPrefix) {
            postBoxName = postBoxName.Remove(pos+1, candidateDirectoryPrefix.Length-1);
          }
        }
      }//while
      // translate substitutes
      pos = -1;
      while (true) {
        pos = postBoxName.IndexOf('_', pos + 1);
        if (pos < 0) {
          break;
        }
        if (pos >= postBoxName.Length - 1) {
          break; // no proper substitution instruction found
        }
        // A '_' followed by a letter outside A to M stays as it is; after a replacement the search
        // resumes past the restored character, so it is not decoded twice.
        int idx = Array.IndexOf(replaceChars, postBoxName[pos+1]);
        if (idx >= 0) {
          char replace = invalidChars[idx];
          postBoxName = postBoxName.Remove(pos, 2).Insert(pos, replace.ToString());
        }
      }
      return postBoxName;
    }

    protected Stream OpenFile(string fileName, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
    {
            FileInfo file = new FileInfo(fileName);
      Stream res = file.Open(fileMode, fileAccess, fileShare);
      // Any open clears cachedInfo, since the cached count and size may no longer match the file.
      cachedInfo = null;
			return res;
    }

    public void OpenFile() {
      lock (this) {
        if (openFile == null) {
          // Read/write with read sharing only, so other handles may read the file but not write it
          // while this one is open.
          openFile = OpenFile(dataFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }
      }//lock(this)
    }

    #region Static Properties
    private static object staticLock = new object();

    /// <summary>
    /// Shared by all instances: how long a full scan stays valid; zero means it never expires.
    /// </summary>
    private static TimeSpan cacheTimeOut = TimeSpan.FromDays(1);

    public static TimeSpan CacheTimeOut {
      get {
        lock (staticLock) {
          return cacheTimeOut;
        }
      }
      set {
        lock (staticLock) {
          cacheTimeOut = value;
        }
      }
    }
    #endregion

    #region Private FileEntry class
    /// <summary>
    /// Locates one live record and reads, writes or retires it; offset is the file position of the
    /// record's marker byte.
    /// </summary>
    private sealed class FileEntry {
      private readonly static object guessFactorLock = new object();
      /// <summary>
      /// Shared estimate used to size the next encode buffer: the characters-per-byte ratio of the
      /// last written message plus 0.1, starting at 1.1.
      /// </summary>
      private static double guessFactorBytesToText = 1.1;

      /// <summary>
      /// Orders entries by sent time; version 1 entries carry MinValue and so sort before all
      /// others.
      /// </summary>
      public readonly static LocalSentAtUtcTimeComparerComparer LocalSentAtUtcTimeComparer = new LocalSentAtUtcTimeComparerComparer();

      public class LocalSentAtUtcTimeComparerComparer: IComparer {
        public int Compare(FileEntry x, FileEntry y) {
          return x.LocalSentAtUtcTime.CompareTo(y.LocalSentAtUtcTime);
        }
        int System.Collections.IComparer.Compare(object x, object y) {
          FileEntry xEntry = (FileEntry)x;
          FileEntry yEntry = (FileEntry)y;
          return xEntry.LocalSentAtUtcTime.CompareTo(yEntry.LocalSentAtUtcTime);
        }
      }


      private readonly byte version;
      private readonly int offset;
      private readonly int dataSize;
      private readonly DateTime localSentAtUtcTime;
      /// <summary>
      /// Whole seconds; zero means the entry never expires.
      /// </summary>
      private readonly int expireTimeOutInSeconds;

      /// <summary>
      /// Bytes read per header during a scan, 22 in total: marker, version, four length bytes, then
      /// the sent time and timeout ticks of versions 2 and 3. For a version 1 record the last 16 of
      /// these already belong to its data.
      /// </summary>
      public const int ReadHeaderSize = 6 + DateTimeBytes + TimeSpanBytes;
      private const int DateTimeBytes = 8;
      private const int TimeSpanBytes = 8;

      public byte Version {
        get { return version; }
      }
      public int Offset {
        get { return offset; }
      }
      public int DataSize {
        get { return dataSize; }
      }
      public DateTime LocalSentAtUtcTime {
        get { return localSentAtUtcTime; }
      }
      /// <summary>
      /// Entries without a timeout report MaxValue, so they never lower quickScanNeededAfterUtc.
      /// </summary>
      public DateTime LocalExpireAtUtcTime {
        get {
          if (expireTimeOutInSeconds == 0) {
            return DateTime.MaxValue;
          }
          return localSentAtUtcTime.AddSeconds(expireTimeOutInSeconds);
        }
      }
      public TimeSpan ExpireTimeOut {
        get {
          if (expireTimeOutInSeconds == 0) {
            return TimeSpan.Zero;
          }
          return TimeSpan.FromSeconds(expireTimeOutInSeconds);
        }
      }
      public bool HasExpired {
        get {
          if (expireTimeOutInSeconds != 0) {
            DateTime utcNow = DateTime.UtcNow;
            if (utcNow > localSentAtUtcTime.AddSeconds(expireTimeOutInSeconds)) {
              return true;
            }
          }
          return false;
        }
      }

      /// <summary>
      /// Written over the record's first byte to retire it.
      /// </summary>
      private readonly byte[] asciiFBuffer = new byte[] { (byte)'F' };

      public FileEntry(byte version, int offset, int dataSize) {
        this.version = version;
        this.offset = offset;
        this.dataSize = dataSize;
        this.localSentAtUtcTime = DateTime.MinValue;
        this.expireTimeOutInSeconds = 0;
      }

      public FileEntry(byte version, int offset, int dataSize, DateTime localSentAtUtcTime, TimeSpan expireTimeOut) {
        this.version = version;
        this.offset = offset;
        this.dataSize = dataSize;
        this.localSentAtUtcTime = localSentAtUtcTime;
        if (expireTimeOut == TimeSpan.Zero) {
          this.expireTimeOutInSeconds = 0;
        }
        else {
          // The cast truncates to whole seconds, so a timeout of 90.7 s is kept as 90.
          this.expireTimeOutInSeconds = (int)expireTimeOut.TotalSeconds;
        }
      }


      /// <summary>
      /// Rebuilds ticks from eight little-endian bytes, the layout DateTimeToBytes writes; bytes
      /// from the fourth on are widened to Int64 before shifting because a 32-bit shift would lose
      /// or sign-flip them.
      /// </summary>
      private static DateTime DateTimeFromBytes(byte[] bytes, int offset) {
        Int64 ticks = ((bytes[offset + 0] << 0) +
                       (bytes[offset + 1] << 8) +
                       (bytes[offset + 2] << 16) +
                       (((Int64)bytes[offset + 3]) << 24) +
                       (((Int64)bytes[offset + 4]) << 32) +
                       (((Int64)bytes[offset + 5]) << 40) +
                       (((Int64)bytes[offset + 6]) << 48) +
                       (((Int64)bytes[offset + 7]) << 56));
        return new DateTime(ticks);
      }
      /// <summary>
      /// Same layout as DateTimeFromBytes, used for the expiry timeout.
      /// </summary>
      private static TimeSpan TimeSpanFromBytes(byte[] bytes, int offset) {
        Int64 ticks = ((bytes[offset + 0] << 0) +
                       (bytes[offset + 1] << 8) +
                       (bytes[offset + 2] << 16) +
                       (((Int64)bytes[offset + 3]) << 24) +
                       (((Int64)bytes[offset + 4]) << 32) +
                       (((Int64)bytes[offset + 5]) << 40) +
                       (((Int64)bytes[offset + 6]) << 48) +
                       (((Int64)bytes[offset + 7]) << 56));
        return new TimeSpan(ticks);
      }

      /// <summary>
      /// Low byte first, the order the readers expect.
      /// </summary>
      private static void DateTimeToBytes(DateTime dt, byte[] bytes, int offset) {
        Int64 ticks = dt.Ticks;
        bytes[offset + 0] = (byte)((ticks >> 0) & 0xff);
        bytes[offset + 1] = (byte)((ticks >> 8) & 0xff);
        bytes[offset + 2] = (byte)((ticks >> 16) & 0xff);
        bytes[offset + 3] = (byte)((ticks >> 24) & 0xff);
        bytes[offset + 4] = (byte)((ticks >> 32) & 0xff);
        bytes[offset + 5] = (byte)((ticks >> 40) & 0xff);
        bytes[offset + 6] = (byte)((ticks >> 48) & 0xff);
        bytes[offset + 7] = (byte)((ticks >> 56) & 0xff);
      }
      private static void TimeSpanToBytes(TimeSpan ts, byte[] bytes, int offset) {
        Int64 ticks = ts.Ticks;
        bytes[offset + 0] = (byte)((ticks >> 0) & 0xff);
        bytes[offset + 1] = (byte)((ticks >> 8) & 0xff);
        bytes[offset + 2] = (byte)((ticks >> 16) & 0xff);
        bytes[offset + 3] = (byte)((ticks >> 24) & 0xff);
        bytes[offset + 4] = (byte)((ticks >> 32) & 0xff);
        bytes[offset + 5] = (byte)((ticks >> 40) & 0xff);
        bytes[offset + 6] = (byte)((ticks >> 48) & 0xff);
        bytes[offset + 7] = (byte)((ticks >> 56) & 0xff);
      }

      /// <summary>
      /// Decodes one 22-byte header read at offset. advanceStreamAfterHeader tells the scan how far
      /// past the header the next record starts; the result is null for a retired, empty,
      /// unknown-version or already-expired record.
      /// </summary>
      public static FileEntry ReadFromHeader(long offset, byte[] header, out int advanceStreamAfterHeader) {
        bool entryIsUsed;
        switch (header[0]) {
          case (byte)'T': // T(rue)
            entryIsUsed = true;
            break;
          case (byte)'F': // F(alse)
            entryIsUsed = false;
            break;
          default:
            // With an unknown marker no length can be trusted, so the scan moves ReadHeaderSize -
            // 1 further bytes and tries there; the zeroed marker of a partial header at end of
            // file lands here too.
            advanceStreamAfterHeader = ReadHeaderSize - 1;
            return null;
        }
        byte version = header[1];
        // Counts everything after these six bytes.
        int dataSize = ((header[2] << 0) +
                              (header[3] << 8) +
                              (header[4] << 16) +
                              (header[5] << 24));
        // The header read already consumed 16 data bytes, so only the rest is skipped: a dataSize
        // of 116 seeks 100 further bytes to the next record.
        if (dataSize > ReadHeaderSize - 6) {
          advanceStreamAfterHeader = dataSize - (ReadHeaderSize - 6);
        }
        else {
          advanceStreamAfterHeader = 0;
        }
        // Checked only after the skip length is set, so retired records are still stepped over
        // correctly.
        if (!entryIsUsed) {
          return null;
        }
        if (dataSize <= 0) {
          return null;
        }
        switch (version) {
          case 1:
            // only data value
            return new FileEntry(version, (int)offset, dataSize);
          case 2: {
              DateTime localSentAtUtcTime = DateTimeFromBytes(header, 6);
              TimeSpan expireTimeOut = TimeSpanFromBytes(header, 14);
              if (expireTimeOut != TimeSpan.Zero) {
                DateTime utcNow = DateTime.UtcNow;
                // The record is left out of the cache and counted as unused by the scan, without
                // its marker being rewritten.
                if (utcNow > localSentAtUtcTime + expireTimeOut) {
                  return null; // expired
                }
              }
              return new FileEntry(version, (int)offset, dataSize, localSentAtUtcTime, expireTimeOut);
            }
          case 3: {
              DateTime localSentAtUtcTime = DateTimeFromBytes(header, 6);
              TimeSpan expireTimeOut = TimeSpanFromBytes(header, 14);
              if (expireTimeOut != TimeSpan.Zero) {
                DateTime utcNow = DateTime.UtcNow;
                if (utcNow > localSentAtUtcTime + expireTimeOut) {
                  return null; // expired
                }
              }
              return new FileEntry(version, (int)offset, dataSize, localSentAtUtcTime, expireTimeOut);
            }
          default:
            return null;
        }
      }

      /// <summary>
      /// UTF-8 never decodes to more characters than bytes, so byteCount plus a three-slot margin
      /// bounds the char buffer.
      /// </summary>
      private string BytesToString(CharBuffer charBuffer, byte[] buf, int byteStart, int byteCount) {
        int maxCharCount = byteCount + 3;//we need a small marge in the remainder chars
        char[] charBuf = charBuffer.GetBuffer(maxCharCount);
        int charWritten = PostBoxFile.encoding.GetChars(buf, byteStart, byteCount, charBuf, 0);

        return (new String(charBuf, 0, charWritten));
      }

      /// <summary>
      /// Retires the record by overwriting its marker with 'F'; failures to write are ignored.
      /// </summary>
      public void DropMessageFromFile(PostBoxFile postBoxFile, Stream fileStream) {
        try {
          fileStream.Seek(this.Offset, SeekOrigin.Begin);
          fileStream.Write(asciiFBuffer, 0, asciiFBuffer.Length);//mark as used
          fileStream.Flush();
        }
        catch {
        }
      }
      /// <summary>
      /// Reads the record's data and rebuilds the message; the finally block marks the record 'F'
      /// whatever happens, so each record is handed out at most once even when it cannot be
      /// decoded. Returns null for a short read, an unknown version, text not starting with '&lt;',
      /// or a version 3 record when no encryptor is configured.
      /// </summary>
      public Message ReadMessageFromFile(PostBoxFile postBoxFile, Stream fileStream) {
        Message message = null;
        try {
          // Skips marker, version and length bytes; for versions 2 and 3 the data then begins with
          // 8 bytes of sent time and 8 of timeout.
          fileStream.Seek(this.Offset + 6, SeekOrigin.Begin);
          byte[] buf = postBoxFile.byteBuffer1.GetBuffer(this.DataSize);
          int read;
          // Stream.Read may return fewer bytes than asked, so it loops; a zero read means the
          // record is truncated.
          for (int n = 0; n < this.DataSize; n += read) {
            read = fileStream.Read(buf, n, this.DataSize - n);
            if (read <= 0) {
              return null;
            }
          }
          switch (this.Version) {
            case 1: {
                string str = BytesToString(postBoxFile.charBuffer, buf, 0, this.DataSize);
                if (str.StartsWith("<")) {
                  message = new Message(str);
                }
              }
              break;
            case 2: {
                string str = BytesToString(postBoxFile.charBuffer, buf, 16, this.DataSize - 16);
                if (str.StartsWith("<")) {
                  MessageReconstructer reconstructer = new MessageReconstructer();
                  reconstructer.Start(str);
                  reconstructer.SetLocalUtcCreated(DateTimeFromBytes(buf, 0));
                  reconstructer.SetExpireTimeOut(TimeSpanFromBytes(buf, DateTimeBytes));
                  message = reconstructer.Finish();
                }
              }
              break;
            case 3: {
                SymmetricAlgorithm symAlg = EPO.Framework.Settings.Encryption.Configuration.GetEncryptor(postBoxFile.iv);
                if (symAlg != null) {
                  // Only the bytes after the sent time and timeout are encrypted.
                  using (MemoryStream ms = new MemoryStream(buf, 16, this.DataSize - 16, false)) {
                    int maxCharCount = this.DataSize - 16;//max buffer for transformed data
                    byte[] buf2 = postBoxFile.byteBuffer2.GetBuffer(maxCharCount);
                    int read2 = 0;
                    using (CryptoStream cs = new CryptoStream(ms, symAlg.CreateDecryptor(), CryptoStreamMode.Read)) {
                      int read3;
                      // Output is capped at the ciphertext length; reading stops at that cap or
                      // when the stream ends.
                      for (; read2 < maxCharCount; read2 += read3) {
                        read3 = cs.Read(buf2, read2, maxCharCount - read2);
                        if (read3 <= 0) {
                          break;
                        }
                      }
                    }
                    string str = BytesToString(postBoxFile.charBuffer, buf2, 0, read2);
                    if (str.StartsWith("<")) {
                      MessageReconstructer reconstructer = new MessageReconstructer();
                      reconstructer.Start(str);
                      // The sent time and timeout are read in the clear from buf, not from the
                      // decrypted text.
                      reconstructer.SetLocalUtcCreated(DateTimeFromBytes(buf, 0));
                      reconstructer.SetExpireTimeOut(TimeSpanFromBytes(buf, DateTimeBytes));
                      message = reconstructer.Finish();
                    }
                  }
                }
              }
              break;
            default:
              return null;
          }
        }
        finally {
          try {
            fileStream.Seek(this.Offset, SeekOrigin.Begin);
            fileStream.Write(asciiFBuffer, 0, asciiFBuffer.Length);//mark as used
            fileStream.Flush();
          }
          catch {
          }
        }
        return message;
      }

      /// <summary>
      /// Serialises the message into one record at the stream's current position, which Store sets
      /// to the end, and returns its entry. With no encryptor configured it writes version 2,
      /// otherwise version 3 with the XML encrypted.
      /// </summary>
      public static FileEntry Write(PostBoxFile postBoxFile, Stream fileStream, Message message) {
        string xml = message.MessageAsString;
        SymmetricAlgorithm symAlg = EPO.Framework.Settings.Encryption.Configuration.GetEncryptor(postBoxFile.iv);

        int byteCount;
        byte[] buf;
        byte version;
        if (symAlg == null) {
          version = 2;

          int maxXmlBytes;
          lock (guessFactorLock) {
            // For a 1000-character message and a factor of 1.1 this asks for 1110 bytes after the
            // 22-byte header.
            maxXmlBytes = (int)(xml.Length * guessFactorBytesToText) + 10;
          }
          while (true) {
            try {
              //reserve header
              buf = postBoxFile.byteBuffer1.GetBuffer(ReadHeaderSize + maxXmlBytes);
              int bufAvailable = buf.Length - ReadHeaderSize;
              int xmlBytes = System.Text.Encoding.UTF8.GetBytes(xml, 0, xml.Length, buf, ReadHeaderSize);
              // When the encoding used all the room the loop retries with the exact UTF-8 size
              // plus 5; GetBytes throwing for a too-small buffer reaches the general catch and
              // does the same.
              if (xmlBytes >= bufAvailable) {
                maxXmlBytes = System.Text.Encoding.UTF8.GetByteCount(xml) + 5;
                continue;
              }
              //got a valid buffer
              if (xmlBytes > 0) {
                lock (guessFactorLock) {
                  // 1000 characters that encode to 1000 bytes give 1.1 again; multibyte text
                  // lowers the factor.
                  guessFactorBytesToText = ((double)xml.Length / xmlBytes) + 0.1;
                }
              }
              byteCount = ReadHeaderSize + xmlBytes;
            }
            catch (NullReferenceException) {
              // These two propagate instead of starting another retry with the exact size.
              throw;
            }
            catch (OutOfMemoryException) {
              throw;
            }
            catch {
              maxXmlBytes = System.Text.Encoding.UTF8.GetByteCount(xml) + 5;
              continue;
            }
            break;
          }
        }
        else {
          version = 3;

          int maxXmlBytes;
          lock (guessFactorLock) {
            maxXmlBytes = (int)(xml.Length * guessFactorBytesToText) + 10;
          }
          byte[] xmlByteBuf;
          int xmlBytes;
          while (true) {
            try {
              xmlByteBuf = postBoxFile.byteBuffer1.GetBuffer(maxXmlBytes);
              int xmlBufAvailable = xmlByteBuf.Length;
              xmlBytes = System.Text.Encoding.UTF8.GetBytes(xml, 0, xml.Length, xmlByteBuf, 0);
              if (xmlBytes >= xmlBufAvailable) {
                maxXmlBytes = System.Text.Encoding.UTF8.GetByteCount(xml) + 5;
                continue;
              }
              //got a valid buffer
              if (xmlBytes > 0) {
                lock (guessFactorLock) {
                  guessFactorBytesToText = ((double)xml.Length / xmlBytes) + 0.1;
                }
              }
            }
            catch (NullReferenceException) {
              throw;
            }
            catch (OutOfMemoryException) {
              throw;
            }
            catch {
              maxXmlBytes = System.Text.Encoding.UTF8.GetByteCount(xml) + 5;
              continue;
            }
            break;
          }

          // Only the initial capacity: the plaintext size plus twice the key size in bytes; the
          // MemoryStream grows if needed.
          int maxTransBufSize = xmlBytes + (symAlg.KeySize / 8 * 2);
          using (MemoryStream ms = new MemoryStream(maxTransBufSize)) {
            using (CryptoStream cs = new CryptoStream(ms, symAlg.CreateEncryptor(), CryptoStreamMode.Write)) {
              cs.Write(xmlByteBuf, 0, xmlBytes);
              // FlushFinalBlock writes the last padded block, after which ms.Length is the full
              // ciphertext size.
              cs.FlushFinalBlock();

              ms.Position = 0;
              byteCount = ReadHeaderSize + (int)ms.Length;
              // Requested only after cs.Write has consumed xmlByteBuf, which came from the same
              // byteBuffer1.
              buf = postBoxFile.byteBuffer1.GetBuffer(byteCount);
              ms.Read(buf, ReadHeaderSize, (int)ms.Length);
            }
          }
        }
        buf[0] = (byte)'T'; // T For true
        buf[1] = version;
        // Everything after marker, version and length bytes: 100 payload bytes give byteCount 122
        // and dataSize 116.
        int dataSize = byteCount - 2 - 4;
        buf[2] = (byte)(((dataSize & 0x000000FF) >> 0));
        buf[3] = (byte)(((dataSize & 0x0000FF00) >> 8));
        buf[4] = (byte)(((dataSize & 0x00FF0000) >> 16));
        buf[5] = (byte)(((dataSize & 0xFF000000) >> 24));
        DateTimeToBytes(message.LocalTimeCreatedUtc, buf, 6);
        TimeSpanToBytes(message.ExpireTimeout, buf, 6 + DateTimeBytes);

        // The offset is the position before writing, where the marker byte lands.
        FileEntry entry = new FileEntry(version, (int)fileStream.Position, dataSize, message.LocalTimeCreatedUtc, message.ExpireTimeout);

        fileStream.Write(buf, 0, byteCount);

        return entry;
      }
    }//private class FileEntry

    #endregion

    /// <summary>
    /// With the handle null, the next Store, Extract or DropOldest rescans the file before working.
    /// </summary>
    public void Close() {
      lock(this) {
        if(openFile != null) {
          Stream fs = openFile;
          this.openFile = null;
          fs.Close();
        }
        byteBuffer1.AllowAllocMinBuffer = false;
        byteBuffer2.AllowAllocMinBuffer = false;
        charBuffer.AllowAllocMinBuffer = false;
        byteBuffer1.Truncate();
        byteBuffer2.Truncate();
        charBuffer.Truncate();
      }//lock(this)
    }

    /// <summary>
    /// entriesCache is left as is; the next operation that finds the handle null rescans, and
    /// OpenOrCreate then starts an empty file.
    /// </summary>
    public void DeleteFile() {
      lock(this) {
        if(openFile != null) {
          Stream fs = openFile;
          this.openFile = null;
          fs.Close();
        }
        if(File.Exists(dataFile)) {
          File.Delete(dataFile);
        }
      }//lock(this)
    }

    /// <summary>
    /// Size on disk, retired records included; 0 when the file does not exist.
    /// </summary>
    public long FileSize {
      get {
        lock(this) {
          if(File.Exists(dataFile)) {
            FileInfo fi = new FileInfo(dataFile);
            return fi.Length;
          }
          return 0;
        }//lock(this)
      }
    }

    /// <summary>
    /// Drops all cached state and closes the handle, so the next queue operation rescans the file
    /// from the start.
    /// </summary>
    public void InvalidateEntiesCache() {
      lock(this) {
        cachedInfo = null;
        entriesCachedValidTillUtc = DateTime.MinValue;
        unusedEntriesInFile = 0;
        this.entriesCache.Clear();
        if(openFile != null) {
          Stream fs = openFile;
          this.openFile = null;
          fs.Close();
        }
        byteBuffer1.Truncate();
        byteBuffer2.Truncate();
        charBuffer.Truncate();
      }
    }
		#region Write
		public void Store(Message message) {
      try {
        lock (this) {
          if (openFile == null) {
            // A closed file is rescanned before appending so the cache matches the file.
            UpdateEntiesCache();
          }
          OpenFile();
          cachedInfo = null;

          // Records are only ever appended; existing ones never move, which keeps cached offsets
          // valid.
          openFile.Seek(0, SeekOrigin.End);
          FileEntry entry = FileEntry.Write(this, openFile, message);
          openFile.Flush();
          if (entriesCache.Count <= 0) {
            entriesCache.Add(entry);
          }
          else {
            // insert in right order
            bool isInserted = false;
            // Walks from the newest entry back and inserts after the first one not newer than the
            // new entry, so equal times keep arrival order: times [1,3,5] plus 4 give [1,3,4,5].
            for (int entryPos = entriesCache.Count - 1; entryPos >= 0; entryPos--) {
              FileEntry entry2 = (FileEntry)entriesCache[entryPos];
              if (FileEntry.LocalSentAtUtcTimeComparer.Compare(entry, entry2) >= 0) {
                if (entryPos == entriesCache.Count - 1) {
                  entriesCache.Add(entry);
                }
                else {
                  entriesCache.Insert(entryPos + 1, entry);
                }
                isInserted = true;
                break;
              }
            }
            if (!isInserted) {
              entriesCache.Insert(0, entry);
            }
          }
          // Pulls the quick-scan time forward when this entry expires earlier than any cached one.
          if (entry.ExpireTimeOut != TimeSpan.Zero) {
            DateTime expire = entry.LocalExpireAtUtcTime;
            if (expire < quickScanNeededAfterUtc) {
              quickScanNeededAfterUtc = expire;
            }
          }
        }//lock(this)
      }
      catch (Exception ex) {
        // Store does not throw: the failure is logged and the message is lost.
        EPOApp.LogE("Unable to store message in file {0}, dropping message: {1}", this.dataFile, ex);
      }
    }
		#endregion
		#region Extract
		/// <summary>
		/// Returns the oldest live message, or null once none is left. Each pop adds one to
		/// unusedEntriesInFile; entries expired by their own timeout are discarded unread, and
		/// unreadable or expired messages are skipped.
		/// </summary>
		public Message Extract() {
      lock(this) {
        while (true) {
          // Only a closed file triggers a scan here; with an open one the cache is used as it is
          // and expiry is checked per entry.
          if (openFile == null) {
            UpdateEntiesCache();
          }
          if(entriesCache.Count == 0) {
            return null;
          }
          cachedInfo = null;
          FileEntry entry = (FileEntry)entriesCache[0];
          entriesCache.RemoveAt(0);
          unusedEntriesInFile++;

          if (!entry.HasExpired) {
            Message message = entry.ReadMessageFromFile(this, openFile);
            if ((message != null) && (!message.HasExpired)) {
              return message;
            }
          }
        }//while
      }//lock(this)
    }
		#endregion
		/// <summary>
		/// Discards the oldest entry unread and marks it retired; returns false when the queue is
		/// empty.
		/// </summary>
		public bool DropOldest() {
      lock (this) {
        if (openFile == null) {
          UpdateEntiesCache();
        }
        if (entriesCache.Count == 0) {
          return false;
        }
        cachedInfo = null;

        FileEntry entry = (FileEntry)entriesCache[0];
        entriesCache.RemoveAt(0);
        unusedEntriesInFile++;
        entry.DropMessageFromFile(this, openFile);

        return true;
      }//lock(this)
    }
    #region Read

    public PostBox.Info GetInfo() {
      lock (this) {
        // Returns the cached result until something clears cachedInfo; otherwise it is built from
        // the oldest entry's sent time, the entry count and the file size.
        if (cachedInfo != null) {
          return cachedInfo;
        }
        if(openFile == null) {
          UpdateEntiesCache();
        }
        if (entriesCache.Count <= 0) {
          // An empty queue reports MinValue, zero entries and size 0, whatever the file size.
          cachedInfo = new PostBox.Info(DateTime.MinValue, 0, 0);
        }
        else {
          //as we are an ordered list, get BOTTOM
          FileEntry entry = (FileEntry)entriesCache[0];
          cachedInfo = new PostBox.Info(entry.LocalSentAtUtcTime, entriesCache.Count, FileSize);
        }
        return cachedInfo;
      }
    }

    public int Count {
      get {
        lock (this) {
          // May trigger a full rescan or a quick expiry pass before answering.
          UpdateEntiesCache();
          return entriesCache.Count;
        }
      }
    }

    public int UnUsedCount {
      get {
        lock (this) {
          UpdateEntiesCache();
          return unusedEntriesInFile;
        }
      }
    }

    /// <summary>
    /// Refreshes entriesCache: a full rescan when the handle is closed or the validity time has
    /// passed, otherwise a quick pass that removes expired entries once the earliest expiry time is
    /// reached.
    /// </summary>
    public void UpdateEntiesCache() {
      lock (this) {
        DateTime utcNow = DateTime.UtcNow;
        if ((openFile == null) || (entriesCachedValidTillUtc < utcNow)) {
          cachedInfo = null;
          ArrayList newEntriesCache = new ArrayList();
          int newUnusedEntriesInFile = 0;

          // Closes and reopens the file so the scan starts on a fresh handle; this also clears the
          // old cache and counters.
          InvalidateEntiesCache();
          OpenFile();

          openFile.Seek(0, SeekOrigin.Begin);
          long fileLength = openFile.Length;

          byte[] headerBytes = new byte[FileEntry.ReadHeaderSize];
          quickScanNeededAfterUtc = DateTime.MaxValue;
          while (true) {
            long lastHeaderPos = openFile.Position;
            if (lastHeaderPos >= fileLength) {
              break;
            }

            int read, pos;
            for (pos = 0; pos < headerBytes.Length; pos += read) {
              read = openFile.Read(headerBytes, pos, headerBytes.Length - pos);
              if (read <= 0) {
                // A partial header at end of file gets a zero marker, so ReadFromHeader counts it
                // as unusable and the loop then ends at the file length.
                headerBytes[0] = 0;
                break;
              }
            }

            int advanceStreamAfterHeader;
            FileEntry entry = FileEntry.ReadFromHeader(lastHeaderPos, headerBytes, out advanceStreamAfterHeader);
            if (entry != null) {
              newEntriesCache.Add(entry);
              DateTime expire = entry.LocalExpireAtUtcTime;
              if (expire < quickScanNeededAfterUtc) {
                quickScanNeededAfterUtc = expire;
              }
            }
            else {
              newUnusedEntriesInFile++;
            }
            if (advanceStreamAfterHeader != 0) {
              openFile.Seek(advanceStreamAfterHeader, SeekOrigin.Current);
            }
          }//while

          // Records sit in append order, but their sent times need not, so the list is sorted
          // after the scan.
          newEntriesCache.Sort(FileEntry.LocalSentAtUtcTimeComparer);

          this.entriesCache = newEntriesCache;
          this.unusedEntriesInFile = newUnusedEntriesInFile;
          // With CacheTimeOut zero a scan stays valid until the handle is closed or the cache
          // invalidated.
          if (CacheTimeOut == TimeSpan.Zero) {
            this.entriesCachedValidTillUtc = DateTime.MaxValue;
          }
          else {
            this.entriesCachedValidTillUtc = utcNow + CacheTimeOut;
          }
        }
        else {
          if (utcNow >= quickScanNeededAfterUtc) {
            cachedInfo = null;
            quickScanNeededAfterUtc = DateTime.MaxValue;
            // Walks backwards so RemoveAt does not shift entries still to be visited; the next
            // quick-scan time is recomputed from the entries that remain.
            for (int entryPos = entriesCache.Count - 1; entryPos >= 0; entryPos--) {
              FileEntry entry = (FileEntry)entriesCache[entryPos];
              if (entry.HasExpired) {
                entriesCache.RemoveAt(entryPos);
                unusedEntriesInFile++;
              }
              else {
                DateTime expire = entry.LocalExpireAtUtcTime;
                if (expire < quickScanNeededAfterUtc) {
                  quickScanNeededAfterUtc = expire;
                }
              }
            }
          }
        }
      }//lock
    }
    #endregion
	}
}
