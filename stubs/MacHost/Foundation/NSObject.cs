// Stand-in for the macOS host framework (headless, renders nothing).
// The root of every host object: a fake handle, main-thread dispatch and nib hooks.
using System;
using System.Threading;
using MacHost;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		static long lastHandle;

		public NSObject ()
		{
			Handle = new IntPtr (Interlocked.Increment (ref lastHandle));
		}

		protected NSObject (IntPtr handle)
		{
			Handle = handle == IntPtr.Zero ? new IntPtr (Interlocked.Increment (ref lastHandle)) : handle;
		}

		protected NSObject (NSCoder coder) : this ()
		{
		}

		public IntPtr Handle { get; private set; }

		public virtual string Description => GetType ().Name;

		/// <summary>Called after a nib that holds this object has been loaded and connected.</summary>
		public virtual void AwakeFromNib ()
		{
		}

		/// <summary>Runs the action on the main thread and waits for it (inline when already there).</summary>
		public void InvokeOnMainThread (Action action) => HostLoop.Invoke (action);

		/// <summary>Queues the action for the main thread and returns at once.</summary>
		public void BeginInvokeOnMainThread (Action action) => HostLoop.BeginInvoke (action);

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
		}
	}

	/// <summary>What a nib hands to the "initWithCoder:" constructors; it carries nothing here.</summary>
	public class NSCoder : NSObject
	{
	}
}
