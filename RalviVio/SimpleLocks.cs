/*
 * Implements a reentrant reader/writer lock that counts, per managed thread id, the shared and
 * exclusive locks each thread holds. Counts live in LockInfo slots in an array guarded by an
 * internal ReaderWriterLock; a thread already holding the lock just bumps its own counts,
 * otherwise it scans every slot under the writer lock and, if blocked, waits in 10 ms slices on an
 * event shared by all SimpleLock instances. Timeouts are milliseconds, -1 meaning forever. Shared
 * locks cannot be upgraded directly, so UpgradeToExclusiveLock releases everything into a
 * SavedLockState that DowngradeFromExclusiveLock later restores.
 */
using System;
using System.Diagnostics;
using System.Threading;

using EPO.Framework.Log;

namespace RalviVio
{
  /// <summary>
  /// Snapshot of one thread's lock counts, taken by ReleaseAll and reapplied by SimpleLock.Restore.
  /// </summary>
  public sealed class SavedLockState
  {
    SimpleLock simpleLock;
    int threadId;

    internal int nrSharedLocks;
    internal int nrExclusiveLocks;
    
    internal SavedLockState(SimpleLock simpleLock, int threadId) { this.simpleLock = simpleLock; this.threadId = threadId; }

    /// <summary>
    /// Only the thread that saved the state may restore it, because the counts belong to that
    /// thread's slot; any other thread gets InvalidOperationException.
    /// </summary>
    public void Restore()
    {
      int currentThreadId = SimpleLock.GetThreadId();
      if (currentThreadId != threadId)
      {
        string message = String.Format("Thread {0} tried to restore SaveLockState of thread {1}", currentThreadId, threadId);
        SimpleLock.Log("InvalidOperationException", message);
        throw new InvalidOperationException(message);
      }

      simpleLock.Restore(this);
    }
  }

  public sealed class SimpleLock
  {
    /// <summary>
    /// Grows by copying into an array one slot larger and never shrinks; slots are reused once
    /// their thread releases everything.
    /// </summary>
    LockInfo[] lockInfo = emptyLockInfo;
    ReaderWriterLock ourLock = new ReaderWriterLock();

    static LockInfo[] emptyLockInfo = new LockInfo[0];
    /// <summary>
    /// Static, so a release on any SimpleLock wakes a waiter of any instance; being auto-reset it
    /// frees one waiter at a time, and the rest notice changes through their 10 ms polling.
    /// </summary>
    static AutoResetEvent sharedTrigger = new AutoResetEvent(false);

    /// <summary>
    /// Per-thread slot; isUsed marks whether the thread currently holds at least one lock, and
    /// threadId only matters while it does.
    /// </summary>
    private class LockInfo
    {
      public bool isUsed;
      public int threadId;
      public int nrSharedLocks = 0;
      public int nrExclusiveLocks = 0;

      public void Assign(int threadId) { this.threadId = threadId; nrSharedLocks = 0; nrExclusiveLocks = 0; isUsed = true; }
      public void UnAssign() { isUsed = false; }

      /// <summary>
      /// Succeeds only when the thread already holds the lock. A shared request inside an exclusive
      /// hold counts as another exclusive level, so a thread holding 1 exclusive that takes a
      /// shared lock has nrExclusiveLocks 2 and needs two releases.
      /// </summary>
      public bool QuickSharedLock()
      {
        if (nrExclusiveLocks != 0)
        {
          nrExclusiveLocks++;
          return true;
        }
        else if (nrSharedLocks != 0)
        {
          nrSharedLocks++;
          return true;
        }
        return false;
      }

      public void SharedLock()
      {
        if (nrExclusiveLocks != 0)
          nrExclusiveLocks++;
        else 
          nrSharedLocks++;
      }

      /// <summary>
      /// Nested exclusive requests just add a level; a thread holding only shared locks gets
      /// NotSupportedException instead of waiting on itself forever.
      /// </summary>
      public bool QuickExclusiveLock()
      {
        if (nrExclusiveLocks != 0)
        {
          nrExclusiveLocks++;
          return true;
        }
        else if (nrSharedLocks != 0)
        {
          string message = String.Format("Thread {0} tried to upgrade a shared to an exclusive lock", GetThreadId());
          Log("NotSupportedException", message);
          throw new NotSupportedException(message);
        }
        return false;
      }

