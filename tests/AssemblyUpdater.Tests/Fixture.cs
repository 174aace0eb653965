/*
 * Compile writes a new temp assembly with Roslyn, and Update runs the pipeline on it. Update
 * writes the assembly back only in Apply mode when not cancelled. Run loads and invokes it, and IL
 * dumps all method instructions as text. Run stores its folder in runFolder, which the resolver
 * hooked up in the static constructor reads, so assemblies beside the loaded one resolve.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Core;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssemblyUpdater.Tests
{
	// Compiles user assemblies against the stand-in engine, updates them, and runs or reads the result.
	static class Fixture
	{
		/// <summary>
		/// Single throws unless the test assembly carries exactly one Net472 metadata entry.
		/// </summary>
		public static readonly string Net472 = typeof(Fixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Net472").Value;
		public static readonly string Engine = Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll");
		/// <summary>
		/// Comma-joined, the form that Update splits and that the -s option takes.
		/// </summary>
		public static readonly string SearchPaths = AppContext.BaseDirectory + "," + Net472;

		static string runFolder;

		static Fixture()
		{
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				var path = Path.Combine(runFolder, new AssemblyName(args.Name).Name + ".dll");
				// Null hands resolution back to the runtime.
				return File.Exists(path) ? Assembly.LoadFile(path) : null;
			};
		}

		// Compiles against net472 and the stand-in engine, or against the given references instead of the engine.
		public static string Compile(string source, string name = null, string[] references = null)
		{
			var folder = Directory.CreateTempSubdirectory("updater").FullName;
			name = name ?? "Script" + Guid.NewGuid().ToString("N");
			var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) },
				new[] { "mscorlib.dll", "System.dll", "System.Core.dll" }.Select(f => Path.Combine(Net472, f)).Concat(references ?? new[] { Engine })
					.Select(path => MetadataReference.CreateFromFile(path)),
				new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
			var path = Path.Combine(folder, name + ".dll");
			var result = compilation.Emit(path);
			// Diagnostics become the failure message.
			Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
			return path;
		}

		public static AssemblyUpdaterContext Update(string path, ConfigurationProvider configuration, UpdaterMode mode = UpdaterMode.Apply, IAPIUpdaterListener listener = null, params string[] searchPaths)
		{
			// Caller paths come ahead of the defaults.
			var context = AssemblyUpdaterContext.From(path, configuration, searchPaths.Concat(SearchPaths.Split(',')).ToArray(), mode, listener);
			new AssemblyUpdaterPipeline().Run(context);
			// Verify mode or a cancelled run leaves the compiled file as it was.
			if (mode == UpdaterMode.Apply && !context.Cancel)
				context.Assembly.Write(path);
			return context;
		}

		// Runs the updated code: it loads only if its IL and references are valid.
		public static object Run(string path, string type = "Script", string method = "Run")
		{
			runFolder = Path.GetDirectoryName(path);
			return Assembly.LoadFile(path).GetType(type).GetMethod(method).Invoke(null, null);
		}

		public static string IL(string path)
		{
			var module = AssemblyDefinition.ReadAssembly(path).MainModule;
			// Instructions of every method with a body, one per line, for text searches such as a
			// removed member name.
			return string.Join(Environment.NewLine, module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions));
		}
	}
}
