/*
 * Repoints each visited type reference that matches a TypesToReplace entry to the first such
 * entry's resolved target, editing the reference in place. Definitions and type specifications
 * such as arrays and generic instances are skipped. An unresolvable target is logged as an error
 * and sets Cancel on the update context.
 */
using System.Linq;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class TypeReferenceUpdater : AssemblyUpdaterStepBase
	{
		protected override void Visit(TypeReference typeReference, Context context)
		{
			base.Visit(typeReference, context);
			if (typeReference.IsDefinition || typeReference is TypeSpecification) return;

			var other = typeReference.AsReferenceSpec();
			var config = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(other));
			if (config == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var module = updateContext.Assembly.MainModule;
				var targetType = config.Target.AsTypeReference(module, ResolveResolvingScope(config.Target, typeReference.Scope)).Resolve();
				if (targetType == null)
				{
					updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}'", config.Target);
					updateContext.Cancel = true;
					return;
				}

				var target = module.ImportReference(targetType);
				// Overwriting the existing reference changes every use that holds it; IsValueType
				// is copied too.
				typeReference.Namespace = target.Namespace;
				typeReference.Name = target.Name;
				typeReference.Scope = target.Scope;
				typeReference.IsValueType = target.IsValueType;
			}, config.ForceUpdateRound);
		}
	}
}
