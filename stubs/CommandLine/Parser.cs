// Stand-in for the CommandLineParser 1.9 API (no 1.x version is served by a registry), written from
// AssemblyUpdater's Program: options are public properties marked [Option], positional values go
// to the [ValueList] property, errors to the [ParserState] property, and the [HelpOption] method's
// usage is written to HelpWriter on --help or on an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
	[AttributeUsage(AttributeTargets.Property)]
	public class OptionAttribute : Attribute
	{
		public OptionAttribute(char shortName, string longName)
		{
			ShortName = shortName;
			LongName = longName;
		}

		public char ShortName { get; }
		public string LongName { get; }
		public string HelpText { get; set; }
		public bool Required { get; set; }
		public object DefaultValue { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class ValueListAttribute : Attribute
	{
		public ValueListAttribute(Type concreteType)
		{
			ConcreteType = concreteType;
		}

		public Type ConcreteType { get; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class HelpOptionAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class ParserStateAttribute : Attribute
	{
	}

	public interface IParserState
	{
		IList<string> Errors { get; }
	}

	/// <summary>
	/// Only HelpWriter is kept here, while the library's ParserSettings also has CaseSensitive,
	/// IgnoreUnknownArguments and ParsingCulture, so this stub offers only its default parsing
	/// behaviour.
	/// </summary>
	public class ParserSettings
	{
		public TextWriter HelpWriter { get; set; }
	}

	public class Parser
	{
		readonly ParserSettings settings = new ParserSettings();

		public Parser(Action<ParserSettings> configuration)
		{
			configuration(settings);
		}

		public bool ParseArguments(string[] args, object options)
		{
			var properties = options.GetType().GetProperties();
			var optionProperties = properties.Where(p => p.IsDefined(typeof(OptionAttribute))).ToDictionary(p => p, p => p.GetCustomAttribute<OptionAttribute>());
			var state = new ParserState();
			var errors = state.Errors;
			var values = new List<string>();
			var seen = new HashSet<PropertyInfo>();
			var help = false;

			foreach (var option in optionProperties.Where(o => o.Value.DefaultValue != null))
				option.Key.SetValue(options, Convert.ChangeType(option.Value.DefaultValue, option.Key.PropertyType));

			for (var i = 0; i < args.Length; i++)
			{
				var arg = args[i];
				string value = null;
				PropertyInfo property;
				if (arg == "--help")
				{
					help = true;
					continue;
				}
				if (arg.StartsWith("--"))
				{
					var name = arg.Substring(2);
					var equals = name.IndexOf('=');
					if (equals >= 0)
					{
						value = name.Substring(equals + 1);
						name = name.Substring(0, equals);
					}
					property = optionProperties.FirstOrDefault(o => o.Value.LongName == name).Key;
				}
				else if (arg.Length == 2 && arg[0] == '-')
					property = optionProperties.FirstOrDefault(o => o.Value.ShortName == arg[1]).Key;
				else
				{
					values.Add(arg);
					continue;
				}

				if (property == null)
				{
					errors.Add("Unknown option: " + arg);
					continue;
				}
				if (property.PropertyType == typeof(bool) && value == null)
					value = "true";
				else if (value == null && i + 1 < args.Length)
					value = args[++i];
				if (value == null)
				{
					errors.Add("Option " + arg + " needs a value");
					continue;
				}

				try
				{
					// Convert.ChangeType has no string-to-enum conversion, so an enum option ends
					// in a bad-value error here, whereas the library parses enum names.
					property.SetValue(options, Convert.ChangeType(value, property.PropertyType));
					seen.Add(property);
				}
				catch (Exception)
				{
					errors.Add(string.Format("Option {0}: bad value '{1}'", arg, value));
				}
			}

			foreach (var option in optionProperties.Where(o => !help && o.Value.Required && !seen.Contains(o.Key)).Select(o => o.Value))
				errors.Add(string.Format("Required option -{0}/--{1} is missing", option.ShortName, option.LongName));

			var valueList = properties.FirstOrDefault(p => p.IsDefined(typeof(ValueListAttribute)));
			if (valueList != null)
			{
				var list = (IList<string>)Activator.CreateInstance(valueList.GetCustomAttribute<ValueListAttribute>().ConcreteType);
				values.ForEach(list.Add);
				valueList.SetValue(options, list);
			}

			properties.FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute)))?.SetValue(options, state);

			if (!help && errors.Count == 0)
				return true;

			var usage = options.GetType().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(HelpOptionAttribute)));
			if (usage != null && settings.HelpWriter != null)
				settings.HelpWriter.WriteLine(usage.Invoke(options, null));
			return false;
		}

		class ParserState : IParserState
		{
			public IList<string> Errors { get; } = new List<string>();
		}
	}
}
