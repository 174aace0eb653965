/*
 * Drops configured parameters from matching method calls. The IL at each call site is rewritten so
 * the removed arguments are discarded before the call. Only call, calli and callvirt instructions
 * that target a method matching exactly one MethodSignatureChanges entry are handled. The edit is
 * queued as a post processor, so it runs after visiting finishes. At that point every argument is
 * stored into a fresh local, only the kept ones are reloaded, and the operand becomes a clone of
 * the reference with those parameters removed.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
    {
        public MethodSignatureChanger()
        {}

        protected override void Visit(MethodReference methodReference, Context context)
        {
            if(context.Role != Role.CallTarget)
                return;

            var candidate = methodReference.AsReferenceSpec();
            // SingleOrDefault throws if more than one configured change matches the same
            // reference.
            var config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Source.Matches(candidate));

            if (config == null)
                return;

            var ilCall = (Instruction)context.Data;
            if (ilCall.OpCode.Code != Code.Call && ilCall.OpCode.Code != Code.Calli && ilCall.OpCode.Code != Code.Callvirt)
                return;

            // tracked in this post processor is instructions to be finished after visiting all members - 
            // changing the reference whilst still visiting would lead to inconsistent behaviour
            PostProcessors.Add(() =>
            {
                // clone methodReference so it can be modified without causing inconsistent behaviour in the visitor;
                var updatedMethodReference = methodReference.Clone();

                // Indices are removed from highest to lowest so that each removal leaves the lower
                // indices valid, for example removals {1,3} remove index 3 first and then index 1.
                var removalsFromEnd = config.Removals.OrderBy(i => i).Reverse().ToList();

                foreach (var argToRemove in removalsFromEnd)
                {
                    updatedMethodReference.Parameters.RemoveAt(argToRemove);
                }

                // The parent context holds the calling method, whose body receives the new locals
                // and instructions.
                var caller = ((MethodDefinition)context.Parent.Data).Body;
                var ilProcessor = caller.GetILProcessor();

                var arguments = new List<VariableDefinition>();
                // Arguments sit on the stack with the last parameter on top, so the stores run
                // from the last index down. Each local name includes the call offset so locals
                // from different call sites stay distinct. Any instance receiver stays on the
                // stack below the arguments.
                for (int i = methodReference.Parameters.Count - 1; i >= 0; --i)
                {
                    var argVar = new VariableDefinition("p_" + ilCall.Offset + "_" + i, methodReference.Parameters[i].ParameterType);
                    caller.Variables.Add(argVar);
                    ilProcessor.InsertBefore(ilCall, ilProcessor.Create(OpCodes.Stloc, argVar));
                    // List.Remove returns true for a removed index, so that argument is stored but
                    // never reloaded.
                    if (!removalsFromEnd.Remove(i))
                    {
                        arguments.Add(argVar);
                    }
                }
                // The kept locals were collected from last to first, so reversing them restores
                // call order. For parameters (a,b,c) with removal {1}, a and c are reloaded.
                foreach (var arg in arguments.AsEnumerable().Reverse())
                {
                    ilProcessor.InsertBefore(ilCall, ilProcessor.Create(OpCodes.Ldloc, arg));
                }

                // Resolve checks that a method with the reduced signature exists before the call
                // is redirected to it.
                var resolved = updatedMethodReference.Resolve();

                if(resolved == null)
                {
                    throw new System.Exception($"Failed to resolve method after removing arguments. Original: {methodReference}, Updated: {updatedMethodReference}");
                }

                ilCall.Operand = updatedMethodReference;
            });
        }
    }
}
