using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using WhaleLibrary.Usi;
using Xunit;

namespace WhaleLibrary.Tests
{
	internal static class Engines
	{
		public const string FairyStockfish = "/usr/games/fairy-stockfish";

		/// <summary>
		/// Writes a shell script that answers like an engine: the given cases first, then usi,
		/// isready and quit.
		/// </summary>
		public static string Script(string cases)
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sh");
			File.WriteAllText(path, "#!/bin/sh\nwhile read l; do case \"$l\" in\n" + cases +
				"\nusi) echo usiok;;\nisready) echo readyok;;\nquit) exit;;\nesac; done\n");
			Process.Start("chmod", "+x " + path).WaitForExit();
			return path;
		}

		public static UsiEngineData Data(string path, int timeoutSeconds = 10)
		{
			var data = UsiEngineData.CreateEngine(new UsiConnectData { ExecutablePath = path });
			data.StateChangeTimeout = TimeSpan.FromSeconds(timeoutSeconds);
			return data;
		}

		public static UsiEngine Start(string path)
		{
			return UsiEngineHolder.Create(Data(path), "test");
		}

		/// <summary>
		/// Starts the engine and prepares a game; with a log, fairy-stockfish writes each line it
		/// reads there as "&gt;&gt; line".
		/// </summary>
		public static UsiEngine Prepare(string path, string log = null)
		{
			var engine = Start(path);
			if (log != null)
				engine.OptionList.Single(o => o.Name == "Debug Log File").Value = log;

			Assert.Equal(UsiEngineState.InTheGame, Call<UsiEngineStateEventArgs>(engine.PrepareGame).NewState);
			return engine;
		}

		/// <summary>
		/// Starts a job and waits at most 5 s for what its callback gets.
		/// </summary>
		public static T Call<T>(Action<EventHandler<T>> start)
			where T : EventArgs
		{
			T result = null;
			var done = new ManualResetEventSlim();
			start((_, e) => { result = e; done.Set(); });
			Assert.True(done.Wait(TimeSpan.FromSeconds(5)));
			return result;
		}
	}
}
