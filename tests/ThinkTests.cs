/*
 * Tests for the search commands (timed think, infinite think and stop, ponder and ponderhit, game
 * over) and for how info and bestmove replies are read. Each engine is brought into a game by
 * Engines.Prepare; when a debug log file is given, the installed engine records each command it
 * receives with a ">> " prefix, so the asserts match the exact lines sent. Results come through
 * callbacks that Engines.Call waits on for 5 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Ragnarok.Shogi;
using WhaleLibrary.Usi;
using Xunit;

namespace WhaleLibrary.Tests
{
	public class ThinkTests
	{
		/// <summary>
		/// Black has 3 s, white 4 s and 0.1 s byoyomi, which goes out in milliseconds as "btime
		/// 3000 wtime 4000 byoyomi 100".
		/// </summary>
		private static UsiStartThinkData Clock(Board board)
		{
			return new UsiStartThinkData
			{
				Board = board,
				BlackTotalTime = TimeSpan.FromSeconds(3),
				WhiteTotalTime = TimeSpan.FromSeconds(4),
				Byoyomi = TimeSpan.FromSeconds(0.1),
				HasTimeout = true,
			};
		}

		[Fact]
		public void ThinkGivesMovesThatCanBePlayed()
		{
			var log = Path.GetTempFileName();
			using (var engine = Engines.Prepare(Engines.FairyStockfish, log))
			{
				var board = new Board();
				var e = Engines.Call<UsiThinkEventArgs>(cb => engine.StartThink(Clock(board), cb));
				// The best move and then the ponder move must both be legal, played in that order
				// from the starting position.
				Assert.True(board.DoMove(e.BestMove));
				Assert.True(board.DoMove(e.PonderMove));
				Assert.Contains(">> position sfen lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL b - 1\n" +
					">> go btime 3000 wtime 4000 byoyomi 100\n", File.ReadAllText(log));
			}
		}

		[Fact]
		public void InfoLinesAreFollowedLive()
		{
			using (var engine = Engines.Prepare(Engines.FairyStockfish))
			{
				var reports = new List<UsiThinkReport>();
				engine.ThinkReportChanged += (_, e) => reports.Add(e.Report);
				Engines.Call<UsiThinkEventArgs>(cb => engine.StartThink(Clock(new Board()), cb));
				// The first report is null when the think starts; every report after that carries
				// a principal variation.
				Assert.Null(reports[0]);
				Assert.NotEmpty(reports.Skip(1));
				Assert.All(reports.Skip(1), r => Assert.NotEmpty(r.PV));
				Assert.True(engine.Nodes > 0 && engine.Nps > 0 && engine.Depth != "0");
			}
		}

		[Fact]
		public void RepliesAreReadByTheirRules()
		{
			// The first go replies with bestmove resign and sets n, so any later go replies with
			// bestmove win.
			var script = Engines.Script(
				"go*) echo info depth 3 seldepth 5 score mate + hashfull 500 currmove 7g7f; echo info string hi;" +
				" echo info score mate - nodes 10 pv 7g7f; if [ -z \"$n\" ]; then n=1; echo bestmove resign; else echo bestmove win; fi;;");
			using (var engine = Engines.Prepare(script))
			{
				var reports = new List<UsiThinkReport>();
				engine.ThinkReportChanged += (_, e) => reports.Add(e.Report);
				Assert.True(Engines.Call<UsiThinkEventArgs>(cb => engine.StartThink(Clock(new Board()), cb)).IsResign);
				// A hashfull of 500 per mille is exposed as 50.0 percent.
				Assert.Equal(50.0, engine.HashPercentage);
				Assert.Equal("7g7f", engine.CurrMove.ToString());
				// Depth and seldepth keep the values from the first info line because the later
				// lines do not set them.
				Assert.Equal("3", engine.Depth);
				Assert.Equal("5", engine.SelDepth);
				// "mate -" reads as -int.MaxValue and "mate +" as int.MaxValue; the report for the
				// "info string" line still carries the score from the line before it.
				Assert.Equal(-int.MaxValue, engine.Score.Value);
				Assert.True(engine.Score.IsMate);
				Assert.Equal("hi", reports[1].Comment);
				Assert.Equal(int.MaxValue, reports[1].Score.Value);
				Assert.Equal("7g7f", reports[2].PV);

				Assert.True(Engines.Call<UsiThinkEventArgs>(cb => engine.StartThinkInfinite(new Board(), cb)).IsWin);
			}

			// No bestmove within the side to move's time and byoyomi.
			using (var engine = Engines.Prepare(Engines.Script("go*) ;;")))
			{
				// The timeout must fire before Call's own 5 s wait ends; black is to move, so the
				// limit is 3 s plus 0.1 s byoyomi.
				Assert.IsType<TimeoutException>(Engines.Call<UsiThinkEventArgs>(cb => engine.StartThink(Clock(new Board()), cb)).Exception);
			}
		}

		[Fact]
		public void InfiniteThinkEndsWhenStopped()
		{
			var log = Path.GetTempFileName();
			using (var engine = Engines.Prepare(Engines.FairyStockfish, log))
			{
				// StopThink with no search running answers at once with no move.
				Assert.True(Engines.Call<UsiThinkEventArgs>(engine.StopThink).IsNoMove);

				UsiThinkEventArgs started = null;
				engine.StartThinkInfinite(new Board(), (_, e) => started = e);
				// The sleep gives the engine time to search, so the stopped result has a best
				// move; the start callback gets the same args object.
				Thread.Sleep(200);
				var stopped = Engines.Call<UsiThinkEventArgs>(engine.StopThink);
				Assert.NotNull(stopped.BestMove);
				Assert.Same(stopped, started);
				Assert.Contains(">> go infinite\n", File.ReadAllText(log));
				Assert.Contains(">> stop\n", File.ReadAllText(log));
			}
		}

		[Fact]
		public void PonderHitGivesTheBestMove()
		{
			var log = Path.GetTempFileName();
			using (var engine = Engines.Prepare(Engines.FairyStockfish, log))
			{
				var board = new Board();
				var first = Engines.Call<UsiThinkEventArgs>(cb => engine.StartThink(Clock(board), cb));
				board.DoMove(first.BestMove);

				// Pondering runs on the board after the first best move, with the engine's own
				// ponder move as the guess; ponderhit then yields a best move that is checked on
				// that board.
				engine.StartPonder(Clock(board), first.PonderMove);
				Thread.Sleep(200);
				var hit = Engines.Call<UsiThinkEventArgs>(engine.PonderHit);
				Assert.True(board.DoMove(hit.BestMove));
				Assert.Contains(">> go ponder btime 3000 wtime 4000 byoyomi 100\n", File.ReadAllText(log));
				Assert.Contains(">> ponderhit\n", File.ReadAllText(log));
			}
		}

		[Fact]
		public void GameOverSendsTheResultAndAllowsTheNextGame()
		{
			var log = Path.GetTempFileName();
			using (var engine = Engines.Prepare(Engines.FairyStockfish, log))
			{
				engine.GameOver(GameResult.Lose);
				// GameOver takes no callback and puts the engine straight back in UsiOk, ready for
				// the next game.
				Assert.Equal(UsiEngineState.UsiOk, engine.State);

				// An empty log file name closes the log.
				engine.OptionList.Single(o => o.Name == "Debug Log File").Value = string.Empty;
				// The second PrepareGame is what sends the cleared log option, so the file read
				// afterwards already holds the gameover line from before.
				Assert.Equal(UsiEngineState.InTheGame, Engines.Call<UsiEngineStateEventArgs>(engine.PrepareGame).NewState);
				Assert.Contains(">> gameover lose\n", File.ReadAllText(log));
			}
		}
	}
}
