/*
 * Apply and Verify, the two modes of an assembly updater run.
 */
namespace AssemblyUpdater.Core
{
	public enum UpdaterMode
	{
		Apply,
		Verify
	}
}
