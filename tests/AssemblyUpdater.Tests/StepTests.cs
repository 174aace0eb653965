/*
 * Runs each assembly-rewriting step end to end: C# source is compiled into an assembly, Update
 * rewrites it under a ConfigurationProvider holding one kind of rule, and Run executes Script.Run
 * from the result so the returned value shows which members the calls reached. Some tests also
 * search the disassembled IL, the ReplayListener log or the context that Update returns. Where a
 * library changes, the script is compiled against the old build and the new build is then copied
 * beside it under the same file name.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Xunit;
using static AssemblyUpdater.Tests.Fixture;

namespace AssemblyUpdater.Tests
{
	public class StepTests
	{
		/// <summary>
		/// Old members return -1 or "old" and their replacements return other values, so any call
		/// that was not rewritten shows up in the expected string. Other holds static targets for
		/// members that move off Api, and Log and Note both increment calls so that removing them
		/// can be checked.
		/// </summary>
		const string Api = @"
public class Thing { public int v = 5; }
public class Api {
	public static int calls;
	public int Old() { return -1; }
	public int New() { return 1; }
	public int oldProp { get { return -1; } set { } }
	public int newProp { get; set; }
	public int oldField = -1;
	public int newField;
	public static int Moved() { return -1; }
	public int Instance() { return -1; }
	public int Twice(int x) { return -1; }
	public T Make<T>() where T : new() { return default(T); }
	public T Create<T>() where T : new() { return new T(); }
	public long Big() { return -1; }
	public int Small() { return 7; }
	public void Log(string m, int n) { calls++; }
	public static void Note(string m) { calls++; }
	public string Pair<T, U>(U u) { return ""old""; }
	public string Couple<T, U>(U u) { return ""new "" + u; }
	public string M(int a, string b, int c) { return ""old""; }
	public string M(int a, int c) { return ""new "" + a + c; }
}
public static class Other { public static int Moved() { return 2; } public static int Static() { return 4; } public static int Twice(int x) { return 2 * x; } }
";

		[Fact]
		public void MoveToNamespace_MovesTypesReferencedOnlyByAGenericConstraint()
		{
			// This assembly is named UnityEngine and holds the type under its old namespace, so
			// the script can reference it.
			var oldEngine = Compile("namespace UnityEngine.Experimental { public class Tilemap { public int size; } }", "UnityEngine", new string[0]);
			// The generic constraint is the only place Tilemap is referenced, and Run reads the
			// constraint's full name through reflection, so the result shows whether that one
			// reference was moved.
			var path = Compile(@"public class Holder<T> where T : UnityEngine.Experimental.Tilemap { }
public static class Script { public static object Run() { return typeof(Holder<>).GetGenericArguments()[0].GetGenericParameterConstraints()[0].FullName; } }", null, new[] { oldEngine });

			Update(path, new ConfigurationProvider { MoveToNamespace = new[] { new MoveToNamespaceConfig("UnityEngine.Experimental.Tilemap", "UnityEngine") } });

			Assert.Equal("UnityEngine.Tilemap", Run(path));
		}

		[Fact]
		public void MemberReferenceReplacer_RenamesMovesAndRetypesMembers()
		{
			// No separator is written between Instance() and Twice(4), so the expected "48" is the
			// 4 from Other.Static followed by the 8 from Other.Twice(4).
			var path = Compile(Api + @"public static class Script { public static string Run() {
	var a = new Api(); a.oldProp = 3; a.oldField = 6;
	return a.Old() + "","" + a.oldProp + "","" + a.oldField + "","" + Api.Moved() + "","" + a.Instance() + a.Twice(4) + "","" + a.Make<Thing>().v + "","" + a.Big() + "","" + a.Pair<int, string>(""x"");
} }");

			Update(path, new ConfigurationProvider { MemberReferencesToReplace = new[] {
				new MemberReferenceReplacementConfig("Api.Old()", "New"),
				new MemberReferenceReplacementConfig("Api.oldProp", "newProp"),
				new MemberReferenceReplacementConfig("Api.oldField", "newField"),
				new MemberReferenceReplacementConfig("Api.Moved()", "Other.Moved"),
				new MemberReferenceReplacementConfig("Api.Instance()", "Other.Static"),
				new MemberReferenceReplacementConfig("Api.Twice(System.Int32)", "Other.Twice"),
				new MemberReferenceReplacementConfig("Api.Make<T>()", "Create<T>"),
				new MemberReferenceReplacementConfig("Api.Big()", "[mscorlib] System.Int32 Small"),
				new MemberReferenceReplacementConfig("Api.Pair<T,U>(U)", "Couple<T,U>(U)") } });

			// Traced: New gives 1, newProp and newField give back 3 and 6, Other.Moved gives 2,
			// Other.Static and Other.Twice(4) give "48", Create<Thing> builds a Thing whose v is
			// 5, Small gives 7 while the replacement also changes the return type from long to
			// int, and Couple gives "new x".
			Assert.Equal("1,3,6,2,48,5,7,new x", Run(path));
		}
	
		[Fact]
		public void MethodRetargeter_MakesTheFirstArgumentTheCallTarget()
		{
			// Each A.M* takes an X first, and the matching X.N* takes an A first, so the receiver
			// and the first argument have to trade places.
			var path = Compile(@"public class X { public string N(A a, string y) { return a.name + y; } public string N1(A a) { return a.name; } public string N3(A a, string y, string z) { return a.name + y + z; } }
public class A { public string name = ""a""; public string M(X x, string y) { return ""old""; } public string M1(X x) { return ""old""; } public string M3(X x, string y, string z) { return ""old""; } }
public static class Script { public static string Run() { return new A().M(new X(), ""!"") + new A().M1(new X()) + new A().M3(new X(), ""?"", ""."");  } }");

			Update(path, new ConfigurationProvider { MethodRetargets = new[] {
				new MemberReferenceReplacementConfig("A.M(X, System.String)", "X.N(A, *)"),
				new MemberReferenceReplacementConfig("A.M1(X)", "X.N1(A)"),
				new MemberReferenceReplacementConfig("A.M3(X, System.String, System.String)", "X.N3(A, *, *)") } });

			// Traced: N gives "a" + "!", N1 gives "a", and N3 gives "a" + "?" + ".". Together they
			// make "a!aa?.", and the * entries line up with the string arguments that pass through
			// unchanged.
			Assert.Equal("a!aa?.", Run(path));
		}

		[Fact]
		public void ReplacePropertyGetWithGenericMethod_CallsGetComponent()
		{
			var path = Compile(@"using UnityEngine;
public static class Script { public static object Run() { return new GameObject(""g"").AddComponent<Rigidbody>().rigidbody.mass; } }");

			Update(path, new ConfigurationProvider { PropertiesToReplace = new[] { new PropertyGetReplacementConfig("UnityEngine.Component.rigidbody") } });

			// A value of 1f only comes back if the rewritten getter still finds the Rigidbody that
			// was just added.
			Assert.Equal(1f, Run(path));
			Assert.Contains("UnityEngine.Component::GetComponent<UnityEngine.Rigidbody>()", IL(path));
		}

		[Fact]
		public void CamelCasePropertyName_FixesCallSitesAndPropertyDefinitions()
		{
			// Both builds share the assembly name Lib and differ only in how the property names
			// are cased.
			var oldLib = Compile("public class Vec { public int position { get; set; } public int size { get; set; } }", "Lib", new string[0]);
			var newLib = Compile("public class Vec { public int Position { get; set; } public int Size { get; set; } }", "Lib", new string[0]);
			var path = Compile(@"public class Mine { public int position { get; set; } }
public static class Script { public static object Run() { var v = new Vec(); v.position = 3; v.size = 4; return v.position * v.size; } }", null, new[] { oldLib });
			File.Copy(newLib, Path.Combine(Path.GetDirectoryName(path), "Lib.dll"));

			// "*.position" matches any type, so it also renames the script's own Mine.position
			// definition, while "Vec.size" only applies to Vec.
			Update(path, new ConfigurationProvider { PropertiesToFixCasing = new[] { new PropertyCasing("*.position"), new PropertyCasing("Vec.size") } });

			// The result is 3 * 4, which only comes out if the call sites now reach Position and
			// Size on the new Lib.
			Assert.Equal(12, Run(path));
			Assert.Equal("Position", AssemblyDefinition.ReadAssembly(path).MainModule.GetType("Mine").Properties.Single().Name);
		}

		[Fact]
		public void StringBasedMethodReplacer_BindsResolvableTypesAndSendsTheRestToTheRuntimeHelper()
		{
			var path = Compile(@"using UnityEngine;
public class Mover : Component { }
public static class Script { public static string Run() {
	var go = new GameObject(""g"");
	return go.AddComponent(""Rigidbody"").GetType().Name + go.AddComponent(""Mover"").GetType().Name + (go.AddComponent(""Missing"") == null);
} }");

			// The second argument names the namespace used to resolve the string, so "Rigidbody"
			// binds to UnityEngine.Rigidbody.
			Update(path, new ConfigurationProvider { StringBasedMethodsToReplace = new[] { new StringBasedMethodReplacementConfig("UnityEngine.GameObject.AddComponent(System.String)", "UnityEngine") } });

			// Mover is found in the script's own assembly, while "Missing" cannot be resolved and
			// is sent to the runtime helper, which returns null here and produces "True".
			Assert.Equal("RigidbodyMoverTrue", Run(path));
			var il = IL(path);
			Assert.Contains("AddComponent<UnityEngine.Rigidbody>()", il);
			Assert.Contains("AddComponent<Mover>()", il);
			Assert.Contains("UnityEngineInternal.APIUpdaterRuntimeServices::AddComponent", il);
		}

		[Fact]
		public void MemberReferenceRemover_DropsTheCallAndItsArguments()
		{
			var path = Compile(Api + @"public static class Script { public static int Run() { new Api().Log(""x"", 1); Api.Note(""y""); return Api.calls; } }");

			Update(path, new ConfigurationProvider { MemberReferencesToRemove = new[] { new MemberReferenceRemovalConfig("Api.Log(System.String, System.Int32)"), new MemberReferenceRemovalConfig("Api.Note(System.String)") } });

			// The count stays at 0 only if both calls are gone, including the instance receiver
			// and the argument loads that were pushed for them.
			Assert.Equal(0, Run(path));
			Assert.DoesNotContain("Api::Log", IL(path));
			Assert.DoesNotContain("Api::Note", IL(path));
		}

		[Fact]
		public void ImplicitlyConvertibleMemberTypeChange_ConvertsTheNewTypeAndReportsAssignments()
		{
			var oldLib = Compile("public class Meter { public float Size { get { return 0; } set { } } }", "Lib2", new string[0]);
			var newLib = Compile("public class Meter { public int Size { get { return 21; } set { } } }", "Lib2", new string[0]);
			var path = Compile(@"public static class Script {
	public static object Run() { return new Meter().Size * 2; }
	public static void Set() { new Meter().Size = 1; }
}", null, new[] { oldLib });
			File.Copy(newLib, Path.Combine(Path.GetDirectoryName(path), "Lib2.dll"));
			var listener = new ReplayListener();

			// The pattern matches the float members of Meter, and the new build's int Size is
			// converted back to float where the script reads it.
			Update(path, new ConfigurationProvider { ImplicitlyConvertibleMemberTypesToChange = new[] { new ImplicitlyConvertibleMemberTypeChangeConfig("System.Single Meter.*", typeof(int)) } }, listener: listener);

			// The new getter returns 21, which converts to 21f and doubles to 42f.
			Assert.Equal(42f, Run(path));
			// An int cannot receive the float assignment in Set, so the listener reports it as
			// ignored instead of converting it.
			Assert.Contains(listener.Log, line => line.StartsWith("Assigment to property System.Void Meter::set_Size(System.Single) ignored"));
		}

		[Fact]
		public void MethodSignatureChanger_RemovesParameters()
		{
			var path = Compile(Api + @"public static class Script { public static string Run() { return new Api().M(1, ""x"", 2); } }");

			Update(path, new ConfigurationProvider { MethodSignatureChanges = new[] { new MethodSignatureChangeConfig("Api.M(System.Int32, System.String, System.Int32)", 1) } });

			// After the update the call lands on M(int, int) with the string argument gone, and
			// "new " + 1 + 2 gives "new 12".
			Assert.Equal("new 12", Run(path));
		}

		[Fact]
		public void VerifyMode_RequiresTheUpdateAndCancelsWithoutChangingTheAssembly()
		{
			var path = Compile(Api + @"public static class Script { public static int Run() { return new Api().Old(); } }");
			var before = File.ReadAllBytes(path);

			// The Verify mode is passed in, and the context that comes back is kept so its flags
			// and assembly can be checked.
			var context = Update(path, new ConfigurationProvider { MemberReferencesToReplace = new[] { new MemberReferenceReplacementConfig("Api.Old()", "New") } }, UpdaterMode.Verify);

			Assert.True(context.RequireUpdate);
			Assert.True(context.Cancel);
			// The in-memory assembly still calls Api::Old, so the rewrite was cancelled and not
			// just left unsaved.
			Assert.Contains("Api::Old()", context.Assembly.MainModule.GetType("Script").Methods.Single(m => m.Name == "Run").Body.Instructions.Select(i => i.ToString()).Aggregate((a, b) => a + b));
			Assert.Equal(before, File.ReadAllBytes(path));
		}

		[Fact]
		public void ForceUpdateRound_RunsAnotherRoundWithoutRepeatingTheFirstRoundsRewrites()
		{
			var path = Compile(Api + @"public static class Script { public static int Run() { return new Api().Instance(); } }");
			var listener = new ReplayListener();

			Update(path, new ConfigurationProvider { MemberReferencesToReplace = new[] { new MemberReferenceReplacementConfig("Api.Instance()", "Other.Static") { ForceUpdateRound = true } } }, listener: listener);

			// The MoveToNamespace step is logged once per round, so a count of two means the
			// forced rule caused a second round.
			Assert.Equal(2, listener.Log.Count(line => line == "Applying step AssemblyUpdater.Steps.MoveToNamespace"));
			Assert.Equal(4, Run(path));

			path = Compile(Api + @"public static class Script { public static int Run() { return new Api().Instance() + new Api().Old(); } }");
			listener = new ReplayListener();
			Update(path, new ConfigurationProvider { MemberReferencesToReplace = new[] { new MemberReferenceReplacementConfig("Api.Instance()", "Other.Static") { ForceUpdateRound = true }, new MemberReferenceReplacementConfig("Api.Old()", "New") } }, listener: listener);
			Assert.Equal(2, listener.Log.Count(line => line == "Applying step AssemblyUpdater.Steps.MoveToNamespace"));
			// Other.Static gives 4 and New gives 1, so 5 means both call sites hold their rewrites
			// after two rounds when a non-forcing rule sits beside the forcing one.
			Assert.Equal(5, Run(path));
		}
}
}
