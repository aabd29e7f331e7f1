using System;

namespace WhaleLibrary.Usi.Engine
{
	/// <summary>
	/// The human player in an engine's place. Like the null engine it has no program.
	/// </summary>
	public sealed class UsiPlayerEngine : UsiNullEngine
	{
		public static readonly Guid PlayerGuid = new Guid("6f2b3c1e-8d4a-4f7e-9b1c-2a5d7e9f0c31");

		public UsiPlayerEngine(UsiEngineData engineData)
			: base(PlayerGuid, UsiEngineType.Player)
		{
			this.Name = engineData.Name;
		}
	}
}
