/*
 * Rewrites calls that the configuration retargets to a different method. The MethodRetargets list
 * feeds the base class's matching, and for each match ApplyReplacement queues a post-processing
 * action instead of editing the IL immediately. When that action runs, an instance call that is
 * retargeted to an instance method is rebuilt. Its arguments and original receiver are popped into
 * locals and pushed back in a new order, and then the call operand is swapped. Calls that do not
 * meet that condition are left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MethodRetargeter : MemberReferenceReplacer
    {
        public MethodRetargeter() { }

        /// <summary>
        /// Supplies the retarget entries that the base class matches call sites against.
        /// </summary>
        protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates { get { return updateContext.Configuration.MethodRetargets; } }

        protected override void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
        {
            PostProcessors.Add(() =>
            {
                var body = MethodBodyFrom(context);
                var replacementDef = replacement.Resolve();

                // only instance calls retargeted to instance methods are rewritten: the call target and arguments are reordered on the stack
                if (methodReference.HasThis && !replacementDef.IsStatic)
                {
                    var il = body.GetILProcessor();
                    var arguments = PopArgumentsFromStack(methodReference, inst, il);
                    var newTarget = PopCallTargetReferenceFromStack(methodReference, inst, il);

                    // The element last in the list from PopArgumentsFromStack is pushed first, so
                    // it becomes the receiver of the replacement call.
                    il.InsertBefore(inst, il.Create(OpCodes.Ldloc, arguments.Last()));
                    // The original receiver follows the new receiver and becomes the first
                    // ordinary argument.
                    il.InsertBefore(inst, il.Create(OpCodes.Ldloc, newTarget));
                    // The remaining argument locals are pushed in reverse list order after the
                    // original receiver.
                    foreach (var argument in arguments.Take(arguments.Count - 1).Reverse())
                        il.InsertBefore(inst, il.Create(OpCodes.Ldloc, argument));

                    // The replacement may live in another module, so it is imported into the
                    // updated assembly before it becomes the call operand.
                    inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                }
            });
        }

        /// <summary>
        /// Stores the original receiver in a local typed as the old method's declaring type.
        /// </summary>
        static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
        {
            return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
        }
    }
}
