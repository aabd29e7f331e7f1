/*
 * Holds the serializable settings of one engine seat: identity, type, name, author, connection
 * data, options, state timeout and priority. Factory methods build null, player and computer
 * entries, and FromEngine and Update copy the settings back from a live computer engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using WhaleLibrary.Usi.Engine;

namespace WhaleLibrary.Usi
{
	[Serializable]
	[DataContract]
	public sealed class UsiEngineData
	{
		public static UsiEngineData CreateNull()
		{
			return new UsiEngineData
			{
				Id			= Guid.Empty,
				EngineType	= UsiEngineType.Null,
				Name		= "なし",
				Author		= string.Empty,
			};
		}

		public static UsiEngineData CreatePlayer()
		{
			return new UsiEngineData
			{
				Id			= UsiPlayerEngine.PlayerGuid,
				EngineType	= UsiEngineType.Player,
				Name		= "あなた",
				Author		= "あなた",
			};
		}

		/// <summary>
		/// A given id keeps an existing identity; without one a new Guid is made.
		/// </summary>
		public static UsiEngineData CreateEngine(UsiConnectData connectData, Guid? id = null)
		{
			return new UsiEngineData
			{
				Id			= (id != null) ? id.Value : Guid.NewGuid(),
				EngineType	= UsiEngineType.Computer,
				Name		= string.Empty,
				Author		= string.Empty,
				ConnectData	= connectData,
			};
		}

		public static UsiEngineData FromEngine(UsiComputerEngine cengine)
		{
			if (cengine == null)
				throw new ArgumentNullException("cengine");

			var data = CreateEngine(cengine.ConnectData, cengine.Id);
			data.Update(cengine);
			return data;
		}


		/// <summary>
		/// DataContractSerializer does not run constructors, so deserialized instances don't get
		/// these defaults.
		/// </summary>
		private UsiEngineData()
		{
			ConnectData		= new UsiConnectData();
			OptionList		= new List<UsiOptionMin>();
			StateChangeTimeout	= DefaultStateChangeTimeout;
			IsLowPriority	= true;
		}


		/// <summary>
		/// MemberwiseClone is shallow: the clone shares OptionList and ConnectData with this
		/// instance.
		/// </summary>
		public UsiEngineData Clone()
		{
			return (UsiEngineData)this.MemberwiseClone();
		}


		/// <summary>
		/// Order sets the serialized sequence: Id, EngineType, Name, Author, OptionList,
		/// IsLowPriority, StateChangeTimeout, then ConnectData.
		/// </summary>
		[DataMember(Order = 1, IsRequired = true)]
		public Guid Id { get; private set; }

		[DataMember(Order = 2, IsRequired = true)]
		public UsiEngineType EngineType { get; private set; }

		[DataMember(Order = 3, IsRequired = true)]
		public string Name { get; set; }

		[DataMember(Order = 4, IsRequired = true)]
		public string Author { get; set; }

		[DataMember(Order = 10, IsRequired = true)]
		public UsiConnectData ConnectData { get; set; }

		[DataMember(Order = 7, IsRequired = true)]
		public List<UsiOptionMin> OptionList { get; set; }

		[DataMember(Order = 9, IsRequired = true)]
		public TimeSpan StateChangeTimeout { get; set; }

		[DataMember(Order = 8, IsRequired = true)]
		public bool IsLowPriority { get; set; }


		public static TimeSpan DefaultStateChangeTimeout = TimeSpan.FromSeconds(60);


		public UsiOptionMin PonderOption
		{
			get { return this.OptionList.FirstOrDefault(e => e.Name == UsiOption.USI_Ponder.Name && e.OptionType == UsiOption.USI_Ponder.OptionType); }
		}

		public bool UsePonder
		{
			// The option's string value must be exactly "true"; any other value, or no option,
			// gives false.
			get { var ponder = this.PonderOption; return (ponder != null) ? ponder.Value == "true" : false; }
		}



		public void Update(UsiComputerEngine cengine)
		{
			Name = cengine.Name;
			Author = cengine.Author;
			// Builds a new list, so later changes to the engine's options don't reach this data.
			OptionList = cengine.OptionList.Select(e => new UsiOptionMin(e)).ToList();
			StateChangeTimeout = cengine.StateChangeTimeout;
			IsLowPriority = cengine.IsLowPriority;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
