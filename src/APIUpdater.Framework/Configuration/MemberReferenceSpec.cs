/*
 * Describes a member reference by element type, declaring type, name, generic arguments and, for
 * methods, parameter types, and matches one such description against another. Matches skips any
 * part that is a wildcard name or a null type on the receiving side, and it compares parameters
 * only when both sides are methods. ToString prints the text form the parser reads, so a spec
 * round-trips.
 */
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
	// [ElementType ]DeclaringType.Member[<T,...>][(ParamType, ...)]
	public class MemberReferenceSpec
	{
		public enum ReferenceSubcomponent
		{
			Name
		}

		public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType, bool isMethod, string[] parameterTypes = null)
		{
			DeclaringType = declaringType;
			MemberName = memberName;
			ElementType = elementType;
			IsMethod = isMethod;
			// A null list becomes empty, so a parameterless method prints "()".
			ParameterTypes = parameterTypes ?? new string[0];
			GenericArguments = new List<string>();
		}

		public TypeReferenceSpec DeclaringType { get; }
		public string MemberName { get; }
		public TypeReferenceSpec ElementType { get; }
		public bool IsMethod { get; }
		public IEnumerable<string> ParameterTypes { get; }
		public IList<string> GenericArguments { get; set; }
		public bool HasGenericArguments => GenericArguments.Count > 0;

		public bool HasSameParameterListAsOriginal()
		{
			// True only for non-method specs: a spec without a parameter list leaves the original
			// parameters alone.
			return !IsMethod;
		}

		public bool IsWildcard(ReferenceSubcomponent subcomponent)
		{
			return MemberName == TypeReferenceSpec.WildcardText;
		}

		public bool Matches(MemberReferenceSpec other)
		{
			if (!IsWildcard(ReferenceSubcomponent.Name) && !other.IsWildcard(ReferenceSubcomponent.Name) && MemberName != other.MemberName)
				return false;

			if (DeclaringType != null && !DeclaringType.Matches(other.DeclaringType))
				return false;

			if (ElementType != null && !ElementType.Matches(other.ElementType))
				return false;

			// Arity counts only when both sides list generic arguments.
			if (HasGenericArguments && other.HasGenericArguments && GenericArguments.Count != other.GenericArguments.Count)
				return false;

			if (!IsMethod || !other.IsMethod)
				return true;

			var parameters = ParameterTypes.Select(ReferenceParser.ParseType).ToArray();
			var otherParameters = other.ParameterTypes.Select(ReferenceParser.ParseType).ToArray();
			// Parameters pair by position. Type matching ignores arrays, so array-ness is checked
			// here unless one side is a wildcard; Int32[] therefore fails against Int32.
			return parameters.Length == otherParameters.Length && parameters.Zip(otherParameters, (p, o) => p.Matches(o) && (p.IsArray == o.IsArray || p.IsWildcard() || o.IsWildcard())).All(m => m);
		}

		public override string ToString()
		{
			var declaringType = DeclaringType == null || string.IsNullOrEmpty(DeclaringType.EntityName) ? "" : DeclaringType + ".";
			return (ElementType == null || ElementType.IsWildcard() ? "" : ElementType + " ") + declaringType + MemberName
			       + (HasGenericArguments ? "<" + string.Join(",", GenericArguments) + ">" : "")
			       + (IsMethod ? "(" + string.Join(", ", ParameterTypes) + ")" : "");
		}
	}
}
