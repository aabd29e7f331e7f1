using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Ragnarok;
using Ragnarok.Shogi;

namespace WhaleLibrary.Usi.Engine
{
	/// <summary>
	/// An engine program that speaks USI over its standard input and output.
	/// </summary>
	public sealed class UsiComputerEngine : UsiEngine
	{
		/// <summary>
		/// How long the program may take to exit after 'quit' before it is killed.
		/// </summary>
		private static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(3);

		private readonly List<UsiOptionMin> savedOptions;
		private volatile Process process;

		public UsiComputerEngine(UsiEngineData engineData)
			: base(engineData.Id, UsiEngineType.Computer)
		{
			this.ConnectData = engineData.ConnectData;
			this.IsLowPriority = engineData.IsLowPriority;
			this.Name = engineData.Name;
			this.StateChangeTimeout = engineData.StateChangeTimeout;
			this.savedOptions = engineData.OptionList;
		}


		public UsiConnectData ConnectData
		{
			get { return GetValue<UsiConnectData>(); }
			private set { SetValue(value); }
		}

		public bool IsLowPriority
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}


		protected override void OnConnect()
		{
			var path = Path.GetFullPath(this.ConnectData.ExecutablePath);
			var process = Process.Start(new ProcessStartInfo(path)
			{
				WorkingDirectory = Path.GetDirectoryName(path),
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
			});

			this.OptionList.Clear();
			this.process = process;
			if (this.IsLowPriority)
				process.PriorityClass = ProcessPriorityClass.BelowNormal;

			var output = process.StandardOutput;
			new Thread(() => ReadLines(process, output)) { IsBackground = true }.Start();
		}

		protected override void OnDisconnect(bool clearCallback)
		{
			var process = this.process;
			if (process != null)
			{
				Send("quit");
				this.process = null;

				if (!process.WaitForExit((int)QuitTimeout.TotalMilliseconds))
				{
					process.Kill();
					process.WaitForExit();
				}
				process.Dispose();
			}

			base.OnDisconnect(clearCallback);
		}

		private void Send(string line)
		{
			var process = this.process;
			if (process == null)
				return;

			Log.Info("{0}> {1}", this.LogName, line);
			try
			{
				lock (process)
				{
					process.StandardInput.WriteLine(line);
				}
			}
			catch (IOException ex)
			{
				// The program has exited; the reading thread disconnects it.
				Log.ErrorException(ex, this.LogName + ": 思考エンジンに送信できません。");
			}
		}

		private void ReadLines(Process process, StreamReader output)
		{
			try
			{
				string line;
				while ((line = output.ReadLine()) != null)
				{
					Log.Info("{0}< {1}", this.LogName, line);
					try
					{
						HandleLine(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), line);
					}
					catch (Exception ex)
					{
						// A reply after a timeout, or one that can't be read, is only logged.
						ex.ThrowIfFatal();
						Log.ErrorException(ex, this.LogName + ": 受信した行を処理できません。");
					}
				}
			}
			catch (ObjectDisposedException)
			{
				// Disconnect has closed the output.
			}

