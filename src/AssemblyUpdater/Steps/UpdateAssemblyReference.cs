namespace AssemblyUpdater.Steps
{
	// A step that AssemblyUpdaterPipeline keeps last when it is added.
	public class UpdateAssemblyReference : AssemblyUpdaterStepBase
	{
	}
}
