/*
 * Describes a type by assembly, namespace, name and array flag, built by ReferenceParser from text
 * or by CecilExtensions from Cecil references, and compares two such descriptions leniently.
 * ToString writes text that ParseType reads back, which ConfigurationFromAssemblies relies on when
 * it turns definitions into config entries.
 */
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
	// [Assembly] Namespace.Name[]: "[*]" stands for any assembly, "*" for any type.
	public class TypeReferenceSpec
	{
		public enum TypeSubcomponent
		{
			DeclaringScope,
			Name
		}

		public const string WildcardText = "*";

		public static TypeReferenceSpec Wildcard => new TypeReferenceSpec(null, null, WildcardText);

		public TypeReferenceSpec(string definingAssembly, string @namespace, string entityName)
		{
			DefiningAssembly = definingAssembly;
			Namespace = @namespace;
			EntityName = entityName;
		}

		public TypeReferenceSpec(TypeReferenceSpec other) : this(other.DefiningAssembly, other.Namespace, other.EntityName)
		{
			IsArray = other.IsArray;
		}

		public string DefiningAssembly { get; }
		public bool HasDefiningAssembly => !string.IsNullOrEmpty(DefiningAssembly);
		public string Namespace { get; }
		public string EntityName { get; }
		/// <summary>
		/// Only MakeArray sets this; the copy constructor carries it over.
		/// </summary>
		public bool IsArray { get; private set; }

		public string FullyQualifiedName => string.IsNullOrEmpty(Namespace) ? EntityName : Namespace + "." + EntityName;

		public TypeReferenceSpec MakeArray()
		{
			return new TypeReferenceSpec(this) { IsArray = true };
		}

		public bool IsWildcard()
		{
			return IsWildcard(TypeSubcomponent.Name);
		}

		public bool IsWildcard(TypeSubcomponent subcomponent)
		{
			return (subcomponent == TypeSubcomponent.DeclaringScope ? DefiningAssembly : EntityName) == WildcardText;
		}

		/// <summary>
		/// Parts that are null or "*" match anything. Assemblies are compared only when both are
		/// given and neither is "[*]", namespaces only when both are non-null, and IsArray never.
		/// So "Rigidbody" matches "[UnityEngine] UnityEngine.Rigidbody", but "[A] N.T" does not
		/// match "[B] N.T".
		/// </summary>
		public bool Matches(TypeReferenceSpec other)
		{
			if (other == null || IsWildcard() || other.IsWildcard() || EntityName == null || other.EntityName == null)
				return true;

			if (HasDefiningAssembly && other.HasDefiningAssembly && !IsWildcard(TypeSubcomponent.DeclaringScope)
			    && !other.IsWildcard(TypeSubcomponent.DeclaringScope) && DefiningAssembly != other.DefiningAssembly)
				return false;

			return EntityName == other.EntityName && (Namespace == null || other.Namespace == null || Namespace == other.Namespace);
		}

		public TypeReference AsTypeReference(ModuleDefinition module, IMetadataScope scope)
		{
			return new TypeReference(Namespace ?? string.Empty, EntityName, module, scope);
		}

		public override string ToString()
		{
			return (HasDefiningAssembly ? "[" + DefiningAssembly + "] " : "") + FullyQualifiedName + (IsArray ? "[]" : "");
		}
	}
}
