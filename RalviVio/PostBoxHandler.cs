/*
 * Base for a worker bound to one PostBox that pulls messages on its own thread and hands them to
 * ProcessMessage, and that can also take messages synchronously as they are stored. Start launches
 * the thread and attaches to the box; the thread waits on the box's WaitHandle or a terminate
 * event, calls Tick, then extracts one message per pass and retries it up to 99 times while the
 * handler declines. Both paths go through NewMessage, which applies the OneThreadOnly and
 * AllowReentrant rules using a processing counter and counts consecutive failures. A positive
 * waitMs from ProcessMessage or from repeated failures sets a pause, kept in stopStoringTillUtc,
 * during which store-time calls are declined. StartStopping and Dispose signal the terminate
 * event; Dispose also waits for the thread and detaches.
 */
using System;
using System.Threading;

using EPO.Framework.Messaging;
using EPO.Framework;

namespace RalviVio
{
    public abstract class PostBoxHandler : IDisposable
    {
        /// <summary>
        /// Number of NewMessage calls currently inside ProcessMessage; with AllowReentrant false it
        /// stays at 0 or 1.
        /// </summary>
        private int amProcessingCount = 0;

        private PostBox postBox;
        private Thread startThread;
        private readonly object stopStoringTillLock = new object();
        /// <summary>
        /// Until this UTC time StoringNewMessage declines; it is set from a positive waitMs on the
        /// storing path or in the run loop.
        /// </summary>
        private DateTime stopStoringTillUtc = DateTime.MinValue;
        /// <summary>
        /// Consecutive ProcessMessage failures, reset by any success and held near 10000.
        /// </summary>
        private int newMessageErrorCount = 0;

        /// <summary>
        /// AllowCallOnStored enables processing on the storing thread; HandlesMessages false makes
        /// the run loop only Tick; OneThreadOnly serializes all processing on this object's
        /// monitor; AllowReentrant permits a second ProcessMessage while one is running.
        /// </summary>
        public abstract bool AllowCallOnStored { get; }
        public abstract bool AllowReentrant { get; }
        public abstract bool OneThreadOnly { get; }
        public abstract bool HandlesMessages { get; }

        protected abstract void Tick();
        /// <summary>
        /// ProcessMessage sets waitMs; a positive value pauses store-time delivery for that many
        /// milliseconds and makes the run loop sleep that long before its next pass.
        /// </summary>
        protected abstract void ProcessMessage(Message message, out int waitMs);

        public PostBoxHandler(PostBox postBox)
        {
            this.postBox = postBox;
        }

        public PostBox PostBox { get { return this.postBox; } }

        /// <summary>
        /// shouldTerminate is reset before the thread starts. If creating, starting or attaching
        /// throws, the terminate event makes a started thread exit and the handler is detached,
        /// which does nothing if it never attached, before the exception is rethrown.
        /// </summary>
        public virtual void Start()
        {
            try
            {
                this.startThread = new Thread(new ThreadStart(this.Run));
                this.startThread.Name = String.Format("PostBoxHandler - {0}", this.postBox.Name);
                this.shouldTerminate = false;
                this.startThread.Start();
                this.postBox.AttachHandler(this);
            }
            catch
            {
                this.shouldTerminate = true;
                this.terminateEvent.Set();
                this.postBox.DetachHandler(this);
                throw;
            }
        }

        ~PostBoxHandler()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Only signals; waiting for the thread and detaching are left to Dispose.
        /// </summary>
        public virtual void StartStopping()
        {
            this.shouldTerminate = true;
            this.terminateEvent.Set();

        }

        /// <summary>
        /// The thread is joined before the event is closed so it never waits on a closed handle;
        /// Join has no timeout, so this blocks until the current message finishes. The finalizer
        /// path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposed)
        {
            if (disposed)
            {
                this.shouldTerminate = true;
                this.terminateEvent.Set();
                Thread st = this.startThread;
                if (st != null) st.Join();
                this.postBox.DetachHandler(this);
                this.terminateEvent.Close();
            }
        }
        
