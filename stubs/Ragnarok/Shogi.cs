// Stands in for the Ragnarok library, which can't be had: only the members that WhaleLibrary
// calls, written from its callers. Positions and moves read and write their USI text here.
using System;
using System.Linq;
using System.Text;

namespace Ragnarok.Shogi
{
	public enum BWType
	{
		None,
		Black,
		White,
	}

	/// <summary>
	/// This board keeps no history and raises no events, so both flags leave DoMove as it is.
	/// </summary>
	[Flags]
	public enum MoveFlags
	{
		None = 0,
		NoSideEffect = 1,
		AllMoveClear = 2,
	}

	/// <summary>
	/// The order is that of the USI letters "KRBGSNLP".
	/// </summary>
	public enum PieceType
	{
		None,
		King,
		Rook,
		Bishop,
		Gold,
		Silver,
		Knight,
		Lance,
		Pawn,
	}

	public sealed class Move
	{
		internal const string Letters = "KRBGSNLP";

		public int FromFile { get; set; }
		public int FromRank { get; set; }
		public int ToFile { get; set; }
		public int ToRank { get; set; }
		public PieceType DropPieceType { get; set; }
		public bool IsPromote { get; set; }

		public bool IsDrop
		{
			get { return this.DropPieceType != PieceType.None; }
		}

		public bool Validate()
		{
			if (!InBoard(this.ToFile, this.ToRank))
				return false;

			if (this.IsDrop)
				return this.DropPieceType != PieceType.King && !this.IsPromote;

			return InBoard(this.FromFile, this.FromRank) &&
				(this.FromFile != this.ToFile || this.FromRank != this.ToRank);
		}

		internal static bool InBoard(int file, int rank)
		{
			return file >= 1 && file <= 9 && rank >= 1 && rank <= 9;
		}

		/// <summary>
		/// Reads a move in USI text: "7g7f", "8h2b+" or "P*5e".
		/// </summary>
		public static Move Parse(string text)
		{
			var move = new Move();
			var ok = text != null && (text.Length == 4 || (text.Length == 5 && text[4] == '+'));

			if (ok && text[1] == '*')
			{
				move.DropPieceType = (PieceType)(Letters.IndexOf(text[0]) + 1);
			}
			else if (ok)
			{
				move.FromFile = text[0] - '0';
				move.FromRank = text[1] - 'a' + 1;
			}

			if (ok)
			{
				move.ToFile = text[2] - '0';
				move.ToRank = text[3] - 'a' + 1;
				move.IsPromote = text.Length == 5;
			}

			if (!ok || !move.Validate())
				throw new FormatException(string.Format("'{0}': 指し手として読めません。", text));

			return move;
		}

		public override string ToString()
		{
			var to = Square(this.ToFile, this.ToRank);
			if (this.IsDrop)
				return Letters[(int)this.DropPieceType - 1] + "*" + to;

			return Square(this.FromFile, this.FromRank) + to + (this.IsPromote ? "+" : "");
		}

		private static string Square(int file, int rank)
		{
			return file.ToString() + (char)('a' + rank - 1);
		}
	}

	/// <summary>
	/// A position: the pieces on the squares, the pieces in hand and the side to move. DoMove
	/// checks how the pieces move, captures and promotion; it does not look for checks.
	/// </summary>
	public sealed class Board
	{
		private const string InitialPlacement = "lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL";

		private sealed class Piece
		{
			public PieceType Type;
			public bool IsPromoted;
			public BWType BWType;
		}

		// Indexed by [file - 1, rank - 1]; the hands by [side, piece type].
		private readonly Piece[,] squares = new Piece[9, 9];
		private readonly int[,] hands = new int[2, 9];

		public Board()
		{
			var rank = 1;
			var file = 9;
			foreach (var c in InitialPlacement)
			{
				if (c == '/')
				{
					rank++;
					file = 9;
				}
				else if (char.IsDigit(c))
				{
					file -= c - '0';
				}
				else
				{
					this.squares[file - 1, rank - 1] = new Piece
					{
						Type = (PieceType)(Move.Letters.IndexOf(char.ToUpper(c)) + 1),
						BWType = char.IsUpper(c) ? BWType.Black : BWType.White,
					};
					file--;
				}
			}

			this.Turn = BWType.Black;
			this.MoveCount = 1;
		}

		public BWType Turn { get; private set; }

		public int MoveCount { get; private set; }

		/// <summary>
		/// Each side must have one king.
		/// </summary>
		public bool Validate()
		{
			var kings = this.squares.Cast<Piece>().Where(p => p != null && p.Type == PieceType.King).ToList();
			return kings.Count(p => p.BWType == BWType.Black) == 1 && kings.Count(p => p.BWType == BWType.White) == 1;
		}

