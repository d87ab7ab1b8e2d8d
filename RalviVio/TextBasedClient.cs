/*
 * Serves the text protocol over a stream: Run reads command lines and answers each one. SEND and
 * STORE are followed by a payload of a stated number of characters, EXTRACT returns one message
 * from a postbox, and LIST reports message counts. HELLO, QUIT and QUITNOINFORM handle greeting
 * and closing. ReadLine and ReadNrChars share the lastWasCR flag, so a payload that follows a CR
 * LF line ending does not start with the LF. Every read loop checks the shared terminate event,
 * and a closed stream or a shutdown ends Run.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using EPO.Framework.Messaging;

namespace RalviVio
{
	public class TextBasedClient : IDebugInfoWriter
    {
		public TextBasedClient(WaitHandle terminateEvent, PostBoxManager postBoxManager)
		{
			this.terminateEvent = terminateEvent;
			this.postBoxManager = postBoxManager;
		}
		/// <summary>
		/// Reads one character at a time and returns a line as soon as a CR or LF follows at least
		/// one character. Leading CR and LF are skipped, so CR LF pairs never produce empty lines.
		/// Once more than 1024*1024 characters are gathered, the next character ends the line.
		/// Returns null on end of stream or shutdown.
		/// </summary>
		protected string ReadLine(TextReader stream)
		{
			StringBuilder sb = new StringBuilder();
			char[] buffer = new char[1];
			int nrChars = 0;
			while(!terminateEvent.WaitOne(0, false))
			{
				int read = stream.Read(buffer, 0, 1);
				if (read <= 0)
					return null;
				// Records whether the last character consumed was a CR. After "SEND 1.0 5" plus CR
				// LF, the line ends at the CR and this flag stays true, leaving the LF for
				// ReadNrChars to drop.
				lastWasCR = buffer[0] == '\r';
				if ((nrChars <= 1024*1024) && buffer[0] != '\r' && buffer[0] != '\n')
				{
					nrChars++;
					sb.Append(buffer);
				}
				else if (nrChars != 0)
					return sb.ToString();
			}
			return null;
		}
		/// <summary>
		/// Returns exactly nrChars characters, reading in chunks of at most 1024. Returns null if
		/// the stream ends or shutdown is signalled first, and an empty string when nrChars is
		/// zero.
		/// </summary>
		protected string ReadNrChars(TextReader stream, int nrChars)
		{
			if (nrChars == 0)
				return String.Empty;
			StringBuilder sb = new StringBuilder();
			char[] buffer = new char[1024];
			if (lastWasCR)
			{
				lastWasCR = false;
				if (stream.Read(buffer, 0, 1) <= 0)
					return null;
				// A character after the CR that is not an LF is real payload and counts toward
				// nrChars.
				if (buffer[0] != '\n')
				{
					sb.Append(buffer[0]);
					nrChars--;
				}
			}
			while (nrChars > 0)
			{
				if (terminateEvent.WaitOne(0, false))
					return null;
				int maxNrCharsToRead = nrChars;
				if (maxNrCharsToRead > 1024)
					maxNrCharsToRead = 1024;
				int read = stream.Read(buffer, 0, maxNrCharsToRead);
				if (read <= 0)
					return null;
				sb.Append(buffer, 0, read);
				nrChars -= read;
			}
			return sb.ToString();
		}
		protected void Write(TextWriter stream, string s)
		{
			stream.Write(s);
		}
		protected void WriteLine(TextWriter stream, string s)
		{
			Write(stream, s + "\r\n");
		}
		public void Run(Stream stream, Encoding encoding)
		{
			using (StreamReader reader = new StreamReader(stream, encoding, false))
			{
				using (StreamWriter writer = new StreamWriter(stream, encoding))
				{
					while (!terminateEvent.WaitOne(0, false))
					{
						string s = this.ReadLine(reader);
						if (s == null)
							break;
						s = s.Trim();
						if (s == "")
							continue;
						string sUpper = s.ToUpperInvariant();
						if (sUpper == "HELLO")
						{
							WriteLine(writer, "LORVATROMsgQueue");
							WriteLine(writer, "2.5");
							writer.Flush();
						}
						else if (sUpper.StartsWith("SEND 1.0 "))
						{
							int size;
							string messageAsString;
							try
							{
								// Everything after "SEND 1.0 " must parse as a positive count. A
								// bad or non-positive value gets the reply "Error in command", and
								// the loop waits for the next line.
								string lenAsString = s.Substring(9);
								size = Int32.Parse(lenAsString);
								if (size <= 0)
									throw new ApplicationException("");
							}
							catch
							{
								try
								{
									Write(writer, "Error in command\r\n");
									writer.Flush();
								}
								catch
								{
								}
								continue;
							}
							messageAsString = ReadNrChars(reader, size);
							if (messageAsString == null)
								return;
							PostBox inPostBox = postBoxManager.InPostBox;
							inPostBox.Store(new Message(messageAsString));
							WriteLine(writer, "Ok");
							writer.Flush();
						}
						else if (sUpper.StartsWith("STORE 1.0 "))
						{
							int size;
							string targetPostBox;
							string messageAsString;
							PostBox postBox;
							try
							{
								string lenAsString = s.Substring(10);
								// For "STORE 1.0 12 Foo", the count is "12" and the target is
								// "Foo". Without a space, Substring with -1 throws and the command
								// is rejected.
								int spaceOffset = lenAsString.IndexOf(' ');
								targetPostBox = lenAsString.Substring(spaceOffset+1).Trim();
								PostBoxName.ThrowIfNotValid(targetPostBox);
								lenAsString = lenAsString.Substring(0, spaceOffset);
								size = Int32.Parse(lenAsString);
								if (size <= 0)
									throw new ApplicationException("");
							}
							catch
							{
								try
								{
									Write(writer, "Error in command\r\n");
									writer.Flush();
								}
								catch
								{
								}
								continue;
							}
							messageAsString = this.ReadNrChars(reader, size);
							if (messageAsString == null)
								return;
							postBox = postBoxManager.Get(targetPostBox);
							postBox.Store(new Message(messageAsString));
							WriteLine(writer, "Ok");
							writer.Flush();
						}
						else if (sUpper.StartsWith("EXTRACT 1.0 "))
						{
							string targetPostBox;
							try
							{
								targetPostBox = s.Substring(12).Trim();
								PostBoxName.ThrowIfNotValid(targetPostBox);
							}
							catch
							{
								try
								{
									Write(writer, "Error in command\r\n");
									writer.Flush();
								}
								catch
								{
								}
								continue;
							}

							PostBox postBox = postBoxManager.Get(targetPostBox);
							Message ms = postBox.Extract();
							if (ms == null)
							{
								WriteLine(writer, "No message");
								writer.Flush();
							}
							else
							{
								// The size sent is the character length of the trimmed message
								// plus CR LF.
								string messageAsString = ms.MessageAsString.Trim() + "\r\n";
								try
								{
									WriteLine(writer, String.Format("Size {0}", messageAsString.Length));
									Write(writer, messageAsString);
									writer.Flush();
								}
								catch
								{
									// If the reply cannot be written, the extracted message is put
									// back with DirectStore before the exception leaves Run.
									postBox.DirectStore(ms);
									throw;
								}
							}
						}
						else if (sUpper == "LIST 1.0")
						{
							foreach (PostBox postBox in postBoxManager.GetAllPostBoxes())
							{
								// Each postbox is reported as one line "count @ name", and "EOL"
								// ends the list.
								WriteLine(writer, String.Format("{0} @ {1}", postBox.Count, postBox.Name));
							}
							WriteLine(writer, "EOL");
							writer.Flush();
						}
						else if (sUpper == "QUIT")
						{
							WriteLine(writer, "Bye");
							writer.Flush();
							break;
						}
						else if (sUpper == "QUITNOINFORM")
						{
							break;
						}
						else
						{
							// An unknown command is answered and then ends the session.
							WriteLine(writer, "Unknown command: " + s);
							writer.Flush();
							break;
						}
					}
				}
			}
		}

		#region Local member functions & functions implementing interface
		public void OutputDebugInfo(int level)
		{
			EPO.Framework.Output.WriteLine("   (no information available)");
		}
		#endregion

		#region Local fields
		WaitHandle terminateEvent;
		bool lastWasCR;
		#endregion
		PostBoxManager postBoxManager;
	}
}
