using System;

namespace WhaleLibrary.Usi
{
	public sealed class UsiEngineStateEventArgs : EventArgs
	{
		public UsiEngineStateEventArgs(UsiEngineState oldState, UsiEngineState newState)
		{
			this.OldState = oldState;
			this.NewState = newState;
		}

		/// <summary>
		/// This overload marks a failed transition. The state fields keep their defaults and only
		/// Exception is meaningful.
		/// </summary>
		public UsiEngineStateEventArgs(Exception error)
		{
			if (error == null)
				throw new ArgumentException("error");

			this.Exception = error;
		}


		public UsiEngineState OldState { get; private set; }

		public UsiEngineState NewState { get; private set; }

		public Exception Exception { get; private set; }
	}


	/// <summary>
	/// Thrown for transitions that break the protocol's state order.
	/// </summary>
	public class UsiException : Exception
	{
		public UsiException()
		{}

		public UsiException(string message)
			: base(message)
		{}

		public UsiException(string message, Exception innerException)
			: base(message, innerException)
		{}
	}

	/// <summary>
	/// Thrown when a call does not fit the engine's current run state, such as thinking or a
	/// pending transition.
	/// </summary>
	public class UsiEngineException : Exception
	{
		public UsiEngineException()
		{
		}

		public UsiEngineException(string message)
			: base(message)
		{
		}

		public UsiEngineException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// The setup steps of the USI protocol, in their order.
	/// </summary>
	public enum UsiEngineState
	{
		Initial,
		Connected,
		UsiOk,
		ReadyOk,
		InTheGame,
	}

	public enum UsiEngineType
	{
		Null,
		Player,
		Computer,
	}

	/// <summary>
	/// The result of a game, as the engine sees it; gameover sends it in lower case.
	/// </summary>
	public enum GameResult
	{
		None,
		Win,
		Lose,
		Draw,
	}

	public interface IUsiEngine : IDisposable
	{
	}
}