		/// <summary>
		/// Plays the move for the side to move; answers false, and changes nothing, for a move
		/// that the pieces don't allow.
		/// </summary>
		public bool DoMove(Move move, MoveFlags flags = MoveFlags.None)
		{
			if (move == null || !move.Validate())
				return false;

			var side = this.Turn == BWType.Black ? 0 : 1;
			var target = this.squares[move.ToFile - 1, move.ToRank - 1];
			if (target != null && target.BWType == this.Turn)
				return false;

			// How far the target lies forward for the side to move.
			var forwardTo = this.Turn == BWType.Black ? 10 - move.ToRank : move.ToRank;
			if (move.IsDrop)
			{
				var type = move.DropPieceType;
				if (target != null || this.hands[side, (int)type] == 0 || !CanMoveOn(type, forwardTo))
					return false;

				// No second unpromoted pawn of one side on a file.
				if (type == PieceType.Pawn && Enumerable.Range(0, 9)
					.Select(r => this.squares[move.ToFile - 1, r])
					.Any(p => p != null && p.Type == PieceType.Pawn && !p.IsPromoted && p.BWType == this.Turn))
					return false;

				this.hands[side, (int)type]--;
				this.squares[move.ToFile - 1, move.ToRank - 1] = new Piece { Type = type, BWType = this.Turn };
			}
			else
			{
				var piece = this.squares[move.FromFile - 1, move.FromRank - 1];
				if (piece == null || piece.BWType != this.Turn || !CanReach(piece, move))
					return false;

				var forwardFrom = this.Turn == BWType.Black ? 10 - move.FromRank : move.FromRank;
				if (move.IsPromote)
				{
					if (piece.IsPromoted || piece.Type == PieceType.King || piece.Type == PieceType.Gold ||
						(forwardFrom < 7 && forwardTo < 7))
						return false;
				}
				else if (!piece.IsPromoted && !CanMoveOn(piece.Type, forwardTo))
				{
					return false;
				}

				if (target != null)
					this.hands[side, (int)target.Type]++;

				this.squares[move.FromFile - 1, move.FromRank - 1] = null;
				this.squares[move.ToFile - 1, move.ToRank - 1] = new Piece
				{
					Type = piece.Type,
					IsPromoted = piece.IsPromoted || move.IsPromote,
					BWType = this.Turn,
				};
			}

			this.Turn = this.Turn == BWType.Black ? BWType.White : BWType.Black;
			this.MoveCount++;
			return true;
		}

		/// <summary>
		/// An unpromoted pawn or lance can't stand on the last rank, nor a knight on the last two.
		/// </summary>
		private static bool CanMoveOn(PieceType type, int forward)
		{
			if (type == PieceType.Pawn || type == PieceType.Lance)
				return forward < 9;

			return type != PieceType.Knight || forward < 8;
		}

		private bool CanReach(Piece piece, Move move)
		{
			var dir = this.Turn == BWType.Black ? -1 : 1;
			var f = move.ToFile - move.FromFile;
			var r = (move.ToRank - move.FromRank) * dir;
			var step = Math.Abs(f) <= 1 && Math.Abs(r) <= 1;
			var gold = step && (r >= 0 || f == 0);

			if (piece.IsPromoted && piece.Type != PieceType.Rook && piece.Type != PieceType.Bishop)
				return gold;

			switch (piece.Type)
			{
				case PieceType.King:
					return step;
				case PieceType.Gold:
					return gold;
				case PieceType.Silver:
					return step && r != 0 && (r == 1 || f != 0);
				case PieceType.Knight:
					return r == 2 && Math.Abs(f) == 1;
				case PieceType.Pawn:
					return r == 1 && f == 0;
				case PieceType.Lance:
					return f == 0 && r > 0 && IsPathClear(move);
				case PieceType.Rook:
					return (piece.IsPromoted && step) || ((f == 0 || r == 0) && IsPathClear(move));
				default:
					return (piece.IsPromoted && step) || (Math.Abs(f) == Math.Abs(r) && IsPathClear(move));
			}
		}

		private bool IsPathClear(Move move)
		{
			var df = Math.Sign(move.ToFile - move.FromFile);
			var dr = Math.Sign(move.ToRank - move.FromRank);
			for (int file = move.FromFile + df, rank = move.FromRank + dr;
				file != move.ToFile || rank != move.ToRank; file += df, rank += dr)
			{
				if (this.squares[file - 1, rank - 1] != null)
					return false;
			}

			return true;
		}

		/// <summary>
		/// The position in SFEN, as USI's "position sfen" takes it.
		/// </summary>
		public string ToSfen()
		{
			var sb = new StringBuilder();
			for (var rank = 1; rank <= 9; rank++)
			{
				var empty = 0;
				for (var file = 9; file >= 1; file--)
				{
					var piece = this.squares[file - 1, rank - 1];
					if (piece == null)
					{
						empty++;
						continue;
					}

					if (empty > 0)
						sb.Append(empty);
					empty = 0;
					var c = Move.Letters[(int)piece.Type - 1];
					sb.Append(piece.IsPromoted ? "+" : "").Append(piece.BWType == BWType.Black ? c : char.ToLower(c));
				}

				if (empty > 0)
					sb.Append(empty);
				if (rank < 9)
					sb.Append('/');
			}

			var hand = new StringBuilder();
			for (var side = 0; side < 2; side++)
			{
				for (var type = (int)PieceType.Rook; type <= (int)PieceType.Pawn; type++)
				{
					var count = this.hands[side, type];
					if (count > 1)
						hand.Append(count);
					if (count > 0)
						hand.Append(side == 0 ? Move.Letters[type - 1] : char.ToLower(Move.Letters[type - 1]));
				}
			}

			return string.Format("{0} {1} {2} {3}", sb, this.Turn == BWType.Black ? "b" : "w",
				hand.Length > 0 ? hand.ToString() : "-", this.MoveCount);
		}
	}
}
