/*
 * Drives one engine through a short game from the console, returning 0 on success and 1 when it
 * can't start or a think gives no move. Wait turns each callback step into a blocking call, so
 * preparing, the two thinks and game over run strictly in order on the main thread.
 */
using System;
using System.Threading;

using Ragnarok.Shogi;
using WhaleLibrary.Usi;

namespace WhaleExample
{
	/// <summary>
	/// Takes an engine through a game's steps: start, prepare, two thinks with a clock, game over
	/// and disconnect. The engine program's path is the argument.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var path = (args.Length > 0) ? args[0] : "/usr/games/fairy-stockfish";
			var data = UsiEngineData.CreateEngine(new UsiConnectData { ExecutablePath = path });

			UsiEngine engine;
			try
			{
				engine = UsiEngineHolder.Create(data, "engine");
			}
			catch (Exception ex)
			{
				Console.WriteLine("{0}: the engine can't be started: {1}", path, ex.Message);
				return 1;
			}

			using (engine)
			{
				Console.WriteLine("{0} by {1}, {2} options", engine.Name, engine.Author, engine.OptionList.Count);
				engine.ThinkReportChanged += (_, e) =>
				{
					// A null report only asks listeners to clear their list, so it is skipped
					// here.
					if (e.Report != null)
						Console.WriteLine("  depth {0} score {1}{2} {3}", e.Report.Depth, e.Report.Score.IsMate ? "mate " : "",
							e.Report.Score.Value, e.Report.PV ?? e.Report.Comment);
				};

				Wait<UsiEngineStateEventArgs>(engine.PrepareGame);

				var board = new Board();
				for (var i = 0; i < 2; i++)
				{
					// Zero total times with one second of byoyomi leave each think only the
					// byoyomi to spend.
					var clock = new UsiStartThinkData
					{
						Board = board,
						BlackTotalTime = TimeSpan.Zero,
						WhiteTotalTime = TimeSpan.Zero,
						Byoyomi = TimeSpan.FromSeconds(1),
						HasTimeout = true,
					};
					var result = Wait<UsiThinkEventArgs>(e => engine.StartThink(clock, e));
					if (result.Exception != null || result.BestMove == null)
					{
						Console.WriteLine("no move: {0}", result.Exception != null ? result.Exception.Message : result.IsWin ? "win" : "resign");
						return 1;
					}

					Console.WriteLine("bestmove {0}", result.BestMove);
					// Playing the move here makes the second think start from the position after
					// it, with the other side to move.
					board.DoMove(result.BestMove);
				}

				engine.GameOver(GameResult.Draw);
			}

			return 0;
		}

		private static T Wait<T>(Action<EventHandler<T>> start)
			where T : EventArgs
		{
			T result = null;
			var done = new ManualResetEventSlim();
			// The handler stores the arguments before setting the event, so result is filled when
			// Wait returns.
			start((_, e) => { result = e; done.Set(); });
			done.Wait();
			return result;
		}
	}
}
