/*
 * Declares the rule lists that drive the updater, one per kind of rewrite, and a concrete provider
 * whose lists all start empty, so a provider with nothing configured enumerates as empty rather
 * than null. ComputeConfigurationProvider fills one of these from a base provider and API
 * assemblies.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
	/// <summary>
	/// ScriptUpdater is the only member and, being 0, is the Target of a new ConfigurationProvider.
	/// </summary>
	public enum APIUpdaterType
	{
		ScriptUpdater
	}

	/// <summary>
	/// Only Target can be set through the interface; the lists are read-only here and are replaced
	/// through ConfigurationProvider's setters.
	/// </summary>
	public interface IConfigurationProvider
	{
		APIUpdaterType Target { get; set; }
		IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; }
		IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; }
		IEnumerable<TypeReplacementConfig> TypesToReplace { get; }
		IEnumerable<MoveToNamespaceConfig> MoveToNamespace { get; }
		IEnumerable<PropertyGetReplacementConfig> PropertiesToReplace { get; }
		IEnumerable<PropertyCasing> PropertiesToFixCasing { get; }
		IEnumerable<StringBasedMethodReplacementConfig> StringBasedMethodsToReplace { get; }
		IEnumerable<MemberReferenceRemovalConfig> MemberReferencesToRemove { get; }
		IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; }
		IEnumerable<ImplicitlyConvertibleMemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; }
	}

	public class ConfigurationProvider : IConfigurationProvider
	{
		public APIUpdaterType Target { get; set; }
		public IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; set; } = new List<MemberReferenceReplacementConfig>();
		public IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; set; } = new List<MemberReferenceReplacementConfig>();
		public IEnumerable<TypeReplacementConfig> TypesToReplace { get; set; } = new List<TypeReplacementConfig>();
		public IEnumerable<MoveToNamespaceConfig> MoveToNamespace { get; set; } = new List<MoveToNamespaceConfig>();
		public IEnumerable<PropertyGetReplacementConfig> PropertiesToReplace { get; set; } = new List<PropertyGetReplacementConfig>();
		public IEnumerable<PropertyCasing> PropertiesToFixCasing { get; set; } = new List<PropertyCasing>();
		public IEnumerable<StringBasedMethodReplacementConfig> StringBasedMethodsToReplace { get; set; } = new List<StringBasedMethodReplacementConfig>();
		public IEnumerable<MemberReferenceRemovalConfig> MemberReferencesToRemove { get; set; } = new List<MemberReferenceRemovalConfig>();
		public IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; set; } = new List<MethodSignatureChangeConfig>();
		public IEnumerable<ImplicitlyConvertibleMemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; set; } = new List<ImplicitlyConvertibleMemberTypeChangeConfig>();
	}

	public static class DefaultConfiguration
	{
		/// <summary>
		/// The property is expression-bodied, so each read builds a new empty provider and changes
		/// made to one never reach the next.
		/// </summary>
		public static IConfigurationProvider Provider => new ConfigurationProvider();
	}

	public static class ScriptUpdatingConstants
	{
		/// <summary>
		/// Names UnityEngineInternal.APIUpdaterRuntimeServices as strings, the static class whose
		/// AddComponent adds a component by type name and writes to the error stream when none is
		/// found.
		/// </summary>
		public static readonly (string Namespace, string Name) RuntimeHelperClass = ("UnityEngineInternal", "APIUpdaterRuntimeServices");
	}
}
