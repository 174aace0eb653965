/*
 * Config entries for each kind of rewrite. Each holds a source spec parsed in its constructor, so
 * malformed text fails when the entry is built, plus the target data for its kind.
 * ForceUpdateRound is a flag every entry exposes, false by default, which TypeReferenceUpdater
 * passes along with each update it applies. The ToString overrides print "source -> target" forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
	public interface IUpdateStepConfig
	{
		bool ForceUpdateRound { get; }
	}

	public abstract class UpdateStepConfig<TSource> : IUpdateStepConfig
	{
		protected UpdateStepConfig(TSource source)
		{
			Source = source;
		}

		public TSource Source { get; }
		public bool ForceUpdateRound { get; set; }

		public override string ToString()
		{
			return Source.ToString();
		}
	}

	public class MemberReferenceReplacementConfig : UpdateStepConfig<MemberReferenceSpec>
	{
		public MemberReferenceReplacementConfig(string source, string target) : base(ReferenceParser.ParseMember(source))
		{
			Target = ReferenceParser.ParseMember(target);
		}

		public MemberReferenceSpec Target { get; }

		/// <summary>
		/// True when the target names no declaring type. "linearDamping" parses to a declaring type
		/// with a null name, so this returns true, while "UnityEngine.Rigidbody.linearDamping"
		/// returns false.
		/// </summary>
		public bool IsSimpleNameReplacement()
		{
			return string.IsNullOrEmpty(Target.DeclaringType.EntityName);
		}

		/// <summary>
		/// The first TypesToReplace entry whose source matches the member's declaring type wins.
		/// For example, a member declared on GUIText yields the configured UnityEngine.UI.Text
		/// spec; with no match, the declaring type is returned unchanged.
		/// </summary>
		public TypeReferenceSpec UpdatedSourceTypeReference(IConfigurationProvider configuration)
		{
			var replacement = configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(Source.DeclaringType));
			return replacement == null ? Source.DeclaringType : replacement.Target;
		}

		public override string ToString()
		{
			return Source + " -> " + Target;
		}
	}

	public class PropertyCasing : UpdateStepConfig<MemberReferenceSpec>
	{
		public PropertyCasing(string source) : base(ReferenceParser.ParseMember(source))
		{
		}
	}

	public class PropertyGetReplacementConfig : UpdateStepConfig<MemberReferenceSpec>
	{
		public PropertyGetReplacementConfig(string source) : base(ReferenceParser.ParseMember(source))
		{
		}
	}

	public class TypeReplacementConfig : UpdateStepConfig<TypeReferenceSpec>
	{
		public TypeReplacementConfig(string source, string target) : base(ReferenceParser.ParseType(source))
		{
			Target = ReferenceParser.ParseType(target);
		}

		public TypeReferenceSpec Target { get; }

		public override string ToString()
		{
			return Source + " -> " + Target;
		}
	}

	public class MoveToNamespaceConfig : UpdateStepConfig<TypeReferenceSpec>
	{
		/// <summary>
		/// Only the source is parsed: "UnityEngine.Experimental.Tilemap" gives namespace
		/// "UnityEngine.Experimental" and name "Tilemap", while the target namespace is kept as
		/// given.
		/// </summary>
		public MoveToNamespaceConfig(string source, string targetNamespace) : base(ReferenceParser.ParseType(source))
		{
			Target = targetNamespace;
		}

		public string Target { get; }

		public override string ToString()
		{
			return Source + " -> " + Target;
		}
	}

	public class StringBasedMethodReplacementConfig : UpdateStepConfig<MemberReferenceSpec>
	{
		public StringBasedMethodReplacementConfig(string source, string targetNamespace) : base(ReferenceParser.ParseMember(source))
		{
			TargetNamespace = targetNamespace;
		}

		public string TargetNamespace { get; }
	}

	public class MemberReferenceRemovalConfig : UpdateStepConfig<MemberReferenceSpec>
	{
		public MemberReferenceRemovalConfig(string source) : base(ReferenceParser.ParseMember(source))
		{
		}
	}

	public class MethodSignatureChangeConfig : UpdateStepConfig<MemberReferenceSpec>
	{
		/// <summary>
		/// Called with no indices, Removals is an empty array and ToString ends in "removing
		/// parameters ".
		/// </summary>
		public MethodSignatureChangeConfig(string source, params int[] removals) : base(ReferenceParser.ParseMember(source))
		{
			Removals = removals;
		}

		public IEnumerable<int> Removals { get; }

		public override string ToString()
		{
			return Source + " removing parameters " + string.Join(", ", Removals);
		}
	}

	public class ImplicitlyConvertibleMemberTypeChangeConfig : UpdateStepConfig<MemberReferenceSpec>
	{
		public ImplicitlyConvertibleMemberTypeChangeConfig(string source, Type targetType) : base(ReferenceParser.ParseMember(source))
		{
			TargetType = targetType;
		}

		public Type TargetType { get; }

		public override string ToString()
		{
			return Source + " -> " + TargetType.FullName;
		}
	}
}
