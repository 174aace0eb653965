/*
 * Command-line entry point that either checks whether an assembly needs its API usage updated or
 * applies the update, reporting the outcome as an exit code. Main parses the arguments and logs
 * the startup delay. It then returns UP_TO_DATE when the assembly already carries a compatibility
 * attribute for the given API version. Otherwise it runs the verify path for -c or the update
 * path. Both paths build an AssemblyUpdaterContext, keep only the configuration-provider
 * assemblies the target actually references, and run AssemblyUpdaterPipeline. The update path then
 * stamps the compatibility attribute and rewrites the file, and any exception is printed and
 * mapped to EXCEPTION.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using CommandLine;
using CommandLine.Text;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using UnityEditor.Scripting.Compilers;

namespace AssemblyUpdater.Application
{
	/// <summary>
	/// Options bound by the CommandLine parser in ParseCommandLine.
	/// </summary>
	class CommandLineSpec
	{
		[Option('a', "assembly", HelpText = "Full path of the assembly to be updated", Required = true)]
		public string Assembly { get; set; }

		[Option('o', "output", HelpText = "File path to save the updated assembly.")]
		public string Output { get; set; }

		[Option('c', "check-update-required", HelpText = "Check if the assembly needs to be updated but don't change anything.")]
		public bool CheckUpdateRequired { get; set; }

		[Option('u', "update", HelpText = "Applies the updates to the assembly.", DefaultValue = false)]
		public bool Update { get; set; }

		[Option('v', "api-version", HelpText = "Specifies the current version of Unity API")]
		public string APIVersion { get; set; }

		/// <summary>
		/// A comma-separated list; entries may carry the "+" recursive prefix understood by
		/// AssemblyUpdaterContext.
		/// </summary>
		[Option('s', "SearchPath", HelpText = "Path used to resolve assemblies")]
		public string AssemblySearchFolders { get; set; }

		/// <summary>
		/// Positional arguments are configuration-provider assembly paths, matched against
		/// references by file name without extension.
		/// </summary>
		[ValueList(typeof(List<string>))]
		public IList<string> ConfigurationProviders { get; set; }

		/// <summary>
		/// Zero or negative disables the startup-time log in LogStartupTime.
		/// </summary>
		[Option('t', "timestamp", HelpText = "DateTime.ticks just before invoking the updater (used for performance measurement).", DefaultValue = 0)]
		public long TimeStamp { get; set; }

		[HelpOption]
		public string GetUsage()
		{
			return HelpText.AutoBuild(this, current => HelpText.DefaultParsingErrorsHandler(this, current));
		}

		[ParserState]
		public IParserState LastParserState { get; set; }
	}
	public class Program
	{
		/// <summary>
		/// Exit codes returned by Main; callers distinguish results only through these values.
		/// </summary>
		const int CHECK_UPDATE_REQUIRED = 2;
		const int ERROR = 129;
		const int EXCEPTION = 131;
		const int CANCEL = 130;
		const int UP_TO_DATE = 1;
		const int OK = 0;

		/// <summary>
		/// The up-to-date check runs before the -c branch, so an already stamped assembly returns
		/// UP_TO_DATE even in check mode.
		/// </summary>
		public static int Main(string[] args)
		{
			try
			{
				var config = ParseCommandLine(args);
				// The parser has already written help or errors to standard output.
				if (null == config)
					return ERROR;

				var logger = ConsoleListener();

				LogStartupTime(logger, config.TimeStamp);

				if (AssemblyIsUpToDate(config.Assembly, config.APIVersion, logger))
					return UP_TO_DATE;

				if (config.CheckUpdateRequired)
					return CheckForObsoleteAPIUsage(config);

				return UpdateAssembly(config, logger);
			}
			catch (Exception x)
			{
				Console.Error.WriteLine(x);
				return EXCEPTION;
			}
		}

		static int UpdateAssembly(CommandLineSpec config, ConsoleUpdateListener logger)
		{
			var context = AssemblyUpdaterContext.From(config.Assembly, SearchPathsFrom(config), UpdaterMode.Apply, ConsoleListener());

			// Configuration is assigned after construction because this From overload leaves it
			// null.
			var referenceAssemblies = ReferencedAssembliesWithUpdatedAPIs(context.Assembly, config.ConfigurationProviders);
			context.Configuration = ConfigurationProviderFrom(referenceAssemblies);
			var pipeline = new AssemblyUpdaterPipeline();
			pipeline.Run(context);

			// A cancelled run returns before opening the output, so no file is written.
			if (context.Cancel)
				return CANCEL;

			// Without --output the input assembly is overwritten in place; OpenOrCreate does not
			// truncate, hence SetLength(0) below, so no bytes of a longer old file remain.
			using (var outStream = File.Open(config.Output ?? config.Assembly, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
			{
				// The attribute is added before writing so the next run's AssemblyIsUpToDate check
				// finds it.
				AddAPICompatibilityVersionAttribute(context, config.APIVersion);
				outStream.SetLength(0);
				context.Assembly.Write(outStream);
				return OK;
			}
		}


		static IConfigurationProvider ConfigurationProviderFrom (IEnumerable<string> configurationAssemblies)
		{
			IConfigurationProvider result = DefaultConfiguration.Provider;
			result.Target = APIUpdaterType.ScriptUpdater;
			// With no relevant configuration assemblies, the default provider is used alone.
			if (!configurationAssemblies.Any())
				return result;
			return configurationAssemblies.ComputeConfigurationProvider(result);
		}

		static ConsoleUpdateListener ConsoleListener ()
		{
			// The variable must name a LogLevel member exactly; Enum.Parse is case-sensitive here
			// and throws on unknown names, which Main turns into EXCEPTION.
			var logLevel  = Environment.GetEnvironmentVariable ("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD");
			if (String.IsNullOrWhiteSpace(logLevel))
				logLevel = LogLevel.Warn.ToString ();
			return new ConsoleUpdateListener((LogLevel)Enum.Parse(typeof (LogLevel), logLevel), "AssemblyUpdater" );
		}

		static int CheckForObsoleteAPIUsage(CommandLineSpec config)
		{
			var context = AssemblyUpdaterContext.From(config.Assembly, SearchPathsFrom(config), UpdaterMode.Verify, ConsoleListener());

			//not worth updating WinMD assemblies since we can't reach UserAssembly's referenced by the main assembly/project

			if (context.Assembly.Name.IsWindowsRuntime)
				return OK;

			var referenceAssemblies = ReferencedAssembliesWithUpdatedAPIs(context.Assembly, config.ConfigurationProviders);
			// No referenced provider assemblies means nothing can need updating, so the pipeline
			// is skipped.
			if (referenceAssemblies.Count == 0)
			{
				context.Listener.Log(LogLevel.Info, "Assembly {0} does not reference any assemblies with updated API", config.Assembly);
				return OK;
			}
			context.Configuration = ConfigurationProviderFrom(referenceAssemblies);
			var pipeline = new AssemblyUpdaterPipeline();
			pipeline.Run(context);

			// The pipeline reports its finding through RequireUpdate, which maps to exit code 2.
			return context.RequireUpdate ? CHECK_UPDATE_REQUIRED : OK;
		}

		static IList<string> ReferencedAssembliesWithUpdatedAPIs(AssemblyDefinition assembly, IEnumerable<string> configurationProviders)
		{
			var references = assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(assemblyRef => assemblyRef.Name);
			// Example: a candidate "C:\cfg\Foo.dll" is kept only if some module references an
			// assembly named "Foo".
			return configurationProviders.Where (candidate => references.Contains(Path.GetFileNameWithoutExtension(candidate))).ToList();
		}

		static void AddAPICompatibilityVersionAttribute(AssemblyUpdaterContext context, string apiVersion)
		{
			var unityEnginePath = UnityEngineAssemblyPathFrom(context);
			using (var unityEngineStream = File.Open(unityEnginePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var unityEngine = AssemblyDefinition.ReadAssembly(unityEngineStream);
				// Single throws unless exactly one such type exists; the constructor picked takes
				// exactly one string.
				var unityAPIAttribute = unityEngine.MainModule.Types.Single (tr => tr.Name == "UnityAPICompatibilityVersionAttribute");
				var constructor = unityAPIAttribute.GetConstructors().Single (ctor => ctor.HasParameters && ctor.Parameters.Count == 1 && ctor.Parameters[0].ParameterType == unityEngine.MainModule.TypeSystem.String);
				// ImportReference makes the constructor from UnityEngine.dll usable inside the
				// target module.
				var attr = new CustomAttribute(context.Assembly.MainModule.ImportReference(constructor));
				attr.ConstructorArguments.Add(new CustomAttributeArgument(context.Assembly.MainModule.TypeSystem.String, apiVersion));
				context.Assembly.CustomAttributes.Add(attr);
			}
		}

		static string UnityEngineAssemblyPathFrom(AssemblyUpdaterContext context)
		{
			// Search paths are tried before the assembly's own folder; First throws if none
			// contains UnityEngine.dll.
			return context.SearchPaths.Concat(new[] { Path.GetDirectoryName(context.AssemblyPath) }).Select(path => Path.Combine(path, "UnityEngine.dll")).First(File.Exists);
		}


		static bool AssemblyIsUpToDate(string assemblyPath, string apiVersion, ConsoleUpdateListener logger)
		{
			var stopWatch = new Stopwatch();
			try
			{
				stopWatch.Start();
				using (var assemblyStream = File.Open(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					var assemblyDefinition = AssemblyDefinition.ReadAssembly(assemblyStream);
					// Only an attribute with the exact same version string counts, so an older
					// stamp still leads to an update.
					return null != GetCompatibilityVersionFrom(assemblyDefinition, apiVersion);
				}
			}
			finally
			{
				// The finally block logs the timing even when reading the assembly throws.
				logger.Log(LogLevel.Info, "Time to check for API compatibility attribute: {0} ms", stopWatch.ElapsedMilliseconds);
			}
		}

		static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion)
		{
			if (!assembly.HasCustomAttributes)
				return null;

			// SingleOrDefault throws if two attributes match the same version.
			return assembly.CustomAttributes.SingleOrDefault (ca =>  ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" &&  ca.HasConstructorArguments && ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String && (string)ca.ConstructorArguments[0].Value == apiVersion);
		}
		static CommandLineSpec ParseCommandLine(string[] args)
		{
			var parser = new Parser(p => p.HelpWriter = Console.Out);
			var spec = new CommandLineSpec();

			if (parser.ParseArguments(args, spec))
			{
				return spec;
			}

			return null;
		}

		static string[] SearchPathsFrom(CommandLineSpec config)
		{
			// Example: "a,,+b" gives ["a", "+b"] after Unquote; empty entries are dropped, and a
			// missing option yields an empty array.
			return (config.AssemblySearchFolders ?? string.Empty).Split (new[]{ ',' }, StringSplitOptions.RemoveEmptyEntries).Select (p => p.Unquote()).ToArray ();
		}

		static void LogStartupTime(ConsoleUpdateListener logger, long timeStamp)
		{
			// A zero timestamp or one in the future skips logging; 10,000 ticks equal 1 ms.
			var elapsedTicks = DateTime.Now.Ticks - timeStamp;
			if (timeStamp <= 0 || elapsedTicks < 0)
				return;
			logger.Log(LogLevel.Info, "Time to start updater: {0} ms", (long)TimeSpan.FromTicks(elapsedTicks).TotalMilliseconds);
		}
	}
}
