// Stands in for the Ragnarok library, which can't be had: only the members that WhaleLibrary
// calls, written from its callers.
using System;
using System.Threading;

namespace Ragnarok.Utility
{
	/// <summary>
	/// Runs an action once, when it is disposed.
	/// </summary>
	public sealed class ActionOnDispose : IDisposable
	{
		private Action action;

		public ActionOnDispose(Action action)
		{
			this.action = action;
		}

		public void Dispose()
		{
			var action = Interlocked.Exchange(ref this.action, null);
			if (action != null)
				action();
		}
	}
}
