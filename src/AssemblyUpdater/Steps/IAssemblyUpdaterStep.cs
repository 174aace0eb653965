/*
 * Defines a pipeline step that acts on an update context, and a variant with an extra
 * post-processing hook.
 */
using AssemblyUpdater.Core;

namespace AssemblyUpdater.Steps
{
	public interface IAssemblyUpdaterStep
	{
		void Apply(AssemblyUpdaterContext context);
	}

	public interface IPostProcessAssemblyUpdaterStep : IAssemblyUpdaterStep
	{
		void PostProcess();
	}
}
