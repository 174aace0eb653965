/*
 * Runs a fixed, ordered list of update steps over one assembly context, repeating whole rounds
 * until no step asks for another pass. Each round applies every step in order and stops early when
 * a step sets Cancel. A round that finishes calls PostProcess on the steps that support it. Add
 * keeps an UpdateAssemblyReference step last when one already sits at the end of the list.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;

namespace AssemblyUpdater.Core
{
	public class AssemblyUpdaterPipeline
	{
		private IList<IAssemblyUpdaterStep> steps = new List<IAssemblyUpdaterStep>();

		/// <summary>
		/// Registration order is execution order within a round.
		/// </summary>
		public AssemblyUpdaterPipeline()
		{
			Add(new MoveToNamespace());
			Add(new MemberReferenceReplacer());
			Add(new MethodRetargeter());
			Add(new ReplacePropertyGetWithGenericMethod());
			Add(new CamelCasePropertyName());
			Add(new StringBasedMethodReplacer());
			Add(new TypeReferenceUpdater());
			Add(new MemberReferenceRemover());
			Add(new ImplicitlyConvertibleMemberTypeChange());
			Add(new MethodSignatureChanger());
		}

		public void Run(AssemblyUpdaterContext context)
		{
			do
			{
				// Cleared before each round so that only steps applied in this round can request
				// the next one.
				context.RequiresAnotherPass = false;
				RunUpdateRound(context);
			} while (context.RequiresAnotherPass);
		}

		private void RunUpdateRound(AssemblyUpdaterContext context)
		{
			foreach (var step in Steps)
			{
				context.Listener.Log(LogLevel.Verbose, "Applying step {0}", step);
				step.Apply(context);
				if (context.Cancel)
				{
					context.Listener.Log(LogLevel.Info, "Processing cancelled by {0}", step);
					// Returning here also skips the PostProcess calls for this round.
					return;
				}
			}

			foreach (var step in Steps.OfType<IPostProcessAssemblyUpdaterStep>())
			{
				step.PostProcess();
			}
		}

		public IEnumerable<IAssemblyUpdaterStep> Steps => this.steps;

		public AssemblyUpdaterPipeline Add(IAssemblyUpdaterStep step)
		{
			var insertIndex = FixInsertionIndex(step);
			this.steps.Insert(insertIndex, step);
			return this;
		}

		public void Reset()
		{
			// Removes the default steps added by the constructor as well.
			this.steps.Clear();
		}

		private int FixInsertionIndex(IAssemblyUpdaterStep step)
		{
			// Ensure that the UpdateAssemblyReference step stays the last step
			if (steps.Count == 0) return 0;

			var newStepIndex = steps.Count;
			var lastValidIndex = steps.Count - 1;
			// Example: with [A, UpdateAssemblyReference], adding B gives newStepIndex 2 >
			// lastValidIndex 1, so B is inserted at 1 and the list becomes [A, B,
			// UpdateAssemblyReference].
			return WouldMoveStepFromLastIntoMiddleOfPipeline<UpdateAssemblyReference>(lastValidIndex, newStepIndex)
				? lastValidIndex
				: newStepIndex;
		}

		private bool WouldMoveStepFromLastIntoMiddleOfPipeline<T>(int lastValidIndex, int index)
		{
			return steps[lastValidIndex] is T && index > lastValidIndex;
		}
	}
}
