using System;

using Ragnarok.Shogi;

namespace WhaleLibrary.Usi
{
	/// <summary>
	/// An evaluation from 'info score'. For mate, Value counts the plies to mate, negative when
	/// the engine is mated; a bare '+' or '-' gives int.MaxValue or -int.MaxValue.
	/// </summary>
	public sealed class Score
	{
		public Score()
		{
		}

		public Score(int value, bool isMate)
		{
			this.Value = value;
			this.IsMate = isMate;
		}

		public int Value { get; private set; }

		public bool IsMate { get; private set; }
	}

	/// <summary>
	/// One 'info' line with a pv or a string, with the search values the engine held then.
	/// </summary>
	public sealed class UsiThinkReport
	{
		public string Depth { get; set; }
		public string SelDepth { get; set; }
		public long Nodes { get; set; }
		public long Nps { get; set; }
		public Score Score { get; set; }
		public string PV { get; set; }
		public string Comment { get; set; }
	}

	/// <summary>
	/// A null report asks the listeners to clear their list.
	/// </summary>
	public sealed class UsiThinkReportEventArgs : EventArgs
	{
		public UsiThinkReportEventArgs(UsiThinkReport report)
		{
			this.Report = report;
		}

		public UsiThinkReport Report { get; private set; }
	}

	/// <summary>
	/// How a think ended: with an error, without a move, or with the engine's bestmove, which
	/// may be a resignation or a declaration of a win instead of a move.
	/// </summary>
	public sealed class UsiThinkEventArgs : EventArgs
	{
		public UsiThinkEventArgs(Exception error)
		{
			this.Exception = error;
		}

		public UsiThinkEventArgs(bool isNoMove)
		{
			this.IsNoMove = isNoMove;
		}

		public UsiThinkEventArgs(Move bestMove, Move ponderMove, bool isResign = false, bool isWin = false)
		{
			this.BestMove = bestMove;
			this.PonderMove = ponderMove;
			this.IsResign = isResign;
			this.IsWin = isWin;
		}

		public Exception Exception { get; private set; }
		public bool IsNoMove { get; private set; }
		public Move BestMove { get; private set; }
		public Move PonderMove { get; private set; }
		public bool IsResign { get; private set; }
		public bool IsWin { get; private set; }
	}

	/// <summary>
	/// What a think starts from: the position, both sides' clocks and the byoyomi. Without
	/// HasTimeout the engine thinks until it is stopped.
	/// </summary>
	public sealed class UsiStartThinkData
	{
		public Board Board { get; set; }
		public TimeSpan BlackTotalTime { get; set; }
		public TimeSpan WhiteTotalTime { get; set; }
		public TimeSpan Byoyomi { get; set; }
		public bool HasTimeout { get; set; }
		public Move Ponder { get; set; }

		public TimeSpan MyTotalTime
		{
			get { return (this.Board.Turn == BWType.White) ? this.WhiteTotalTime : this.BlackTotalTime; }
		}

		public bool Validate()
		{
			return this.Board != null && this.Board.Validate() && this.BlackTotalTime >= TimeSpan.Zero &&
				this.WhiteTotalTime >= TimeSpan.Zero && this.Byoyomi >= TimeSpan.Zero;
		}
	}
}
