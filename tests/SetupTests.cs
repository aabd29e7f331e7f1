/*
 * Tests for creating, connecting, stepping through states and disconnecting USI engines, run
 * against the installed engine at the fixed path and against shell scripts from Engines.Script
 * that answer only the commands the test picks. Each engine comes from the Engines helpers, so
 * state changes time out after 10 s unless a test passes 1 s for a script that stays silent. The
 * tests expect GoState to refuse a jump or a step back between states, while PrepareGame and
 * GameOver move between UsiOk and InTheGame. Failures are expected either thrown, possibly wrapped
 * in AggregateException, or delivered as the Exception of the callback's event args.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Ragnarok.Shogi;
using WhaleLibrary.Usi;
using WhaleLibrary.Usi.Engine;
using Xunit;

namespace WhaleLibrary.Tests
{
	public class SetupTests
	{
		[Fact]
		public void CreatorGivesTheEngineOfTheType()
		{
			// The creator picks the engine class from the data: player data gives a player engine,
			// and data with an executable path gives a computer engine.
			Assert.IsType<UsiPlayerEngine>(UsiEngineCreator.Create(UsiEngineData.CreatePlayer()));
			Assert.IsType<UsiComputerEngine>(UsiEngineCreator.Create(Engines.Data(Engines.FairyStockfish)));

			// An engine with no program ends each step at once, and a stopped think without a move.
			var engine = UsiEngineCreator.Create(UsiEngineData.CreateNull());
			Assert.IsType<UsiNullEngine>(engine);
			engine.Connect();
			// GoState gets a null callback here, so only the later PrepareGame result shows that
			// the steps went through.
			engine.GoState(UsiEngineState.UsiOk, null);
			Assert.Equal(UsiEngineState.InTheGame, Engines.Call<UsiEngineStateEventArgs>(engine.PrepareGame).NewState);
			engine.StartThinkInfinite(new Board());
			Assert.True(Engines.Call<UsiThinkEventArgs>(engine.StopThink).IsNoMove);
		}

		[Fact]
		public void CreateReadsTheEngineUntilUsiOk()
		{
			using (var engine = Engines.Start(Engines.FairyStockfish))
			{
				// Start returns only after the handshake, so the name, author and options from the
				// replies to usi are already filled in.
				Assert.Equal(UsiEngineState.UsiOk, engine.State);
				Assert.StartsWith("Fairy-Stockfish", engine.Name);
				Assert.Equal("Fabian Fichter", engine.Author);
				// "20" is the default the engine advertises for this option; UsePonder is false
				// even though the ponder option exists as a check option.
				Assert.Equal("20", engine.OptionList.Single(o => o.Name == "Skill Level").Value);
				Assert.False(engine.UsePonder);
				Assert.Equal(UsiOptionType.Check, engine.PonderOption.OptionType);
			}
		}

		[Fact]
		public void CreateThrowsForAProgramThatFails()
		{
			// A program that cannot be started raises the process start error itself, not wrapped.
			Assert.Throws<Win32Exception>(() => Engines.Start("/nonexistent/engine"));

			// The script swallows usi, so creation times out after 1 s; the timeout may or may not
			// come wrapped, so both shapes are unwrapped.
			var silent = Record.Exception(() => UsiEngineHolder.Create(Engines.Data(Engines.Script("usi) ;;"), 1), "silent"));
			Assert.IsType<TimeoutException>((silent is AggregateException) ? silent.InnerException : silent);

			// The script exits on usi, and the closed pipe shows up as ObjectDisposedException
			// inside an AggregateException.
			var exited = Assert.Throws<AggregateException>(() => Engines.Start(Engines.Script("usi) exit;;")));
			Assert.IsType<ObjectDisposedException>(exited.InnerException);
		}

		[Fact]
		public void HolderCreatesInTheBackground()
		{
			var holder = new UsiEngineHolder();
			// A blocking collection lets Take wait for an event that the background creation
			// raises on another thread.
			var changed = new BlockingCollection<UsiEngineChangedEventArgs>();
			holder.EngineChanged += (_, e) => changed.Add(e);

			holder.StartCreate(Engines.Data(Engines.FairyStockfish), "holder");
			// GetEngine(true) waits for the background creation, while GetEngine(false) only
			// returns what the holder has now.
			var engine = holder.GetEngine(true);
			Assert.Equal(UsiEngineState.UsiOk, engine.State);
			Assert.Same(engine, changed.Take().Engine);
			// Disconnect both drops the engine from the holder and puts the engine itself back in
			// Initial.
			holder.Disconnect();
			Assert.Null(holder.GetEngine(false));
			Assert.Equal(UsiEngineState.Initial, engine.State);

			holder.StartCreate(Engines.Data("/nonexistent/engine"), "holder");
			// A failed creation is reported through the same event, with a null engine and the
			// start error.
			var failed = changed.Take();
			Assert.Null(failed.Engine);
			Assert.IsType<Win32Exception>(failed.Exception);

			// Dropped while it is still being created: no engine and no event.
			holder.StartCreate(Engines.Data(Engines.Script("usi) ;;")), "holder");
			holder.Disconnect();
			// The script never answers usi, so the creation is still running when Disconnect
			// abandons it; WaitEngine reports false and no event is raised.
			Assert.False(holder.WaitEngine());
			Assert.Empty(changed);
		}

		[Fact]
		public void PrepareGameGoesInTheGameInOrder()
		{
			using (var engine = Engines.Start(Engines.FairyStockfish))
			{
				// From UsiOk, GoState cannot jump straight to InTheGame, and once in the game it
				// cannot go back to UsiOk.
				Assert.Throws<UsiException>(() => engine.GoState(UsiEngineState.InTheGame, null));
				Assert.Equal(UsiEngineState.InTheGame, Engines.Call<UsiEngineStateEventArgs>(engine.PrepareGame).NewState);
				Assert.Throws<UsiException>(() => engine.GoState(UsiEngineState.UsiOk, null));
			}
		}

		[Fact]
		public void DisconnectEndsTheProgramAndConnectWorksAgain()
		{
			var engine = Engines.Start(Engines.FairyStockfish);
			var disconnected = 0;
			// Both the explicit Disconnect and the later Dispose raise the event, so the count
			// goes 1 then 2.
			engine.Disconnected += (_, e) => disconnected++;
			engine.Disconnect();
			Assert.Equal(1, disconnected);
			Assert.Equal(UsiEngineState.Initial, engine.State);

			// Connect starts the program again in Initial, and GoState(UsiOk) repeats the
			// handshake.
			engine.Connect();
			Assert.Equal(UsiEngineState.UsiOk, Engines.Call<UsiEngineStateEventArgs>(e => engine.GoState(UsiEngineState.UsiOk, e)).NewState);
			engine.Dispose();
			Assert.Equal(2, disconnected);
		}

		[Fact]
		public void UnansweredStepsDoNotBlockTheEngine()
		{
			// The program answers isready only once, and never go.
			var engine = UsiEngineHolder.Create(Engines.Data(Engines.Script("isready) [ -n \"$r\" ] || echo readyok; r=1;;"), 1), "once");
			Assert.Equal(UsiEngineState.ReadyOk, Engines.Call<UsiEngineStateEventArgs>(e => engine.GoState(UsiEngineState.ReadyOk, e)).NewState);
			// The second isready gets no answer; the 1 s timeout comes back in the event args
			// instead of being thrown.
			Assert.IsType<TimeoutException>(Engines.Call<UsiEngineStateEventArgs>(e => engine.GoState(UsiEngineState.ReadyOk, e)).Exception);

			// A search and a state change still pending at the disconnect.
			Engines.Call<UsiEngineStateEventArgs>(e => engine.GoState(UsiEngineState.InTheGame, e));
			engine.StartThinkInfinite(new Board());
			engine.PrepareGame(delegate { });
			engine.Disconnect();

			// Connect starts a new process, so the shell variable is unset and isready is answered
			// again; the pending think and state change left from before must not block this.
			engine.Connect();
			Engines.Call<UsiEngineStateEventArgs>(e => engine.GoState(UsiEngineState.UsiOk, e));
			Assert.Equal(UsiEngineState.InTheGame, Engines.Call<UsiEngineStateEventArgs>(engine.PrepareGame).NewState);
			engine.StartThinkInfinite(new Board());
			engine.Dispose();
		}

		[Fact]
		public void ProgramThatExitsOrIgnoresQuitIsDisconnected()
		{
			// The program exits on isready, so PrepareGame reports ObjectDisposedException in its
			// event args.
			using (var engine = Engines.Start(Engines.Script("isready) exit;;")))
				Assert.IsType<ObjectDisposedException>(Engines.Call<UsiEngineStateEventArgs>(engine.PrepareGame).Exception);

			var pid = Path.GetTempFileName();
			// The script writes its shell's process id to a file and ignores quit; after Dispose,
			// the missing /proc entry shows the process was ended anyway.
			Engines.Start(Engines.Script("usi) echo $$ > " + pid + "; echo usiok;;\nquit) ;;")).Dispose();
			Assert.False(Directory.Exists("/proc/" + File.ReadAllText(pid).Trim()));
		}

		[Fact]
		public void SavedSettingsComeBackOnTheEngine()
		{
			var log = Path.GetTempFileName();
			UsiEngineData data;
			using (var engine = (UsiComputerEngine)Engines.Start(Engines.FairyStockfish))
			{
				engine.OptionList.Single(o => o.Name == "Skill Level").Value = "3";
				engine.OptionList.Single(o => o.Name == "Debug Log File").Value = log;
				// Setting the ponder option's default to true is what the saved data reports as
				// UsePonder.
				engine.PonderOption.DefaultBool = true;
				engine.IsLowPriority = false;
				engine.Name = "saved";
				data = UsiEngineData.FromEngine(engine);
			}

			var serializer = new DataContractSerializer(typeof(UsiEngineData));
			var stream = new MemoryStream();
			// A clone is round-tripped through DataContractSerializer to check that id, type,
			// path, timeout and flags survive serialization.
			serializer.WriteObject(stream, data.Clone());
			stream.Position = 0;
			var loaded = (UsiEngineData)serializer.ReadObject(stream);
			Assert.Equal(data.Id, loaded.Id);
			Assert.Equal(UsiEngineType.Computer, loaded.EngineType);
			Assert.Equal(Engines.FairyStockfish, loaded.ConnectData.ExecutablePath);
			Assert.Equal(TimeSpan.FromSeconds(10), loaded.StateChangeTimeout);
			Assert.False(loaded.IsLowPriority);
			Assert.True(loaded.UsePonder);

			using (var engine = UsiEngineHolder.Create(loaded, "loaded"))
			{
				Assert.Equal("saved", engine.Name);
				Assert.True(engine.UsePonder);
				Engines.Call<UsiEngineStateEventArgs>(engine.PrepareGame);
				// The saved option value is sent as setoption during PrepareGame, and the saved
				// log option makes the engine record it.
				Assert.Contains(">> setoption name Skill Level value 3", File.ReadAllText(log));
			}
		}
	}
}