      public void ExclusiveLock()
      {
        if (nrSharedLocks != 0)
        {
          string message = String.Format("Thread {0} tried to upgrade a shared to an exclusive lock", GetThreadId());
          Log("NotSupportedException", message);
          throw new NotSupportedException(message);
        }

        nrExclusiveLocks++;
      }

      /// <summary>
      /// Undoes one level, exclusive before shared, and returns true when the slot becomes free;
      /// releasing with no counts throws.
      /// </summary>
      public bool ReleaseLock()
      {
        if (nrExclusiveLocks > 0)
        {
          if (--nrExclusiveLocks == 0)
          {
            if (nrSharedLocks == 0)
            {
              UnAssign();
              return true;
            }
          }
          return false;
        }
        else if (nrSharedLocks > 0)
        {
          if (--nrSharedLocks == 0)
          {
            UnAssign();
            return true;
          }
          return false;
        }

        string message = String.Format("Thread {0} tried to release a non-locked SimpleLock", GetThreadId());
        Log("InvalidOperationException", message);
        throw new InvalidOperationException(message);
      }
    }

    internal static void Log(string error, string message)
    {
      using (LogHolder log = new LogHolder(typeof(SimpleLock)))
        log.LogE("Thread {currentthread} {0}: {1} stack: {currentstack}", error, message);
    }

    internal static int GetThreadId() { return Thread.CurrentThread.ManagedThreadId; }

    /// <summary>
    /// Linear scan of the slots; callers must hold ourLock, on either the reader or writer side.
    /// </summary>
    LockInfo GetLockInfo(int threadId)
    {
      foreach (LockInfo lockInfoItem in lockInfo)
      {
        if (lockInfoItem.threadId == threadId && lockInfoItem.isUsed)
          return lockInfoItem;
      }
      return null;
    }

    LockInfo SafeGetLockInfo(int threadId)
    {
      ourLock.AcquireReaderLock(-1);
      try
      {
        return GetLockInfo(threadId);
      }
      finally
      {
        ourLock.ReleaseReaderLock();
      }
    }

    /// <summary>
    /// Must run under the writer lock since it may replace the array. Picks the last unused slot
    /// found, or appends a new one, and resets its counts.
    /// </summary>
    LockInfo CreateLockInfo(int threadId)
    {
      LockInfo freeLockInfo = null;
      foreach (LockInfo freeLockInfoItem in lockInfo)
      {
        if (freeLockInfoItem.isUsed)
          continue;
        freeLockInfo = freeLockInfoItem;
      }

      if (freeLockInfo == null)
      {
        freeLockInfo = new LockInfo();
        LockInfo[] newLockInfos = new LockInfo[lockInfo.Length + 1];
        Array.Copy(lockInfo, newLockInfos, lockInfo.Length);
        newLockInfos[newLockInfos.Length - 1] = freeLockInfo;
        lockInfo = newLockInfos;
      }

      freeLockInfo.Assign(threadId);

      return freeLockInfo;
    }

    /// <summary>
    /// Consumes the timeout budget: 0 returns false at once, a negative value waits one 10 ms slice
    /// and never runs out, and a positive value waits at most 10 ms and subtracts the time spent.
    /// Example: timeOut 25 with no signal waits 10, 10 and 5 ms, and after one more attempt returns
    /// false.
    /// </summary>
    bool WaitForLockChange(ref int timeOut, WaitHandle waitHandle)
    {
      if (timeOut == 0) 
        return false;

      if( timeOut < 0)
      {
        waitHandle.WaitOne(10, false);
        return true;
      }

      int maxTime = timeOut;
      if (maxTime > 10)
        maxTime = 10;

      int startTicks = Environment.TickCount;
      if (waitHandle.WaitOne(maxTime, false))
        maxTime = Math.Min(Environment.TickCount - startTicks, maxTime);

      timeOut -= maxTime;
      return true;
    }

    void TriggerLockChecks()
    {
      sharedTrigger.Set();
    }

