/*
 * Abstract message store whose storage is supplied by subclasses, with a list of PostBoxHandler
 * objects that get first refusal on each stored message. Store drops expired messages, offers the
 * message to each attached handler in order, stops at the first that takes it, and only otherwise
 * calls RealStore; DirectStore skips the handlers. Handler and debug-writer lists are replaced
 * copy-on-write, so Store and OutputDebugInfo can iterate a captured list while another thread
 * swaps in a new one. StartStopping and Dispose mark the box unavailable and tell every handler to
 * stop, Dispose also detaching and disposing them. CheckSpaceBeforeStore forwards to a static
 * PostBoxManager when SetPostBoxManager has provided one.
 */
using System;
using System.Threading;

using EPO.Framework.Messaging;
using EPO.Framework;

namespace RalviVio
{
    public abstract class PostBox : IDisposable
    {
        /// <summary>
        /// Immutable summary of a box's contents: oldest message time in UTC, message count and
        /// total size in bytes, as GetInfo returns it.
        /// </summary>
        public class Info
        {
            /// <summary>
            /// Orders Info objects by OldestUtc ascending, so a sort puts the box with the oldest
            /// waiting message first; both arguments are cast, so only Info instances can be
            /// compared.
            /// </summary>
            public static System.Collections.IComparer OldestUtcComparer = new OldestUtcComparerClass();

            private DateTime oldestUtc;
            private int count;
            private long size;

            public Info(DateTime oldestUtc, int count, long size)
            {
                this.oldestUtc = oldestUtc;
                this.count = count;
                this.size = size;
            }

            public DateTime OldestUtc { get { return this.oldestUtc; } }
            public int Count { get { return this.count; } }
            public long Size { get { return this.size; } }

            class OldestUtcComparerClass : System.Collections.IComparer
            {
                public int Compare(object x, object y)
                {
                    Info xi = (Info)x;
                    Info yi = (Info)y;

                    return xi.OldestUtc.CompareTo(yi.OldestUtc);
                }
            }
        }

        /// <summary>
        /// Shared by all boxes; CheckSpaceBeforeStore reads it once into a local so a concurrent
        /// SetPostBoxManager cannot change it between the null test and the call.
        /// </summary>
        private static PostBoxManager postBoxManager;

        /// <summary>
        /// Guards replacement of the handlers reference; writers install a modified clone rather
        /// than editing a list a reader may be iterating.
        /// </summary>
        private ReaderWriterLock handlersRWLock = new ReaderWriterLock();
        /// <summary>
        /// When false, Store skips the handlers and goes straight to RealStore.
        /// </summary>
        private bool allowHandlersOnStore = true;
        private System.Collections.ArrayList handlers = new System.Collections.ArrayList();

        private readonly string name;
        private readonly string lowerName;
        private bool isAvailable = true;

        /// <summary>
        /// debugInfoWriters is never edited in place, only replaced under this lock, so
        /// OutputDebugInfo can loop over a captured reference without holding it.
        /// </summary>
        private readonly object debugInfoWritersLock = new object();
        private System.Collections.ArrayList debugInfoWriters = new System.Collections.ArrayList();

        /// <summary>
        /// Storage operations each subclass supplies; PostBox itself calls RealStore and GetInfo,
        /// and PostBoxHandler threads use Extract and WaitHandle to pull messages.
        /// </summary>
        public abstract bool NotifyWeAreLowInSpace();
        protected abstract void RealStore(Message message);
        public abstract Message Extract();
        public abstract bool DropOldest();
        public abstract void Flush();
        public abstract bool HaveAny { get; }
        public abstract int Count { get; }
        public abstract Info GetInfo();
        public abstract WaitHandle WaitHandle { get; }

        /// <summary>
        /// The name is checked after assignment, so an invalid name throws from the constructor; a
        /// null name throws earlier from ToLower.
        /// </summary>
        protected PostBox(string name)
        {
            this.name = name;
            this.lowerName = name.ToLower();

            // We'll throw if this name is not valid!
            PostBoxName.ThrowIfNotValid(name);
        }

        /// <summary>
        /// The finalizer path only clears isAvailable; handlers are touched only through an
        /// explicit Dispose.
        /// </summary>
        ~PostBox()
        {
            this.Dispose(false);
        }

        public bool AllowHandlersOnStore
        {
            get { return this.allowHandlersOnStore; }
            set
            {
                lock (this.handlers)
                {
                    this.allowHandlersOnStore = value;
                }
            }
        }

