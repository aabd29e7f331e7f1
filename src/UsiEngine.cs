/*
 * Runs one engine seat of a USI game as a state machine (Initial, Connected, UsiOk, ReadyOk,
 * InTheGame) with one-shot timeout timers and pending callbacks; the USI work is left to the
 * abstract On* hooks. Callers run Connect, then GoState toward UsiOk and later ReadyOk and
 * InTheGame, which PrepareGame chains. A subclass ends each step with EndGoState, or the timer
 * reports a TimeoutException after StateChangeTimeout. StartThink stores a think callback and an
 * optional timer; EndThink, the timer and Disconnect each take the callback out with
 * Interlocked.Exchange, so only one of them raises it. Disconnect fails pending callbacks and
 * returns the engine to Initial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Ragnarok;
using Ragnarok.ObjectModel;
using Ragnarok.Shogi;
using Ragnarok.Utility;

namespace WhaleLibrary.Usi
{
	public abstract class UsiEngine : NotifyObject, IUsiEngine
	{
		/// <summary>
		/// The engine starts in Initial with a 10 second state timeout and an empty option list,
		/// board and score.
		/// </summary>
		public UsiEngine(Guid id, UsiEngineType type)
		{
			OptionList = new List<UsiOption>();

			this.Id = id;
			this.EngineType = type;
			this.State = UsiEngineState.Initial;
			this.StateChangeTimeout = TimeSpan.FromSeconds(10);
			this.Score = new Score();
			this.CurrBoard = new Board();
		}

		/// <summary>
		/// Passes false so the finalizer only sets the disposed flag and never runs Disconnect.
		/// </summary>
		~UsiEngine()
		{
			this.Dispose(false);
		}


		/// <summary>
		/// One-shot timer armed by GoState; its callback reports a timeout unless EndGoState stops
		/// it first.
		/// </summary>
		private Timer stateChangeTimer;
		private EventHandler<UsiEngineStateEventArgs> stateChangeCallback;

		/// <summary>
		/// True from GoState until EndGoState or the timeout; while set, a second GoState throws.
		/// </summary>
		private volatile bool isStateChanging;

		private Timer thinkTimer;
		private EventHandler<UsiThinkEventArgs> thinkCallback;

		private volatile bool isThinking = false;

		/// <summary>
		/// Makes a Disconnect that starts while another is running, for example from a callback
		/// raised inside OnDisconnect, return at once.
		/// </summary>
		private volatile bool disconnecting = false;

		
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;
		/// <summary>
		/// Runs its body once; only an explicit Dispose disconnects, and only when the engine has
		/// left Initial.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				this.disposed = true;

				if (disposing && this.State != UsiEngineState.Initial)
				{
					this.Disconnect();
				}
			}
		}

		/// <summary>
		/// Takes the field by ref so the caller's field is nulled; does nothing when it is already
		/// null.
		/// </summary>
		private void DisposeTimer(ref Timer timer)
		{
			using (LazyLock())
			{
				if (timer != null)
				{
					timer.Change(Timeout.Infinite, Timeout.Infinite);
					timer.Dispose();
					timer = null;
				}
			}
		}


		/// <summary>
		/// Only allowed from Initial; OnConnect runs under the lock after State is already
		/// Connected.
		/// </summary>
		public void Connect()
		{
			using (LazyLock())
			{
				if (State != UsiEngineState.Initial)
					throw new InvalidOperationException("接続中のエンジンにConnectが呼び出されました。");

				State = UsiEngineState.Connected;
				OnConnect();
			}

			Log.Info("思考エンジン'{0}'の作成を開始します。", Name);
		}

		protected virtual void OnConnect()
		{
		}


		public event EventHandler Disconnected;

		private void NotifyDisconnected()
		{
			Disconnected.SafeRaiseEvent(this, EventArgs.Empty);
		}


		/// <summary>
		/// The flag is checked before the lock and is cleared by the ActionOnDispose when the inner
		/// using block ends.
		/// </summary>
		public void Disconnect(bool clearCallback = false)
		{
			if (this.disconnecting)
				return;

			using (LazyLock())
			{
				if (this.State == UsiEngineState.Initial)
					return;

				using (new ActionOnDispose(delegate { this.disconnecting = false; }))
				{
					this.disconnecting = true;
					OnDisconnect(clearCallback);
				}
			}

			Log.Info("思考エンジン'{0}'を切断しました。", Name);
		}

		/// <summary>
		/// With clearCallback false, pending state and think callbacks first receive an
		/// ObjectDisposedException; then the slots and timers are cleared, the flags reset, State
		/// set to Initial, and Disconnected raised outside the lock.
		/// </summary>
		protected virtual void OnDisconnect(bool clearCallback)
		{
			if (!clearCallback)
			{
				FireStateChangeCallback(new UsiEngineStateEventArgs(new ObjectDisposedException("Engine")));
				FireThinkCallback(new UsiThinkEventArgs(new ObjectDisposedException("Engine")));
			}

			using (LazyLock())
			{
				Interlocked.Exchange(ref stateChangeCallback, null);
				Interlocked.Exchange(ref thinkCallback, null);

				DisposeTimer(ref stateChangeTimer);
				DisposeTimer(ref thinkTimer);
				this.isStateChanging = false;
				this.isThinking = false;

				State = UsiEngineState.Initial;
			}

			NotifyDisconnected();
		}


		public event EventHandler<UsiThinkReportEventArgs> ThinkReportChanged;

		private void NotifyThinkReportChanged(UsiThinkReportEventArgs e)
		{
			ThinkReportChanged.SafeRaiseEvent(this, e);
		}


		public Guid Id { get; private set; }

		public UsiEngineType EngineType { get; private set; }

		public bool IsNull { get { return this.EngineType == UsiEngineType.Null; } }
		public bool IsPlayer { get { return this.EngineType == UsiEngineType.Player; } }
		public bool IsComputer { get { return this.EngineType == UsiEngineType.Computer; } }


		public bool IsDisposed { get { return this.disposed; } }
		

		public UsiEngineState State
		{
			get { return GetValue<UsiEngineState>(); }
			private set { SetValue(value); }
		}

		public Board CurrBoard
		{
			// Stored under the key "Board", not under the property's own name.
			get { return GetValue<Board>("Board"); }
			private set { SetValue<Board>("Board", value); }
		}

		public BWType MyTurn
		{
			get { return GetValue<BWType>(); }
			set { SetValue(value); }
		}

		public string LogName
		{
			get { return GetValue<string>();  }
			set { SetValue(value); }
		}


		/// <summary>
		/// Falls back to OriginalName when no name is set or the name is empty.
		/// </summary>
		[DependOnProperty("OriginalName")]
		public string Name
		{
			get { var name = GetValue<string>(); return (!string.IsNullOrEmpty(name)) ? name : OriginalName; }
			set { SetValue(value); }
		}

		public string OriginalName
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public string Author
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public TimeSpan StateChangeTimeout
		{
			get { return GetValue<TimeSpan>(); }
			set { SetValue(value); }
		}

		[DependOnProperty("StateChangeTimeout")]
		public int StateChangeTimeoutSeconds
		{
			// Truncates to whole seconds: 10.9 seconds reads as 10.
			get { return (int)Math.Floor(this.StateChangeTimeout.TotalSeconds); }
			set { this.StateChangeTimeout = TimeSpan.FromSeconds(value); }
		}


		public Move CurrMove
		{
			get { return GetValue<Move>(); }
			internal set { SetValue(value); }
		}

		public Move PonderingMove
		{
			get { return GetValue<Move>(); }
			private set { SetValue(value); }
		}

		public double HashPercentage
		{
			get { return GetValue<double>(); }
			internal set { SetValue(value); }
		}

		public long Nps
		{
			get { return GetValue<long>(); }
			internal set { SetValue(value); }
		}

		public long Nodes
		{
			get { return GetValue<long>(); }
			internal set { SetValue(value); }
		}

		public Score Score
		{
			get { return GetValue<Score>(); }
			internal set { SetValue(value); }
		}

		public string Depth
		{
			get { return GetValue<string>(); }
			internal set { SetValue(value); }
		}

		public string SelDepth
		{
			get { return GetValue<string>(); }
			internal set { SetValue(value); }
		}


		public List<UsiOption> OptionList
		{
			get { return GetValue<List<UsiOption>>(); }
			private set { SetValue(value); }
		}

		/// <summary>
		/// Null for any engine that is not a computer; the option must match USI_Ponder in both
		/// name and type.
		/// </summary>
		public UsiOption PonderOption
		{
			get
			{
				if (!this.IsComputer) return null;
				return this.OptionList.FirstOrDefault(e => e.Name == UsiOption.USI_Ponder.Name && e.OptionType == UsiOption.USI_Ponder.OptionType);
			}
		}

		public bool UsePonder
		{
			// Uses the option's DefaultBool, and false when the engine has no such option.
			get { var ponder = this.PonderOption; return (ponder != null) ? ponder.DefaultBool : false; }
		}



		/// <summary>
		/// Resets the search figures before each think; ClearThinkReportList sends a report event
		/// that carries null.
		/// </summary>
		private void InitProperties(Board board, Move ponder = null)
		{
			this.PonderingMove = ponder;
			this.CurrBoard = board;
			this.CurrMove = null;
			this.Depth = "0";
			this.SelDepth = "0";
			this.Nodes = 0;
			this.Score = new Score();
			ClearThinkReportList();
		}


		protected void ClearThinkReportList()
		{
			NotifyThinkReportChanged(new UsiThinkReportEventArgs(null));
		}

		protected void AddThinkReport(UsiThinkReport report)
		{
			NotifyThinkReportChanged(new UsiThinkReportEventArgs(report));
		}



		/// <summary>
		/// Margin added to the think timeout: 5 minutes total time plus 10 seconds byoyomi arms the
		/// timer at 5 minutes 10.1 seconds.
		/// </summary>
		public static readonly TimeSpan ThinkTimeoutDelay = TimeSpan.FromSeconds(0.1);


		/// <summary>
		/// The timer is armed before OnGoState, so a slow subclass is timed from this call;
		/// OnGoState runs after the lock is released.
		/// </summary>
		public void GoState(UsiEngineState state, EventHandler<UsiEngineStateEventArgs> callback)
		{
			lock (SyncRoot)
			{
				if (this.isStateChanging)
					throw new UsiEngineException("状態変更中にGoStateを呼ぶことはできません。");

				CheckGoState(state);

				DisposeTimer(ref this.stateChangeTimer);

				this.isStateChanging = true;
				this.stateChangeCallback = callback;

				// This is a one-shot timer: an infinite period means it never repeats.
				this.stateChangeTimer = new Timer(_ => StateChangeTimerCallback(state), null, StateChangeTimeout, Timeout.InfiniteTimeSpan);
			}

			OnGoState(state);
		}

		/// <summary>
		/// Checks the current State only: UsiOk needs Connected, ReadyOk needs UsiOk, ReadyOk or
		/// InTheGame, InTheGame needs ReadyOk, and Initial or Connected are never targets.
		/// </summary>
		private void CheckGoState(UsiEngineState state)
		{
			switch (state)
			{
				case UsiEngineState.Initial:
				case UsiEngineState.Connected:
					throw new UsiException("InitialやConnected状態には遷移できません。");

				case UsiEngineState.UsiOk:
					if (State != UsiEngineState.Connected)
						throw new UsiException("Connectedからしかusiは送れません。");
					break;

				case UsiEngineState.ReadyOk:
					if (State != UsiEngineState.UsiOk && State != UsiEngineState.ReadyOk && State != UsiEngineState.InTheGame)
						throw new UsiException("isreadyを送れません。");
					break;

				case UsiEngineState.InTheGame:
					if (State != UsiEngineState.ReadyOk)
						throw new UsiException("readyok状態でないとusinewgameは送れません。");
					break;

				default:
					throw new UsiException(state + ": この状態には遷移できません。");
			}
		}

		private void FireStateChangeCallback(UsiEngineStateEventArgs e)
		{
			// Clearing the slot before raising means EndGoState, the timer and Disconnect can't
			// all raise the same callback.
			var evt = Interlocked.Exchange(ref this.stateChangeCallback, null);
			if (evt != null)
				evt.SafeRaiseEvent(this, e);
		}

		/// <summary>
		/// Throws when no change is pending, so a reply arriving after the timeout has fired raises
		/// an exception; the callback gets the old and new states outside the lock.
		/// </summary>
		protected void EndGoState(UsiEngineState newState)
		{
			UsiEngineState oldState = State;

			using (LazyLock())
			{
				if (!isStateChanging)
					throw new UsiEngineException("EndGoStateが呼ばれましたが、状態変更中ではありません。");

				DisposeTimer(ref this.stateChangeTimer);

				State = newState;
				this.isStateChanging = false;
				Log.Info("思考エンジン'{0}'の状態が'{1}'に移行しました。", Name, newState);
			}

			this.FireStateChangeCallback(new UsiEngineStateEventArgs(oldState, newState));
		}

		/// <summary>
		/// Returns quietly if EndGoState already ran; otherwise it ends the pending change with a
		/// TimeoutException and leaves State unchanged.
		/// </summary>
		private void StateChangeTimerCallback(UsiEngineState state)
		{
			using (LazyLock())
			{
				if (!this.isStateChanging) return;

				DisposeTimer(ref this.stateChangeTimer);
				this.isStateChanging = false;
				Log.Error("エンジン'{0}'の状態遷移がタイムアウトしました。", Name);
			}

			this.FireStateChangeCallback(new UsiEngineStateEventArgs(new TimeoutException()));
		}


		/// <summary>
		/// The second GoState is called from inside the first callback; this works because
		/// EndGoState clears isStateChanging before it raises that callback, and on an error
		/// InTheGame is not tried.
		/// </summary>
		public void PrepareGame(EventHandler<UsiEngineStateEventArgs> callback)
		{
			GoState(UsiEngineState.ReadyOk, (_, e) =>
			{
				if (e.Exception != null)
				{
					callback.SafeRaiseEvent(this, e);
					return;
				}

				GoState(UsiEngineState.InTheGame, (__, ee) => callback.SafeRaiseEvent(this, ee));
			});
		}


		/// <summary>
		/// Needs valid data, InTheGame and no think in progress; a timer is armed only when
		/// HasTimeout is set, and OnStartThink runs outside the lock.
		/// </summary>
		public void StartThink(UsiStartThinkData data, EventHandler<UsiThinkEventArgs> callback)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			if (!data.Validate())
				throw new ArgumentException("data");

			using (LazyLock())
			{
				if (this.isThinking)
					throw new UsiEngineException("思考中にStartThinkが呼ばれました。");

				if (this.State != UsiEngineState.InTheGame)
					throw new UsiEngineException(string.Format("{0}: 思考が開始できる状態ではありません。", this.State));

				DisposeTimer(ref this.thinkTimer);

				InitProperties(data.Board, data.Ponder);
				this.isThinking = true;
				this.thinkCallback = callback;

				if (data.HasTimeout)
				{
					this.thinkTimer = new Timer(_ => ThinkTimerCallback(), null, data.MyTotalTime + data.Byoyomi + ThinkTimeoutDelay, Timeout.InfiniteTimeSpan);
				}
			}

			Log.Info("{0}> think started", LogName);

			OnStartThink(data);
		}


		/// <summary>
		/// Plays the ponder move on data.Board itself, so the board given to the engine is the
		/// position after that move; InitProperties then records it as PonderingMove, which
		/// PonderHit requires.
		/// </summary>
		public void StartPonder(UsiStartThinkData data, Move ponder)
		{
			if (ponder == null)
				throw new ArgumentNullException("ponder");

			if (!ponder.Validate())
				throw new ArgumentException("ponder");

			if (!data.Board.DoMove(ponder, MoveFlags.NoSideEffect | MoveFlags.AllMoveClear))
				throw new UsiEngineException(string.Format("'{0}': 先読み手を着手することができません。", ponder));

			data.Ponder = ponder;
			StartThink(data, null);
		}


		/// <summary>
		/// Uses maximum times and no timer, so only EndThink, StopThink or Disconnect end this
		/// think.
		/// </summary>
		public void StartThinkInfinite(Board board, EventHandler<UsiThinkEventArgs> callback = null)
		{
			if (board == null)
				throw new ArgumentNullException("board");

			if (!board.Validate())
				throw new ArgumentException("board");

			var data = new UsiStartThinkData
			{
				Board = board,
				BlackTotalTime = TimeSpan.MaxValue,
				WhiteTotalTime = TimeSpan.MaxValue,
				Byoyomi = TimeSpan.Zero,
				HasTimeout = false,
			};

			StartThink(data, callback);
		}


		private void FireThinkCallback(UsiThinkEventArgs e)
		{
			EventHandler<UsiThinkEventArgs> evt;

			using (LazyLock())
			{
				evt = Interlocked.Exchange(ref this.thinkCallback, null);
			}

			evt.SafeRaiseEvent(this, e);
		}

		/// <summary>
		/// Throws when no think is in progress, for example after ThinkTimerCallback has already
		/// ended it; the callback is raised outside the lock.
		/// </summary>
		protected void EndThink(UsiThinkEventArgs e)
		{
			EventHandler<UsiThinkEventArgs> evt;

			using (LazyLock())
			{
				if (!this.isThinking)
					throw new UsiEngineException("EndThinkが呼ばれましたが、指し手の思考中ではありません。");

				DisposeTimer(ref this.thinkTimer);
				this.PonderingMove = null;
				this.isThinking = false;

				evt = Interlocked.Exchange(ref this.thinkCallback, null);
			}

			Log.Info("{0}> think ended", LogName);
			evt.SafeRaiseEvent(this, e);
		}

		/// <summary>
		/// Ends the think with a TimeoutException only if EndThink has not run first; State stays
		/// InTheGame.
		/// </summary>
		private void ThinkTimerCallback()
		{
			EventHandler<UsiThinkEventArgs> evt;

			using (LazyLock())
			{
				if (!this.isThinking) return;

				this.PonderingMove = null;
				this.isThinking = false;
				evt = Interlocked.Exchange(ref this.thinkCallback, null);
			}

			evt.SafeRaiseEvent(this, new UsiThinkEventArgs(new TimeoutException()));
		}


		/// <summary>
		/// While thinking, the handler is combined into the pending think callback so it gets
		/// EndThink's result; when idle it is raised at once.
		/// </summary>
		public void StopThink(EventHandler<UsiThinkEventArgs> callback)
		{
			if (this.IsDisposed)
				throw new ObjectDisposedException("UsiEngine");

			bool wasThinking = false;
			using (LazyLock())
			{
				if (this.isThinking)
				{
					thinkCallback += callback;
					wasThinking = true;
				}
			}

			if (wasThinking)
				OnMoveImmediate();
			else
				callback.SafeRaiseEvent(this, new UsiThinkEventArgs(true));
		}


		/// <summary>
		/// Allowed only while thinking on a ponder move; the handler joins the pending think
		/// callback before OnPonderHit runs.
		/// </summary>
		public void PonderHit(EventHandler<UsiThinkEventArgs> callback)
		{
			if (this.IsDisposed)
				throw new ObjectDisposedException("UsiEngine");

			using (LazyLock())
			{
				if (!this.isThinking)
					throw new UsiEngineException("PonderHitが呼ばれましたが、指し手の思考中ではありません。");

				if (this.PonderingMove == null)
					throw new UsiEngineException("PonderHitが呼ばれましたが、手の先読み中ではありません。");

				this.thinkCallback += callback;
			}

			OnPonderHit();
		}


		public void MoveImmediate(bool throwIfError = true)
		{
			using (LazyLock())
			{
				if (!this.isThinking)
				{
					// With throwIfError false, calling this while idle does nothing.
					if (throwIfError)
						throw new UsiEngineException("指し手の思考中ではありません。");
					else
						return;
				}
			}

			OnMoveImmediate();
		}


		/// <summary>
		/// Returns the engine to UsiOk, from which PrepareGame can start the next game.
		/// </summary>
		public void GameOver(GameResult result)
		{
			if (result == GameResult.None)
				throw new ArgumentException("result");

			using (LazyLock())
			{
				if (this.State != UsiEngineState.InTheGame)
					throw new UsiEngineException("対局中ではありません。");

				OnGameOver(result);
				State = UsiEngineState.UsiOk;
			}
		}


		/// <summary>
		/// Unless the subclass calls EndGoState within StateChangeTimeout, the state timer reports
		/// a timeout.
		/// </summary>
		protected abstract void OnGoState(UsiEngineState state);
		protected abstract void OnStartThink(UsiStartThinkData data);
		protected abstract void OnPonderHit();
		protected abstract void OnMoveImmediate();
		protected abstract void OnGameOver(GameResult result);
	}
}
