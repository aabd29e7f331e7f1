using System;

namespace WhaleLibrary.Usi.Engine
{
	/// <summary>
	/// An engine with no program behind it: each setup step ends at once, and a think goes on
	/// until it is stopped, then ends without a move.
	/// </summary>
	public class UsiNullEngine : UsiEngine
	{
		public UsiNullEngine()
			: this(Guid.Empty, UsiEngineType.Null)
		{
		}

		protected UsiNullEngine(Guid id, UsiEngineType type)
			: base(id, type)
		{
		}

		protected override void OnGoState(UsiEngineState state)
		{
			EndGoState(state);
		}

		protected override void OnStartThink(UsiStartThinkData data)
		{
		}

		protected override void OnPonderHit()
		{
		}

		protected override void OnMoveImmediate()
		{
			EndThink(new UsiThinkEventArgs(true));
		}

		protected override void OnGameOver(GameResult result)
		{
		}
	}
}
