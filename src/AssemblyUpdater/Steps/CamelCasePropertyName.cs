/*
 * Renames configured properties by upper-casing their first letter, both on property definitions
 * and on accessor calls inside method bodies. Each visit looks up the single matching
 * PropertiesToFixCasing entry by declaring type and name. The rename goes through
 * ApplyUpdateIfNotInVerifyMode, so verify mode only reports that an update is needed.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class CamelCasePropertyName : AssemblyUpdaterStepBase
	{
		protected override void Visit(MethodReference methodReference, Context context)
		{
			var inst = context.Data as Instruction;
			// Only references used as an instruction operand are rewritten. The operand is swapped
			// for a renamed clone of the reference.
			if (inst == null) return;

			var name = methodReference.ExtractPropertyName();
			if (name == null) return;

			var config = MatchingConfigurationFor(methodReference.DeclaringType, name);
			if (config == null) return;

			if (!(config.Source.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.Name) ||
			      name == config.Source.MemberName))
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var fixedName = methodReference.FixMethodName(ToCamelCase(name));
				inst.Operand = methodReference.CloneWithName(fixedName);
			}, config.ForceUpdateRound);
		}

		protected override void Visit(PropertyDefinition propertyDefinition, Context context)
		{
			base.Visit(propertyDefinition, context);

			var config = MatchingConfigurationFor(propertyDefinition.DeclaringType, propertyDefinition.Name);
			if (config == null) return;

			var propertyRef = config.Source;
			// Unlike the accessor path, a definition is renamed only when its name equals the
			// configured member name exactly.
			if (propertyDefinition.Name != propertyRef.MemberName) return;
			
			if (IsVirtual(propertyDefinition.GetMethod) || IsVirtual(propertyDefinition.SetMethod))
			{
				// A virtual accessor throws rather than cancelling, so the exception propagates
				// out of the pipeline run.
				throw new System.NotImplementedException("Virtual properties are not supported. " + propertyDefinition.FullName);
			}

			ApplyUpdateIfNotInVerifyMode(() => { propertyDefinition.Name = ToCamelCase(propertyRef.MemberName); }, config.ForceUpdateRound);
		}

		private PropertyCasing MatchingConfigurationFor(TypeReference declaringType, string name)
		{
			var other = declaringType.AsReferenceSpec();
			// SingleOrDefault throws when two entries match the same type and name.
			return updateContext.Configuration.PropertiesToFixCasing.Where(c => c.Source.DeclaringType.Matches(other) && (c.Source.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.Name) || c.Source.MemberName == name)).SingleOrDefault();
		}

		private static bool IsVirtual(MethodDefinition methodDefinition)
		{
			return methodDefinition != null && methodDefinition.IsVirtual;
		}

		string ToCamelCase(string name)
		{
			// For example "position" becomes "Position"; an empty name throws on name[0].
			return char.ToUpperInvariant(name[0]) + name.Substring(1);
		}
	}
}
