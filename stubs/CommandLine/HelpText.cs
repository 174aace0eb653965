// Stand-in for CommandLineParser 1.9's CommandLine.Text.HelpText (see Parser.cs).
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine.Text
{
	public class HelpText
	{
		readonly StringBuilder text = new StringBuilder();

		public static HelpText AutoBuild(object options, Action<HelpText> onError)
		{
			var help = new HelpText();
			var program = Assembly.GetEntryAssembly()?.GetName();
			help.text.AppendLine(program?.Name + " " + program?.Version);
			if (ParserStateOf(options)?.Errors.Count > 0)
				onError(help);

			help.text.AppendLine("Usage:");
			foreach (var property in options.GetType().GetProperties())
			{
				var option = property.GetCustomAttribute<OptionAttribute>();
				if (option != null)
					help.text.AppendLine(string.Format("  -{0}, --{1,-22}{2}{3}", option.ShortName, option.LongName, option.Required ? "Required. " : "", option.HelpText));
				else if (property.IsDefined(typeof(ValueListAttribute)))
					help.text.AppendLine(string.Format("  {0,-28}{1}", "[values...]", property.Name));
			}
			help.text.AppendLine(string.Format("  {0,-28}{1}", "--help", "Display this help screen."));
			return help;
		}

		public static void DefaultParsingErrorsHandler(object options, HelpText current)
		{
			current.text.AppendLine("ERROR(S):");
			foreach (var error in ParserStateOf(options).Errors)
				current.text.AppendLine("  " + error);
		}

		static IParserState ParserStateOf(object options)
		{
			var property = options.GetType().GetProperties().FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute)));
			return (IParserState)property?.GetValue(options);
		}

		public static implicit operator string(HelpText help)
		{
			return help.text.ToString();
		}
	}
}
