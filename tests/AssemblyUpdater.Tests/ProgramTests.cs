/*
 * Drives the updater's command-line entry point end to end on freshly compiled assemblies and
 * checks exit codes, files on disk and console output. The exit codes asserted are 0 for a
 * completed run or a check finding nothing to do, and 1 for a second run with the same version. A
 * check that finds work gives 2, and bad arguments give 129. A configured target that cannot be
 * resolved gives 130, and an unreadable assembly gives 131.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Xunit;
using static AssemblyUpdater.Tests.Fixture;

namespace AssemblyUpdater.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Uses three upgradable engine members; once updated, Run must return "2 2 3".
		/// </summary>
		const string OldApi = @"using UnityEngine;
public static class Script {
	public static string Run() {
		var body = new GameObject(""g"").AddComponent<Rigidbody>();
		body.weight = 2; body.drag = 3; body.ApplyForce(4);
		return body.weight + "" "" + body.velocity + "" "" + body.drag;
	}
}";

		static int Updater(params string[] args)
		{
			return Application.Program.Main(args);
		}

		static string Output(Action action)
		{
			var output = new StringWriter();
			// Both writers go to one buffer and are restored in finally even if the action throws.
			var (stdout, stderr) = (Console.Out, Console.Error);
			Console.SetOut(output);
			Console.SetError(output);
			try { action(); }
			finally { Console.SetOut(stdout); Console.SetError(stderr); }
			return output.ToString();
		}

		[Fact]
		public void Update_AppliesTheEngineChangesAndStampsTheVersion_ThenReportsUpToDate()
		{
			var path = Compile(OldApi);
			Assert.Equal(0, Updater("-a", path, "-s", SearchPaths, "-v", "2026.1", Engine));

			Assert.Equal("2 2 3", Run(path));
			// No instruction still names weight, so the member reference itself was replaced.
			Assert.DoesNotContain("weight", IL(path));
			Assert.Equal("2026.1", AssemblyDefinition.ReadAssembly(path).CustomAttributes.Single(a => a.AttributeType.Name == "UnityAPICompatibilityVersionAttribute").ConstructorArguments[0].Value);

			var written = File.ReadAllBytes(path);
			// A second run with the same version exits 1 and must not rewrite a byte.
			Assert.Equal(1, Updater("-a", path, "-s", SearchPaths, "-v", "2026.1", Engine));
			Assert.Equal(written, File.ReadAllBytes(path));
		}

		[Fact]
		public void Update_WithoutSearchPathsFindsTheEngineBesideTheAssemblyAndWritesTheOutputPath()
		{
			var path = Compile(OldApi);
			var folder = Path.GetDirectoryName(path);
			// Without -s, these copies beside the input are where the engine and mscorlib must be
			// found.
			File.Copy(Engine, Path.Combine(folder, "UnityEngine.dll"));
			File.Copy(Path.Combine(Net472, "mscorlib.dll"), Path.Combine(folder, "mscorlib.dll"));
			var before = File.ReadAllBytes(path);
			var output = Path.Combine(folder, "out", "Updated.dll");
			Directory.CreateDirectory(Path.GetDirectoryName(output));
			File.Copy(Engine, output); // an older, larger file stands at the output path

			Assert.Equal(0, Updater("-a", path, "-o", output, "-v", "1", Engine));

			// With -o the input file stays as compiled.
			Assert.Equal(before, File.ReadAllBytes(path));
			Assert.Equal("2 2 3", Run(output));
			using (var image = new PEReader(File.OpenRead(output)))
				Assert.Equal(image.PEHeaders.SectionHeaders.Max(section => section.PointerToRawData + section.SizeOfRawData), new FileInfo(output).Length);
		}

		[Fact]
		public void CheckOnly_TellsWhetherAnUpdateIsNeededWithoutWriting()
		{
			var path = Compile(OldApi);
			var before = File.ReadAllBytes(path);
			// -c exits 2 when an update is needed and writes nothing.
			Assert.Equal(2, Updater("-a", path, "-s", SearchPaths, "-v", "1", "-c", Engine));
			Assert.Equal(before, File.ReadAllBytes(path));

			// Code that uses no upgradable member, and code that references no engine at all, both
			// check as 0.
			Assert.Equal(0, Updater("-a", Compile("public static class Script { public static object Run() { return new UnityEngine.GameObject(\"g\"); } }"), "-s", SearchPaths, "-v", "1", "-c", Engine));
			Assert.Equal(0, Updater("-a", Compile("public static class Script { }", null, new string[0]), "-s", SearchPaths, "-v", "1", "-c", Engine));
		}

		[Fact]
		public void Cancel_WhenAConfiguredTargetCannotBeResolved()
		{
			// The Obsolete text points Old at a type Api lacks, so the run exits 130 and leaves
			// the file unchanged.
			var api = Compile("[System.Obsolete(\"(UnityUpgradable) -> Api.Missing\")] public class Old { }", "Api", new string[0]);
			var path = Compile("public static class Script { public static object Run() { return new Old(); } }", null, new[] { api });
			var before = File.ReadAllBytes(path);

			Assert.Equal(130, Updater("-a", path, "-s", SearchPaths + "," + Path.GetDirectoryName(api), "-v", "1", api));
			Assert.Equal(before, File.ReadAllBytes(path));

			// Same for a field whose target type does not exist.
			var fieldApi = Compile("public class Holder { [System.Obsolete(\"(UnityUpgradable) -> Missing.g\")] public int f; }", "Api", new string[0]);
			path = Compile("public static class Script { public static object Run() { return new Holder().f; } }", null, new[] { fieldApi });
			Assert.Equal(130, Updater("-a", path, "-s", SearchPaths + "," + Path.GetDirectoryName(fieldApi), "-v", "1", fieldApi));
		}

		[Fact]
		public void Errors_BadArgumentsPrintTheUsageAndAnUnreadableAssemblyTheException()
		{
			Assert.Contains("--assembly", Output(() => Assert.Equal(129, Updater("--help"))));
			Assert.Contains("Required option -a/--assembly is missing", Output(() => Assert.Equal(129, Updater("-v", "1"))));
			Assert.Contains("Unknown option: --bogus", Output(() => Assert.Equal(129, Updater("-a", "x", "--bogus"))));
			// -t gets a value that cannot convert, which the parser reports as a bad value.
			Assert.Contains("Option -t: bad value 'soon'", Output(() => Assert.Equal(129, Updater("-a", "x", "-t", "soon"))));

			var notAnAssembly = Path.GetTempFileName();
			File.WriteAllText(notAnAssembly, "not an assembly");
			Assert.Contains("BadImageFormatException", Output(() => Assert.Equal(131, Updater("-a", notAnAssembly, "-s", SearchPaths, "-v", "1"))));
		}

		[Fact]
		public void SearchPaths_TakeQuotedEntriesAndRecursiveFolders()
		{
			var path = Compile(OldApi);

			// The first entry is quoted, and the second names the parent of the Net472 folder with
			// a + prefix. mscorlib must therefore be found one level down.
			Assert.Equal(0, Updater("-a", path, "-s", "\"" + AppContext.BaseDirectory + "\",+" + Path.GetDirectoryName(Net472), "-v", "1", Engine));
			Assert.Equal("2 2 3", Run(path));
		}

		[Fact]
		public void SearchPaths_NetCoreAssembliesGetTheLockFilesPackageFolders()
		{
			var programFiles = Directory.CreateTempSubdirectory().FullName;
			var framework = Path.Combine(programFiles, @"Reference Assemblies\Microsoft\Framework\.NETCore\v5.0");
			Directory.CreateDirectory(framework);
			File.WriteAllText(Path.Combine(framework, "project.json"), "{}");
			// One package lists a compile assembly, and the other lists only a _._ placeholder,
			// which must add no folder.
			File.WriteAllText(Path.Combine(framework, "project.lock.json"), @"{ ""targets"": { "".NETCore,Version=v5.0"": {
	""System.Runtime/4.0.20"": { ""compile"": { ""ref/netcore50/System.Runtime.dll"": {} } },
	""Empty/1.0.0"": { ""compile"": { ""lib/netcore50/_._"": {} } } } },
	""packageFolders"": { """ + programFiles + @"/packages"": {} } }");
			var path = Compile("[assembly: System.Runtime.Versioning.TargetFramework(\".NETCore,Version=v5.0\")]");
			var listener = new ReplayListener();

			// ProgramFiles points at the temp folder only around From.
			Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
			try { AssemblyUpdaterContext.From(path, new string[0], UpdaterMode.Verify, listener); }
			finally { Environment.SetEnvironmentVariable("ProgramFiles", null); }

			// The folder is packageFolders plus the lowercased package key plus the compile file's
			// directory.
			Assert.Equal(new[] { "Added '" + programFiles + "/packages/system.runtime/4.0.20/ref/netcore50' to assembly search path." }, listener.Log);
		}

		[Fact]
		public void Logging_FollowsTheThresholdAndReportsTheStartupTime()
		{
			var path = Compile(OldApi);
			try
			{
				// Reset in finally so the threshold does not leak into later tests.
				Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", "Info");
				var output = Output(() => Updater("-a", path, "-s", SearchPaths, "-v", "1", "-t", DateTime.Now.Ticks.ToString(), Engine));
				Assert.Contains("[AssemblyUpdater] Info: Time to start updater:", output);
				Assert.Contains("[AssemblyUpdater] Info: Time to check for API compatibility attribute:", output);

				Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", "Error");
				// At Error nothing is printed.
				Assert.Equal("", Output(() => Updater("-a", path, "-s", SearchPaths, "-v", "1", "-t", DateTime.Now.Ticks.ToString(), Engine)));
			}
			finally
			{
				Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", null);
			}
		}

		[Fact]
		public void TypeReferenceUpdater_ReplacesTheTypeEverywhere()
		{
			// GUIText sits in a field type, an array creation, a cast, a generic argument, a
			// typeof and a component call.
			var path = Compile(@"using System.Collections.Generic; using UnityEngine;
public static class Script {
	static GUIText[] labels = new GUIText[1];
	static GUIText Cast(object o) { return (GUIText)o; }
	public static string Run() {
		var list = new List<GUIText> { new GameObject(""g"").AddComponent<GUIText>() };
		labels[0] = Cast(list[0]);
		labels[0].text = typeof(GUIText).FullName;
		return labels[0].text;
	}
}");
			// -c reports work first, then the real run applies it.
			Assert.Equal(2, Updater("-a", path, "-s", SearchPaths, "-v", "1", "-c", Engine));
			Assert.Equal(0, Updater("-a", path, "-s", SearchPaths, "-v", "1", Engine));

			Assert.Equal("UnityEngine.UI.Text", Run(path));
			Assert.DoesNotContain(AssemblyDefinition.ReadAssembly(path).MainModule.GetTypeReferences(), type => type.Name == "GUIText");
		}
	}
}