        /// <summary>
        /// Returns a clone made under the reader lock, so callers may iterate it with no lock held.
        /// </summary>
        private System.Collections.ICollection Handlers
        {
            get
            {
                this.handlersRWLock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    return (System.Collections.ICollection)handlers.Clone();
                }
                finally
                {
                    this.handlersRWLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// Clone-then-add swaps in a new list, so a Store that already captured the old reference
        /// keeps iterating an unchanged list. Attaching the same handler twice adds it twice.
        /// </summary>
        internal void AttachHandler(PostBoxHandler handler)
        {
            this.handlersRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                this.handlers = (System.Collections.ArrayList)this.handlers.Clone();
                this.handlers.Add(handler);
            }
            finally
            {
                this.handlersRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Removes only the first occurrence; detaching a handler that is not attached changes
        /// nothing.
        /// </summary>
        internal void DetachHandler(PostBoxHandler handler)
        {
            this.handlersRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                this.handlers = (System.Collections.ArrayList)this.handlers.Clone();
                this.handlers.Remove(handler);
            }
            finally
            {
                this.handlersRWLock.ReleaseWriterLock();
            }
        }

        public bool IsAvailable
        {
            get { return this.isAvailable; }
        }

        /// <summary>
        /// Flags are cleared first so Store stops offering messages to handlers; each handler's
        /// StartStopping runs after the writer lock is released. Unlike Dispose, handlers stay
        /// attached.
        /// </summary>
        public void StartStopping()
        {
            this.isAvailable = false;
            this.allowHandlersOnStore = false;
            this.handlersRWLock.AcquireWriterLock(Timeout.Infinite);
            System.Collections.ArrayList currentHandlers;
            try
            {
                currentHandlers = new System.Collections.ArrayList(this.handlers);
            }
            finally
            {
                this.handlersRWLock.ReleaseWriterLock();
            }

            foreach (PostBoxHandler ph in currentHandlers)
            {
                ph.StartStopping();
            }
        }

        /// <summary>
        /// disposed is true from Dispose and false from the finalizer. The handler list is swapped
        /// for an empty one, then every handler is told to stop before any is disposed, so all
        /// begin shutting down together. Each PostBoxHandler.Dispose calls DetachHandler on this
        /// box, which then finds nothing to remove.
        /// </summary>
        protected virtual void Dispose(bool disposed)
        {
            this.isAvailable = false;
            if (disposed)
            {
                this.allowHandlersOnStore = false;
                this.handlersRWLock.AcquireWriterLock(Timeout.Infinite);
                System.Collections.ArrayList currentHandlers;
                try
                {
                    currentHandlers = new System.Collections.ArrayList(this.handlers);
                    this.handlers = new System.Collections.ArrayList();
                }
                finally
                {
                    this.handlersRWLock.ReleaseWriterLock();
                }

                foreach (PostBoxHandler ph in currentHandlers)
                {
                    ph.StartStopping();
                }
                foreach (IDisposable d in currentHandlers)
                {
                    d.Dispose();
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        internal static void SetPostBoxManager(PostBoxManager pbm)
        {
            postBoxManager = pbm;
        }

        /// <summary>
        /// Lets subclasses ask the manager for room before writing; does nothing while no manager
        /// is set.
        /// </summary>
        protected static void CheckSpaceBeforeStore()
        {
            PostBoxManager pbm = postBoxManager;
            if (pbm != null)
            {
                pbm.CheckSpaceBeforeStore();
            }
        }
        
        /// <summary>
        /// Expiry is checked before and again after the handlers, because time spent in handlers
        /// can push a message past its expiry. The list is captured under the reader lock but
        /// iterated after release, which copy-on-write updates keep valid. The first handler whose
        /// StoringNewMessage returns true consumes the message and RealStore is not called.
        /// </summary>
        public virtual void Store(Message message)
        {
            if (message.HasExpired)
            {
                return;
            }

            if (this.AllowHandlersOnStore)
            {
                this.handlersRWLock.AcquireReaderLock(Timeout.Infinite);
                System.Collections.ICollection currentHandlers;
                try
                {
                    currentHandlers = this.handlers;
                }
                finally
                {
                    this.handlersRWLock.ReleaseReaderLock();
                }

                foreach (PostBoxHandler handler in currentHandlers)
                {
                    if(handler.StoringNewMessage(message))
                    {
                        return;
                    }
                }

                if (message.HasExpired)
                {
                    return;
                }
            }

            this.RealStore(message);
        }

        /// <summary>
        /// Bypasses handlers entirely; only the expiry check remains.
        /// </summary>
        public virtual void DirectStore(Message message)
        {
            if (message.HasExpired)
            {
                return;
            }

            this.RealStore(message);
        }

        public string Name { get { return name; } }
        public string LowerName { get { return lowerName; } }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Size is rounded up to whole kilobytes: 1 byte prints 1, 1024 prints 1, 1025 prints 2.
        /// level is passed only to the debug-info writers, not to handlers.
        /// </summary>
        public void OutputDebugInfo(int level)
        {
            Info info = this.GetInfo();
            if (info != null && info.Count > 0)
            {
                Output.WriteLine("       {0} kB, oldest {1:u}", (info.Size + 1023) / 1024, info.OldestUtc);
            }
            
            foreach (PostBoxHandler handler in this.Handlers)
            {
                handler.OutputDebugInfo();
            }

            System.Collections.ICollection currentDebugInfoWriters;
            lock (this.debugInfoWritersLock)
            {
                currentDebugInfoWriters = this.debugInfoWriters;
            }
            foreach (IDebugInfoWriter diw in currentDebugInfoWriters)
            {
                diw.OutputDebugInfo(level);
            }
        }

        /// <summary>
        /// Duplicates are ignored; adding and removing copy the list so a running OutputDebugInfo
        /// keeps its captured one.
        /// </summary>
        public void AddDebugInfoWriter(IDebugInfoWriter diw)
        {
            lock (this.debugInfoWritersLock)
            {
                if (this.debugInfoWriters.Contains(diw))
                {
                    return;
                }
                this.debugInfoWriters = new System.Collections.ArrayList(this.debugInfoWriters);
                this.debugInfoWriters.Add(diw);
            }
        }

        public void RemoveDebugInfoWriter(IDebugInfoWriter diw)
        {
            lock (this.debugInfoWritersLock)
            {
                if (!this.debugInfoWriters.Contains(diw))
                {
                    return;
                }
                this.debugInfoWriters = new System.Collections.ArrayList(this.debugInfoWriters);
                this.debugInfoWriters.Remove(diw);
            }
        }

        /// <summary>
        /// Skips the allocation when the list is already empty.
        /// </summary>
        public void ClearDebugInfoWriters()
        {
            lock (this.debugInfoWritersLock)
            {
                if (this.debugInfoWriters.Count == 0)
                {
                    return;
                }
                this.debugInfoWriters = new System.Collections.ArrayList();
            }
        }
    }
}
