/*
 * Extends a base configuration with entries read from the metadata of API assemblies. A type in a
 * main module gives a type replacement when its Obsolete message carries "(UnityUpgradable)"
 * followed by "->", and a namespace move when it has a MovedFrom attribute. Its methods,
 * properties and fields give member replacements by the same marker rule. All other lists are the
 * base provider's own instances, assigned rather than copied, and no entry is checked for
 * duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
	public static class ConfigurationFromAssemblies
	{
		const string UpgradableMarker = "(UnityUpgradable)";

		// The base provider's entries, plus what the API assemblies declare with [Obsolete("... (UnityUpgradable) -> <spec>")] and [MovedFrom("Old.Namespace")].
		public static IConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblyPaths, IConfigurationProvider baseProvider)
		{
			// Fresh lists keep the base provider unchanged. Base entries stay first, so
			// first-match lookups such as TypeReferenceUpdater's prefer them over entries read
			// from assemblies.
			var members = baseProvider.MemberReferencesToReplace.ToList();
			var types = baseProvider.TypesToReplace.ToList();
			var moves = baseProvider.MoveToNamespace.ToList();

			foreach (var type in assemblyPaths.SelectMany(path => AssemblyDefinition.ReadAssembly(path).MainModule.GetTypes()))
			{
				var typeTarget = UpgradableTarget(type);
				if (typeTarget != null)
					types.Add(new TypeReplacementConfig(type.AsReferenceSpec().ToString(), typeTarget));

				// The attribute is matched by short name, so any namespace counts. For example,
				// Tilemap with MovedFrom("UnityEngine.Experimental") gives
				// "UnityEngine.Experimental.Tilemap" moving to "UnityEngine".
				var movedFrom = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == "MovedFromAttribute");
				var oldNamespace = movedFrom?.ConstructorArguments.Select(a => a.Value).OfType<string>().FirstOrDefault();
				if (oldNamespace != null)
					moves.Add(new MoveToNamespaceConfig(oldNamespace + "." + type.Name, type.Namespace));

				foreach (var member in type.Methods.Cast<IMemberDefinition>().Concat(type.Properties).Concat(type.Fields))
				{
					var target = UpgradableTarget(member);
					if (target != null)
						members.Add(new MemberReferenceReplacementConfig(SpecOf(member).ToString(), target));
				}
			}

			return new ConfigurationProvider
			{
				Target = baseProvider.Target,
				MemberReferencesToReplace = members,
				MethodRetargets = baseProvider.MethodRetargets,
				TypesToReplace = types,
				MoveToNamespace = moves,
				PropertiesToReplace = baseProvider.PropertiesToReplace,
				PropertiesToFixCasing = baseProvider.PropertiesToFixCasing,
				StringBasedMethodsToReplace = baseProvider.StringBasedMethodsToReplace,
				MemberReferencesToRemove = baseProvider.MemberReferencesToRemove,
				MethodSignatureChanges = baseProvider.MethodSignatureChanges,
				ImplicitlyConvertibleMemberTypesToChange = baseProvider.ImplicitlyConvertibleMemberTypesToChange
			};
		}

		static MemberReferenceSpec SpecOf(IMemberDefinition member)
		{
			var method = member as MethodDefinition;
			var property = member as PropertyDefinition;
			return method != null ? method.AsReferenceSpec() : property != null ? property.AsReferenceSpec() : ((FieldDefinition)member).AsReferenceSpec();
		}

		/// <summary>
		/// Only the first string argument of an Obsolete attribute is read, and "-&gt;" is searched
		/// from the marker onward. "Use mass (UnityUpgradable) -&gt; mass" gives "mass", while a
		/// message with the marker but no arrow, such as AddComponent(string)'s, gives null and so
		/// no entry.
		/// </summary>
		static string UpgradableTarget(ICustomAttributeProvider member)
		{
			var message = member.CustomAttributes.Where(a => a.AttributeType.FullName == "System.ObsoleteAttribute")
				.SelectMany(a => a.ConstructorArguments).Select(a => a.Value).OfType<string>().FirstOrDefault();
			var marker = message?.IndexOf(UpgradableMarker) ?? -1;
			var arrow = marker < 0 ? -1 : message.IndexOf("->", marker);
			return arrow < 0 ? null : message.Substring(arrow + 2).Trim();
		}
	}
}