        /// <summary>
        /// A true result means the message was processed here on the storing thread and
        /// PostBox.Store skips RealStore. nowUtc is captured once and reused for the deadline, so a
        /// waitMs of 250 makes calls in the next 250 ms from that moment return false.
        /// </summary>
        internal bool StoringNewMessage(Message message)
        {
            // If we don't handle this, don't even ask
            if (!this.AllowCallOnStored || !this.HandlesMessages)
            {
                return false;
            }

            // Check if the other thread has asked us to not bother it
            DateTime nowUtc = DateTime.UtcNow;
            lock (this.stopStoringTillLock)
            {
                if (nowUtc < stopStoringTillUtc)
                {
                    return false;
                }
            }

            int waitMs;
            bool retVal = NewMessage(message, out waitMs);
            if (waitMs > 0)
            {
                lock (this.stopStoringTillLock)
                {
                    stopStoringTillUtc = nowUtc.AddMilliseconds(waitMs);
                }
            }
            return retVal;
        }

        /// <summary>
        /// The first five consecutive failures request no pause (-1); from the sixth the pause is
        /// at least 250 ms and grows 10 ms per further failure. Examples: count 5 gives -1, 6 gives
        /// 250, 30 gives 250, 80 gives 750.
        /// </summary>
        private int CalcWaitTime(int errorCount)
        {
            if (errorCount > 5)
            {
                return Math.Max(250, (errorCount - 5)*10);
            }
            else
            {
                return -1;
            }
        }
        
        /// <summary>
        /// Returns false only when the handler is busy and declines; once ProcessMessage has been
        /// called the result is true even if it threw, so the caller treats that message as
        /// consumed.
        /// </summary>
        private bool NewMessage(Message message, out int waitMs)
        {
            // If we're thread bound, we only allow one execution no matter what
            if (this.OneThreadOnly)
            {
                // TryEnter makes another thread get false at once instead of blocking; the same
                // thread can re-enter because Monitor is reentrant, and AllowReentrant decides
                // whether that nested call proceeds.
                if (!Monitor.TryEnter(this))
                {
                    waitMs = -1;
                    return false;
                }

                if (!this.AllowReentrant)
                {
                    if (this.amProcessingCount != 0)
                    {
                        Monitor.Exit(this);
                        waitMs = -1;
                        return false;
                    }
                }

                this.amProcessingCount++;
                bool newMessageError = true;
                // Read before this attempt so CalcWaitTime sees only earlier failures.
                int prevNewMessageErrors = this.newMessageErrorCount;
                try
                {
                    this.ProcessMessage(message, out waitMs);
                    newMessageError = false;
                }
                catch (Exception e)
                {
                    waitMs = CalcWaitTime(prevNewMessageErrors);
                    EPOApp.LogE("Error processing message in {0}: {1}", this.PostBox.Name, e);
                    PostBoxManager.ReportException(e, message);
                }
                finally
                {
                    if (newMessageError)
                    {
                        // Post-increment then clamp keeps the count at 10000 or 10001 once it gets
                        // there, so the arithmetic in CalcWaitTime stays small.
                        if (this.newMessageErrorCount++ > 10000) this.newMessageErrorCount = 10000;
                    }
                    else
                    {
                        this.newMessageErrorCount = 0;
                    }

                    this.amProcessingCount--;
                    Monitor.Exit(this);
                }
            }
            else
            {
                // Here the monitor is held only while the counters change and ProcessMessage runs
                // outside it, so with AllowReentrant several threads may process at once.
                int prevNewMessageErrors;
                lock (this)
                {
                    if (!this.AllowReentrant)
                    {
                        if (this.amProcessingCount != 0)
                        {
                            waitMs = -1;
                            return false;
                        }
                        ++this.amProcessingCount;
                    }
                    else
                    {
                        ++this.amProcessingCount;
                    }
                    prevNewMessageErrors = this.newMessageErrorCount;
                }

                bool newMessageError = true;
                try
                {
                    this.ProcessMessage(message, out waitMs);
                    newMessageError = false;
                }
                catch (Exception e)
                {
                    waitMs = CalcWaitTime(prevNewMessageErrors);
                    EPOApp.LogE("Error processing message in {0}: {1}", this.PostBox.Name, e);
                    PostBoxManager.ReportException(e, message);
                }
                finally
                {
                    lock (this)
                    {
                        if (newMessageError)
                        {
                            if (this.newMessageErrorCount++ > 10000) this.newMessageErrorCount = 10000;
                        }
                        else
                        {
                            this.newMessageErrorCount = 0;
                        }
                        this.amProcessingCount--;
                    }
                }
            }

            return true;
        }

        protected WaitHandle TerminateEvent
        {
            get { return this.terminateEvent; }
        }
        
