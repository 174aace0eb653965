/*
 * Runs deferred actions that derived steps queue through PostProcessors, in the order they were
 * added, then empties the queue so each runs once.
 */
using System;
using System.Collections.Generic;

namespace AssemblyUpdater.Steps
{
    public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
    {
        IList<Action> postProcessors = new List<Action>();

        public PostProcessAssemblyUpdaterStepBase()
        {}

        public void PostProcess()
        {
            foreach(var action in PostProcessors)
                action();
            // If an action throws, this is skipped and the whole list stays queued.
            postProcessors.Clear();
        }

        protected IList<Action> PostProcessors { get { return postProcessors; } }
    }
}
