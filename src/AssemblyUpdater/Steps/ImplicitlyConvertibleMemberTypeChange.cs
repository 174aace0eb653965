/*
 * Retargets calls to members whose type changed to an implicitly convertible numeric type. Each
 * call instruction that matches an ImplicitlyConvertibleMemberTypesToChange entry gets its operand
 * replaced with a clone returning the new type. A post-processor is then queued that inserts
 * conversion opcodes after that call. Calls matching no entry are checked again with a wildcard
 * type, to report property assignments left unchanged.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class ImplicitlyConvertibleMemberTypeChange : PostProcessAssemblyUpdaterStepBase
	{
		protected override void Visit(MethodReference methodReference, Context context)
		{
			base.Visit(methodReference, context);
			var inst = context.Data as Instruction;

			// References outside call, callvirt or calli instructions are only logged.
			if (inst == null || (
					inst.OpCode != OpCodes.Call &&
					inst.OpCode != OpCodes.Callvirt &&
					inst.OpCode != OpCodes.Calli)
			   )
			{
				updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Reference to method {0} ignored in {1}", methodReference.FullName, context.Data);
				return;
			}

			var other = methodReference.AsReferenceSpec(ReferenceParserOptions.ExtractGenericArguments);
			var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange
				.Where(c => c.Source.Matches(other)).SingleOrDefault();

			if (config == null)
			{
				LogIfPropertySetterForUpdatedProperty(methodReference, context, other, inst);
				return;
			}


			ApplyUpdateIfNotInVerifyMode(() =>
			{
				inst.Operand = methodReference.CloneWithReturnType(updateContext.Assembly.MainModule.ImportReference(config.TargetType));
				// Inserting the conversion waits until PostProcess runs at the end of the round
				// instead of happening during this visit.
				PostProcessors.Add( () => ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, MethodBodyFrom(context), config, inst, methodReference, config.TargetType.FullName));
			}, config.ForceUpdateRound);
		}
		private void LogIfPropertySetterForUpdatedProperty(MethodReference methodReference, Context context, MemberReferenceSpec other, Instruction inst)
		{
			// Keeps the declaring type and member name but uses a wildcard type and no arguments,
			// so an entry for this member matches even when the exact call did not.
			var setter = new MemberReferenceSpec(new TypeReferenceSpec(other.DeclaringType), other.MemberName, TypeReferenceSpec.Wildcard, false, new string[0]);
			var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange
				.Where(c => c.Source.Matches(setter)).SingleOrDefault();

			if (config == null) return;

			updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error, "Assigment to property {0} ignored in {1} IL offset {2} in assembly {3} ({4}: {5})",
				methodReference.FullName, context.Parent.Data, inst.Offset, context.Parent.Parent.Parent.Data, config.GetType().Name, config);
		}

		/// <summary>
		/// Assumes the instruction's parent context holds the calling MethodDefinition.
		/// </summary>
		private static MethodBody MethodBodyFrom(Context context) => ((MethodDefinition) context.Parent.Data).Body;
	}
}