			// A program that exits by itself is disconnected, so pending callbacks end at once.
			if (this.process == process)
				Disconnect();
		}

		private void HandleLine(string[] tokens, string line)
		{
			switch (tokens.FirstOrDefault())
			{
				case "id":
					if (tokens[1] == "name")
						this.OriginalName = string.Join(" ", tokens.Skip(2));
					else if (tokens[1] == "author")
						this.Author = string.Join(" ", tokens.Skip(2));
					break;

				case "option":
					this.OptionList.Add(UsiOption.Parse(line));
					break;

				case "usiok":
					// USI_Ponder is the GUI's option, so it is added where the program doesn't
					// list it. Saved values go on the options of the same name and type.
					if (this.PonderOption == null)
						this.OptionList.Add(UsiOption.USI_Ponder);

					foreach (var option in this.OptionList)
					{
						var saved = this.savedOptions.FirstOrDefault(e => e.Name == option.Name && e.OptionType == option.OptionType);
						if (saved != null)
							option.Value = saved.Value;
					}

					EndGoState(UsiEngineState.UsiOk);
					break;

				case "readyok":
					EndGoState(UsiEngineState.ReadyOk);
					break;

				case "info":
					HandleInfo(tokens);
					break;

				case "bestmove":
					var ponder = (tokens.Length > 3 && tokens[2] == "ponder") ? Move.Parse(tokens[3]) : null;
					if (tokens[1] == "resign" || tokens[1] == "win")
						EndThink(new UsiThinkEventArgs(null, null, tokens[1] == "resign", tokens[1] == "win"));
					else
						EndThink(new UsiThinkEventArgs(Move.Parse(tokens[1]), ponder));
					break;
			}
		}

		private void HandleInfo(string[] tokens)
		{
			string pv = null;
			string comment = null;

			for (var i = 1; i < tokens.Length - 1; i++)
			{
				switch (tokens[i])
				{
					case "depth":
						this.Depth = tokens[++i];
						break;
					case "seldepth":
						this.SelDepth = tokens[++i];
						break;
					case "nodes":
						this.Nodes = long.Parse(tokens[++i]);
						break;
					case "nps":
						this.Nps = long.Parse(tokens[++i]);
						break;
					case "hashfull":
						// hashfull is per mille.
						this.HashPercentage = int.Parse(tokens[++i]) / 10.0;
						break;
					case "currmove":
						this.CurrMove = Move.Parse(tokens[++i]);
						break;
					case "score":
						// The engine may send a bare '+' or '-' for a mate of unknown length.
						var value = tokens[i + 2];
						var number = (value == "+") ? int.MaxValue : (value == "-") ? -int.MaxValue : int.Parse(value);
						this.Score = new Score(number, tokens[i + 1] == "mate");
						i += 2;
						break;
					case "pv":
						pv = string.Join(" ", tokens.Skip(i + 1));
						i = tokens.Length;
						break;
					case "string":
						comment = string.Join(" ", tokens.Skip(i + 1));
						i = tokens.Length;
						break;
				}
			}

			if (pv != null || comment != null)
			{
				AddThinkReport(new UsiThinkReport
				{
					Depth = this.Depth,
					SelDepth = this.SelDepth,
					Nodes = this.Nodes,
					Nps = this.Nps,
					Score = this.Score,
					PV = pv,
					Comment = comment,
				});
			}
		}


		protected override void OnGoState(UsiEngineState state)
		{
			switch (state)
			{
				case UsiEngineState.UsiOk:
					Send("usi");
					break;

				case UsiEngineState.ReadyOk:
					// A button is an action, not a setting, so it is not pressed for each game.
					foreach (var option in this.OptionList.Where(e => e.OptionType != UsiOptionType.Button))
						Send(string.Format("setoption name {0} value {1}", option.Name, option.Value));
					Send("isready");
					break;

				case UsiEngineState.InTheGame:
					// usinewgame has no reply.
					Send("usinewgame");
					EndGoState(UsiEngineState.InTheGame);
					break;
			}
		}

		protected override void OnStartThink(UsiStartThinkData data)
		{
			Send("position sfen " + data.Board.ToSfen());

			// An infinite think sends no times, so no overflowed clock reaches the program.
			var go = (data.Ponder != null) ? "go ponder" : "go";
			if (!data.HasTimeout)
				Send(go + " infinite");
			else
				Send(string.Format("{0} btime {1} wtime {2} byoyomi {3}", go,
					(long)data.BlackTotalTime.TotalMilliseconds,
					(long)data.WhiteTotalTime.TotalMilliseconds,
					(long)data.Byoyomi.TotalMilliseconds));
		}

		protected override void OnPonderHit()
		{
			Send("ponderhit");
		}

		protected override void OnMoveImmediate()
		{
			Send("stop");
		}

		protected override void OnGameOver(GameResult result)
		{
			Send("gameover " + result.ToString().ToLowerInvariant());
		}
	}
}
