/*
 * Builds the engine class that matches the data's type; any type other than Null or Player gives a
 * computer engine.
 */
using System;

using WhaleLibrary.Usi.Engine;

namespace WhaleLibrary.Usi
{
	public static class UsiEngineCreator
	{
		public static UsiEngine Create(UsiEngineData engineData)
		{
			if (engineData == null)
				throw new ArgumentNullException("engineData");

			if (engineData.EngineType == UsiEngineType.Null)
				return new UsiNullEngine();

			if (engineData.EngineType == UsiEngineType.Player)
				return new UsiPlayerEngine(engineData);
			
			return new UsiComputerEngine(engineData);
		}
	}
}