    /// <summary>
    /// Tries the reentrant fast path first; otherwise grants the lock only when no used slot holds
    /// an exclusive level, retrying after each wait until the budget runs out. sharedBlockingThread
    /// reports the first exclusive holder found, for the error message.
    /// </summary>
    bool TrySharedLock(int timeOut, out int sharedBlockingThread)
    {
      if (timeOut < -1) throw new ArgumentOutOfRangeException("timeout");
      sharedBlockingThread = 0;

      int threadId = GetThreadId();

      LockInfo threadLockInfo = SafeGetLockInfo(threadId);
      if (threadLockInfo != null)
      {
        if (threadLockInfo.QuickSharedLock())
          return true;
      }

      for ( ; ; )
      {
        ourLock.AcquireWriterLock(-1);
        try
        {
          if (threadLockInfo == null)
            threadLockInfo = CreateLockInfo(threadId);

          bool grantLock = true;
          foreach (LockInfo lockInfoItem in lockInfo)
          {
            if (!lockInfoItem.isUsed)
              continue;

            if (lockInfoItem.nrExclusiveLocks != 0)
            {
              sharedBlockingThread = lockInfoItem.threadId;
              grantLock = false;
              break;
            }
          }
 
          if (grantLock)
          {
            threadLockInfo.SharedLock();
            return true;
          }
        }
        finally
        {
          ourLock.ReleaseWriterLock();
        }

        if (!WaitForLockChange(ref timeOut, sharedTrigger))
          return false;
      }
    }

    /// <summary>
    /// Same scheme as the shared variant, but any used slot holding any level blocks; the thread's
    /// own slot cannot block here because the fast path already handled or rejected it.
    /// </summary>
    bool TryExclusiveLock(int timeOut, out int exclusiveBlockingThread)
    {
      if (timeOut < -1) throw new ArgumentOutOfRangeException("timeout");
      exclusiveBlockingThread = 0;

      int threadId = GetThreadId();

      LockInfo threadLockInfo = SafeGetLockInfo(threadId);
      if (threadLockInfo != null)
      {
        if (threadLockInfo.QuickExclusiveLock())
          return true;
      }

      for (; ; )
      {
        ourLock.AcquireWriterLock(-1);
        try
        {
          if (threadLockInfo == null)
            threadLockInfo = CreateLockInfo(threadId);

          bool grantLock = true;
          foreach (LockInfo lockInfoItem in lockInfo)
          {
            if (!lockInfoItem.isUsed)
              continue;

           if (lockInfoItem.nrSharedLocks != 0 || lockInfoItem.nrExclusiveLocks != 0)
            {
              exclusiveBlockingThread = lockInfoItem.threadId;
              grantLock = false;
              break;
            }
          }

          if (grantLock)
          {
            threadLockInfo.ExclusiveLock();
            return true;
          }
        }
        finally
        {
          ourLock.ReleaseWriterLock();
        }

        if (!WaitForLockChange(ref timeOut, sharedTrigger))
          return false;
      }
    }

    public bool TrySharedLock(int timeOut)
    {
      int sharedBlockingThread;
      return TrySharedLock(timeOut, out sharedBlockingThread);
    }

    public bool TryExclusiveLock(int timeOut)
    {
      int exclusiveBlockingThread;
      return TryExclusiveLock(timeOut, out exclusiveBlockingThread);
    }

    /// <summary>
    /// With a timeout of -1 the try loop never gives up, so the ApplicationException is only
    /// reachable with a finite timeout.
    /// </summary>
    public void SharedLock(int timeOut)
    {
      int sharedBlockingThread;
      if (!TrySharedLock(timeOut, out sharedBlockingThread))
      {
        string message = String.Format("Deadlock getting a shared lock!!! thread {0} blocked by {1}", GetThreadId(), sharedBlockingThread);
        Log("ApplicationException", message);
        throw new ApplicationException(message);
      }
    }

    public void ExclusiveLock(int timeOut)
    {
      int exclusiveBlockingThread;
      if (!TryExclusiveLock(timeOut, out exclusiveBlockingThread))
      {
        string message = String.Format("Deadlock getting an exclusive lock!!! thread {0} blocked by {1}", GetThreadId(), exclusiveBlockingThread);
        Log("ApplicationException", message);
        throw new ApplicationException(message);
      }
    }

    public void SharedLock() { SharedLock(-1); }
    public void ExclusiveLock() { ExclusiveLock(-1); }

    /// <summary>
    /// Drops all of this thread's levels at once, freeing its slot, and returns them in a
    /// SavedLockState whose counts are zero if nothing was held. It signals no waiter, so blocked
    /// threads notice on their next 10 ms poll.
    /// </summary>
    public SavedLockState ReleaseAll()
    {
      int threadId = GetThreadId();
      SavedLockState savedLockState = new SavedLockState(this, threadId);
      LockInfo threadLockInfo = SafeGetLockInfo(threadId);
      if (threadLockInfo != null)
      {
        savedLockState.nrExclusiveLocks = threadLockInfo.nrExclusiveLocks;
        savedLockState.nrSharedLocks = threadLockInfo.nrSharedLocks;
        int totalLocks = savedLockState.nrExclusiveLocks + savedLockState.nrSharedLocks;
        for (int i = 0; i < totalLocks; i++)
          threadLockInfo.ReleaseLock();
      }

      return savedLockState;
    }

