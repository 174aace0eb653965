/*
 * Base for steps that walk an assembly with the Cecil visitor and edit it through the shared
 * context. Apply stores the context before the walk, so the overridden Visit methods and the
 * helpers here only work once Apply has run.
 */
using System;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Unity.Cecil.Visitor;
using Extensions = Unity.Cecil.Visitor.Extensions;

namespace AssemblyUpdater.Steps
{
	public class AssemblyUpdaterStepBase : Unity.Cecil.Visitor.Visitor, IAssemblyUpdaterStep
	{
		protected AssemblyUpdaterContext updateContext;

		public virtual void Apply(AssemblyUpdaterContext context)
		{
			updateContext = context;
			updateContext.Assembly.Accept(this);
		}

		/// <summary>
		/// Always marks the context as needing an update. In Apply mode it runs the edit and can
		/// only raise RequiresAnotherPass, never clear it. Otherwise the edit is skipped and Cancel
		/// stops the round.
		/// </summary>
		protected void ApplyUpdateIfNotInVerifyMode(Action action, bool requiresAnotherPass = false)
		{
			updateContext.RequireUpdate = true;
			if (updateContext.Mode == UpdaterMode.Apply)
			{
				action();
				updateContext.RequiresAnotherPass |= requiresAnotherPass;
			}
			else
				updateContext.Cancel = true;
		}

		protected IMetadataScope ResolveResolvingScope(TypeReferenceSpec target, IMetadataScope sourceScope)
		{
			// Without a defining assembly, or with a wildcard scope, the reference keeps resolving
			// where it came from.
			if (!target.HasDefiningAssembly || target.IsWildcard(TypeReferenceSpec.TypeSubcomponent.DeclaringScope))
				return sourceScope;

			var targetAssembly = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(target.DefiningAssembly);
			// An unresolved assembly is logged, cancels the round and falls back to the source
			// scope.
			if (targetAssembly == null)
			{
				updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error, "Could not resolve assembly '{0}' referenced in configuration: {1}", target.DefiningAssembly, target);
				updateContext.Cancel = true;
				return sourceScope;
			}

			return targetAssembly.MainModule;
		}

		protected TypeSystem TypeSystem
		{
			get { return updateContext.Assembly.MainModule.TypeSystem; }
		}
	}
}
