/*
 * Checks the text form of member and type specs, how they match, and the replacement configuration
 * built from the engine assembly's attributes on top of a base provider.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Xunit;
using static APIUpdater.Framework.Configuration.ReferenceParser;

namespace AssemblyUpdater.Tests
{
	public class ConfigurationTests
	{
		[Fact]
		public void MemberSpecs_ParseEveryPartAndPrintBackTheSameText()
		{
			var spec = ParseMember("[mscorlib] System.Int32[] [UnityEngine] UnityEngine.Foo.Bar<T, U>(System.String, *)");
			Assert.Equal("mscorlib", spec.ElementType.DefiningAssembly);
			Assert.True(spec.ElementType.IsArray);
			Assert.Equal("UnityEngine", spec.DeclaringType.DefiningAssembly);
			Assert.Equal("UnityEngine.Foo", spec.DeclaringType.FullyQualifiedName);
			Assert.Equal("Bar", spec.MemberName);
			Assert.Equal(new[] { "T", "U" }, spec.GenericArguments);
			Assert.Equal(new[] { "System.String", "*" }, spec.ParameterTypes);
			// Print, reparse and print again must agree, so ToString has to write every part in
			// the form the parser reads.
			Assert.Equal(spec.ToString(), ParseMember(spec.ToString()).ToString());

			var bareName = ParseMember("NewName");
			Assert.Equal("NewName", bareName.MemberName);
			// A bare name parses with a wildcard element type and no parameter list, so it is not
			// a method spec.
			Assert.True(bareName.ElementType.IsWildcard());
			Assert.True(bareName.HasSameParameterListAsOriginal());
			Assert.True(new MemberReferenceReplacementConfig("Foo.Old()", "NewName").IsSimpleNameReplacement());
		}

		[Fact]
		public void Specs_MatchWithWildcardsOrAbsentPartsOnEitherSide()
		{
			var call = ParseMember("[mscorlib] System.Void [Engine] Ns.Foo.Bar(System.Int32, System.String)");
			Assert.True(ParseMember("Ns.Foo.Bar(System.Int32, System.String)").Matches(call));
			Assert.True(ParseMember("Foo.Bar(*, System.String)").Matches(call));
			Assert.True(ParseMember("[*] *.*").Matches(call));
			// Without a parameter list the pattern is no method spec, so parameters are not
			// compared.
			Assert.True(ParseMember("Ns.Foo.Bar").Matches(call));
			Assert.False(ParseMember("Ns.Foo.Bar(System.Int32)").Matches(call));
			// Fails on array-ness alone; the plain type check passes, as the Ns.Foo[] case below
			// shows.
			Assert.False(ParseMember("Ns.Foo.Bar(System.Int32[], System.String)").Matches(call));
			// The given element type Int32 differs from the call's Void.
			Assert.False(ParseMember("System.Int32 Ns.Foo.Bar").Matches(call));
			Assert.False(ParseMember("[Other] Ns.Foo.Bar").Matches(call));
			Assert.False(ParseMember("Ns.Foo.Baz").Matches(call));
			// The other side's name is the wildcard and the receiver is not a method, so Bar
			// matches Ns.Foo.*. Its wildcard element type accepts Single.
			Assert.True(new MemberReferenceSpec(call.DeclaringType, "Bar", TypeReferenceSpec.Wildcard, false).Matches(ParseMember("System.Single Ns.Foo.*")));

			Assert.True(ParseType("Ns.Foo").Matches(ParseType("[Engine] Ns.Foo[]")));
			Assert.False(ParseType("Other.Foo").Matches(ParseType("Ns.Foo")));
		}

		[Fact]
		public void ComputeConfigurationProvider_ReadsUpgradableAndMovedFromAttributes()
		{
			var baseProvider = new ConfigurationProvider { MemberReferencesToReplace = new[] { new MemberReferenceReplacementConfig("Foo.Old()", "New") } };

			var provider = new[] { Fixture.Engine }.ComputeConfigurationProvider(baseProvider);

			// Each attribute-driven entry prints with its defining assembly, and the base entry
			// stays first in the member list.
			Assert.Equal(new[] { "[UnityEngine] UnityEngine.GUIText -> [UnityEngine] UnityEngine.UI.Text" }, provider.TypesToReplace.Select(c => c.ToString()));
			Assert.Equal(new[] { "UnityEngine.Experimental.Tilemap -> UnityEngine" }, provider.MoveToNamespace.Select(c => c.ToString()));
			Assert.Equal(new[] {
				"Foo.Old() -> New",
				"[mscorlib] System.Void [UnityEngine] UnityEngine.Rigidbody.ApplyForce(System.Single) -> AddForce",
				"[mscorlib] System.Single [UnityEngine] UnityEngine.Rigidbody.weight -> mass",
				"[mscorlib] System.Single [UnityEngine] UnityEngine.Rigidbody.drag -> linearDamping" }, provider.MemberReferencesToReplace.Select(c => c.ToString()));
		}
	}
}
