/*
 * Provides a post box that discards every message: storing does nothing, extracting and dropping
 * find nothing, and every count and info reports an empty box.
 */
using System;
using System.Threading;
using EPO.Framework;
using EPO.Framework.Messaging;
using EPO.Framework.Settings;
using System.Runtime.CompilerServices;

namespace RalviVio.PostBoxes {
  public sealed class VoidPostBox: PostBox {
    public VoidPostBox(string name)
      :base(name)
    {
    }

		protected override void RealStore(Message message) {
      //do nothing, message will be dropped
    }

    /// <summary>
    /// One event shared by all instances and never set, so a wait on it ends only by timeout.
    /// </summary>
    private static readonly WaitHandle neverSignalled = new ManualResetEvent(false);

    override public Message Extract() {
      return null;
    }

    public override void Flush() {
    }

    public override bool DropOldest() {
      return false;
    }

    public override bool NotifyWeAreLowInSpace() {
      return false;
    }

    public override PostBox.Info GetInfo() {
      return new PostBox.Info(DateTime.MinValue, 0, 0);
    }
    public override bool HaveAny {
      get { return false; }
    }

    public override int Count {
      get {
        return 0;
      }
    }

    public override WaitHandle WaitHandle { get { return neverSignalled; } }
  }
}
