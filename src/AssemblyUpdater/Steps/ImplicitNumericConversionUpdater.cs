/*
 * After a call's return type has been retargeted, inserts IL right after the call that converts
 * the new return value back to the type the caller was compiled against.
 */
using System;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using Extensions = Unity.Cecil.Visitor.Extensions;

namespace AssemblyUpdater.Steps
{
	public class ImplicitNumericConversionUpdater
	{
		public static bool InjectConversionsIfRequired(AssemblyUpdaterContext context, MethodBody caller, IUpdateStepConfig config, Instruction inst, MethodReference originalMethod, string targetType)
		{
			// Void and generic return types need no conversion and report false.
			if (originalMethod.ReturnType.Equals(context.Assembly.MainModule.TypeSystem.Void)
			    || originalMethod.ReturnType.IsGenericParameter)
				return false;

			// A return type that is not a primitive value type logs an error and cancels the
			// update.
			if (!originalMethod.ReturnType.IsValueType || !originalMethod.ReturnType.IsPrimitive)
			{
				context.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error, "Member type change not supported: {0} in {1} IL offset {2} in assembly {3}",
					config, caller.Method.FullName, inst.Offset, context.Assembly);
				context.Cancel = true;
				return false;
			}

			var conversion  = IntegralTypeConversions.MapConversion(Type.GetType(targetType), Type.GetType(originalMethod.ReturnType.FullName));
			var ilprocessor = caller.GetILProcessor();
			var currentInst = inst;

			// Each opcode goes after the previous one, so multi-opcode conversions keep their
			// order. A null map (same types) inserts nothing but still returns true.
			foreach(var opStep in conversion ?? Enumerable.Empty<OpCode>())
			{
				var newInst = Instruction.Create(opStep);
				ilprocessor.InsertAfter(currentInst, newInst);
				currentInst = newInst;
			}

			return true;
		}
	}
}
