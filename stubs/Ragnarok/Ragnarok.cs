// Stands in for the Ragnarok library, which can't be had: only the members that WhaleLibrary
// calls, written from its callers.
using System;
using System.Threading;

namespace Ragnarok
{
	/// <summary>
	/// Writes one line to standard error per call.
	/// </summary>
	public static class Log
	{
		public static void Info(string format, params object[] args)
		{
			Write("INFO", string.Format(format, args));
		}

		public static void Error(string format, params object[] args)
		{
			Write("ERROR", string.Format(format, args));
		}

		public static void ErrorException(Exception ex, string message)
		{
			Write("ERROR", message + " " + ex.GetType().Name + ": " + ex.Message);
		}

		private static void Write(string level, string text)
		{
			Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
		}
	}

	public static class Util
	{
		/// <summary>
		/// Raises the event when it has handlers; without them nothing happens.
		/// </summary>
		public static void SafeRaiseEvent(this EventHandler handler, object sender, EventArgs e)
		{
			if (handler != null)
				handler(sender, e);
		}

		public static void SafeRaiseEvent<T>(this EventHandler<T> handler, object sender, T e)
		{
			if (handler != null)
				handler(sender, e);
		}

		/// <summary>
		/// Lets an exception that no program can recover from go on up.
		/// </summary>
		public static void ThrowIfFatal(this Exception ex)
		{
			if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
				throw ex;
		}
	}
}