    /// <summary>
    /// A thread holding only exclusive levels just nests one more with a zero timeout and gets a
    /// null state. Otherwise all held locks are released before waiting for exclusive access, so
    /// other threads may take the lock in between; the state is null if nothing was held.
    /// </summary>
    public void UpgradeToExclusiveLock(out SavedLockState savedLockState)
    {
      int threadId = GetThreadId();

      LockInfo threadLockInfo = SafeGetLockInfo(threadId);
      if (threadLockInfo != null && threadLockInfo.nrSharedLocks == 0)
      {
        if (TryExclusiveLock(0))
        {
          savedLockState = null;
          return;
        }
      }

      savedLockState = ReleaseAll();
      if (savedLockState.nrExclusiveLocks == 0 && savedLockState.nrSharedLocks == 0)
        savedLockState = null;

      ExclusiveLock();
    }

    /// <summary>
    /// A null state means the upgrade added a single level, so one release undoes it.
    /// </summary>
    public void DowngradeFromExclusiveLock(SavedLockState state)
    {
      if (state != null)
        state.Restore();
      else
        ReleaseLock();
    }

    internal void Restore(SavedLockState state)
    {
      int threadId = GetThreadId();

      LockInfo threadLockInfo = SafeGetLockInfo(threadId);
      if (threadLockInfo != null && threadLockInfo.nrExclusiveLocks != 0 && threadLockInfo.nrSharedLocks != 0)
        throw new InvalidOperationException(String.Format("Unable to restore lockstate if we have locks for thread {0}", threadId));

      // Takes one real lock, then overwrites the slot's counts with the saved ones, which also
      // absorbs the exclusive level from the upgrade. Example: a thread held 2 shared, the upgrade
      // leaves 1 exclusive; SharedLock nests to 2 exclusive, then the counts become 2 shared and 0
      // exclusive.
      if (state.nrExclusiveLocks != 0)
      {
        ExclusiveLock();

        if (threadLockInfo == null)
          threadLockInfo = SafeGetLockInfo(threadId);

        threadLockInfo.nrExclusiveLocks = state.nrExclusiveLocks;
        threadLockInfo.nrSharedLocks = state.nrSharedLocks;
        state.nrExclusiveLocks = 0;
        state.nrSharedLocks = 0;
      }
      else if (state.nrSharedLocks != 0)
      {
        SharedLock();

        if (threadLockInfo == null)
          threadLockInfo = SafeGetLockInfo(threadId);

        threadLockInfo.nrSharedLocks = state.nrSharedLocks;
        threadLockInfo.nrExclusiveLocks = 0;
        state.nrSharedLocks = 0;
      }
    }

    /// <summary>
    /// Releases one level and wakes a waiter only when the released kind's count reaches zero:
    /// going from 2 exclusive to 1 signals nothing, from 1 to 0 does.
    /// </summary>
    public void ReleaseLock()
    {
      int threadId = GetThreadId();

      ourLock.AcquireReaderLock(-1);
      try
      {
        LockInfo threadLockInfo = GetLockInfo(threadId);
        if (threadLockInfo == null)
          throw new InvalidOperationException(String.Format("Thread {0} tried to release a non-locked SimpleLock", threadId));

        bool hadExclusiveLock = threadLockInfo.nrExclusiveLocks > 0;
        threadLockInfo.ReleaseLock();
        if (hadExclusiveLock)
        {
          if (threadLockInfo.nrExclusiveLocks == 0)
            TriggerLockChecks();
        }
        else
        {
          if (threadLockInfo.nrSharedLocks == 0)
            TriggerLockChecks();
        }
      }
      finally
      {
        ourLock.ReleaseReaderLock();
      }
    }

    [Conditional("DEBUG")]
    public void Debug_EnsureNoLocksLeft()
    {
      int threadId = GetThreadId();

      ourLock.AcquireReaderLock(-1);
      try
      {
        LockInfo threadLockInfo = GetLockInfo(threadId);
        if (threadLockInfo == null)
          return;

        if (threadLockInfo.nrExclusiveLocks == 0 && threadLockInfo.nrSharedLocks == 0)
          return;
      }
      finally
      {
        ourLock.ReleaseReaderLock();
      }
    }
  }
}