        /// <summary>
        /// Each pass first sleeps waitTimeMs plus up to a fifth more at random (5000 becomes 5000
        /// to 5999) unless terminated, then waits for terminate or a message signal with a timeout
        /// of 15 s at first, 5 min after an empty extract and 0 right after a message. A timeout
        /// still goes on to Tick and Extract.
        /// </summary>
        private void Run()
        {
            try
            {
                int waitTimeMs = 5000;
                int waitTimeForMessageMs = 15000;

                // Terminate is index 0, so WaitAny returns 0 and the loop stops even when a
                // message is signalled too.
                WaitHandle[] waitHandles = new WaitHandle[] { this.terminateEvent, this.postBox.WaitHandle };

                while (true)
                {
                    Message msg = null;
                    string msgStr = null;

                    if (waitTimeMs > 0)
                    {
                        waitTimeMs += this.rnd.Next(waitTimeMs / 5);

                        if (this.terminateEvent.WaitOne(waitTimeMs, false))
                        {
                            break;
                        }

                        // Don't wait too many times - after we've waited once once,
                        // no more
                        waitTimeMs = 0;
                    }

                    int handle = WaitHandle.WaitAny(waitHandles, waitTimeForMessageMs, false);
                    if (handle == 0)
                    {
                        // Terminate event
                        break;
                    }

                    try
                    {
                        this.Tick();
                        
                        if (this.HandlesMessages)
                        {
                            msg = this.postBox.Extract();
                            if (msg == null)
                            {
                                waitTimeForMessageMs = 300000;
                            }
                            else
                            {
                                msgStr = msg.MessageAsString;

                                // Yes, we've got a message. We'll keep extracting messages until the current is empty
                                waitTimeForMessageMs = 0;
                                int count = 0;
                                while (true)
                                {
                                    // After 99 declined attempts the message is rebuilt from its
                                    // string and put back through Store, where other handlers may
                                    // take it, and the pass ends.
                                    if (++count >= 100)
                                    {
                                        if (msgStr != null)
                                        {
                                            // Give it another chance if no one else has it
                                            this.postBox.Store(new Message(msgStr));
                                        }
                                        break;
                                    }

                                    try
                                    {
                                        int waitMs;
                                        bool handled = NewMessage(msg, out waitMs);
                                        // If a pause is requested and the message was not handled,
                                        // count 99999 makes the next check end retrying and
                                        // re-store the message; either way the next pass sleeps
                                        // waitMs.
                                        if (waitMs > 0)
                                        {
                                            lock (stopStoringTillLock)
                                            {
                                                stopStoringTillUtc = DateTime.UtcNow.AddMilliseconds(waitMs);
                                            }
                                            waitTimeMs = waitMs;
                                            count = 99999;
                                        }

                                        if (handled)
                                        {
                                            break;
                                        }
                                        // Short back-off between declines, so 99 attempts take
                                        // roughly a second.
                                        Thread.Sleep(10);
                                    }
                                    catch (Exception e)
                                    {
                                        // An error here ends retrying this message without putting
                                        // it back.
                                        EPOApp.LogE("Error processing messages in {0}: {1}", this.PostBox.Name, e);
                                        PostBoxManager.ReportException(e, msgStr);
                                        break;
                                    }

                                    if (shouldTerminate)
                                    {
                                        if (msgStr != null)
                                        {
                                            // Give it another chance if no one else has it
                                            this.postBox.Store(new Message(msgStr));
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Handlers that take no messages still get Tick; the next pass sleeps
                            // 10 s plus jitter first.
                            waitTimeMs = 10000;
                        }
                    }
                    catch (Exception e)
                    {
                        EPOApp.LogE("Error processing messages in {0}: {1}", this.PostBox.Name, e);
                        PostBoxManager.ReportException(e, msgStr);
                        // Any error escaping Tick or Extract delays the next pass by a minute plus
                        // jitter.
                        waitTimeMs = 60000;
                    }
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Checked by the run loop between retries; set by StartStopping, Dispose and a failed
        /// Start.
        /// </summary>
        private bool shouldTerminate = false;
        private ManualResetEvent terminateEvent = new ManualResetEvent(false);
        
        /// <summary>
        /// Per-handler source of the jitter added to each sleep.
        /// </summary>
        private Random rnd = new Random();

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        public virtual void OutputDebugInfo()
        {
        }

    }
}
