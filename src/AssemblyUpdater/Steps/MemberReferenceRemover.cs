/*
 * Removes calls to configured methods from IL while keeping the evaluation stack balanced. When a
 * visited method reference matches a configured source, an edit is queued unless in verify mode.
 * That edit stores each argument, and any instance target, into new locals in place of the call.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    class MemberReferenceRemover : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec();
            var memberReferenceRemoverConfigs = this.updateContext.Configuration.MemberReferencesToRemove;
            // SingleOrDefault throws if two configured sources match the same reference; if none
            // match, the call is left untouched.
            var memberReferenceRemoverConfig = memberReferenceRemoverConfigs.SingleOrDefault(c => c.Source.Matches(other));

            if (memberReferenceRemoverConfig == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var inst = context.Data as Instruction;
                var methodBody = (context.Parent.Data as MethodDefinition).Body;
                var ilProcessor = methodBody.GetILProcessor();

                PostProcessors.Add(() =>
                {
                    // Arguments sit on the stack in call order with the last one on top, so they
                    // are popped in reverse: for Foo(a, b), b is stored first, then a.
                    foreach (var p in methodReference.Parameters.Reverse())
                    {
                        var varDef = new VariableDefinition(VarNameFor(methodReference.Name, inst.SequencePoint), p.ParameterType);
                        methodBody.Variables.Add(varDef);
                        var newInst = Instruction.Create(OpCodes.Stloc, varDef);
                        ilProcessor.InsertBefore(inst, newInst);
                    }

                    var variableDefinition = new VariableDefinition(VarNameFor(methodReference.Name, inst.SequencePoint), methodReference.DeclaringType);
                    methodBody.Variables.Add(variableDefinition);
                    var stLocInstruction = Instruction.Create(OpCodes.Stloc, variableDefinition);
                    // An instance call still has its target below the arguments, so that is stored
                    // too; a static call leaves nothing, so a nop takes its place.
                    ilProcessor.Replace(inst, methodReference.HasThis ? stLocInstruction : Instruction.Create(OpCodes.Nop));
                });
            }, memberReferenceRemoverConfig.ForceUpdateRound);
        }

        private string VarNameFor(string name, SequencePoint sequencePoint)
        {
            // An instruction without debug info gets a blank sequence point, so a name can still
            // be made.
            var sqp = sequencePoint ?? new SequencePoint(null);

            return UniqueNameProvider.Instance.MakeName(name, sqp.StartLine, sqp.StartColumn);
        }
    }
}
