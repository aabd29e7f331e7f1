using System;
using System.Linq;
using System.Runtime.Serialization;

namespace WhaleLibrary.Usi
{
	public enum UsiOptionType
	{
		Check,
		Spin,
		Combo,
		Button,
		String,
		Filename,
	}

	/// <summary>
	/// An option that the engine program reports with an 'option' line. Value holds its default
	/// as text until a saved value replaces it.
	/// </summary>
	public sealed class UsiOption
	{
		public UsiOption(string name, UsiOptionType optionType, string value)
		{
			this.Name = name;
			this.OptionType = optionType;
			this.Value = value;
		}

		/// <summary>
		/// The standard option by which the GUI tells the engine it may ponder. Each call gives a
		/// new instance, so an engine's own value never changes it.
		/// </summary>
		public static UsiOption USI_Ponder
		{
			get { return new UsiOption("USI_Ponder", UsiOptionType.Check, "false"); }
		}

		public string Name { get; private set; }

		public UsiOptionType OptionType { get; private set; }

		public string Value { get; set; }

		public bool DefaultBool
		{
			get { return this.Value == "true"; }
			set { this.Value = value ? "true" : "false"; }
		}

		/// <summary>
		/// Reads "option name &lt;name&gt; type &lt;type&gt; [default &lt;value&gt;] [min ..] [max ..] [var ..]";
		/// the name and the default may hold spaces.
		/// </summary>
		public static UsiOption Parse(string line)
		{
			var tokens = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			var nameIndex = tokens.IndexOf("name");
			var typeIndex = tokens.IndexOf("type");
			UsiOptionType type;
			if (tokens.FirstOrDefault() != "option" || nameIndex < 0 || typeIndex < nameIndex + 2 ||
				typeIndex + 1 >= tokens.Count || !Enum.TryParse(tokens[typeIndex + 1], true, out type))
				throw new FormatException(string.Format("'{0}': オプションとして読めません。", line));

			var defaultIndex = tokens.IndexOf("default");
			var value = (defaultIndex < 0) ? string.Empty : string.Join(" ",
				tokens.Skip(defaultIndex + 1).TakeWhile(e => e != "min" && e != "max" && e != "var"));

			return new UsiOption(string.Join(" ", tokens.Skip(nameIndex + 1).Take(typeIndex - nameIndex - 1)), type, value);
		}
	}

	/// <summary>
	/// The saved form of an option: its name, type and value as text ("true" or "false" for a
	/// check).
	/// </summary>
	[Serializable]
	[DataContract]
	public sealed class UsiOptionMin
	{
		public UsiOptionMin(UsiOption option)
		{
			this.Name = option.Name;
			this.OptionType = option.OptionType;
			this.Value = option.Value;
		}

		[DataMember(Order = 1, IsRequired = true)]
		public string Name { get; private set; }

		[DataMember(Order = 2, IsRequired = true)]
		public UsiOptionType OptionType { get; private set; }

		[DataMember(Order = 3, IsRequired = true)]
		public string Value { get; set; }
	}

	/// <summary>
	/// How to start the engine program.
	/// </summary>
	[Serializable]
	[DataContract]
	public sealed class UsiConnectData
	{
		[DataMember(Order = 1, IsRequired = true)]
		public string ExecutablePath { get; set; }
	}
}
