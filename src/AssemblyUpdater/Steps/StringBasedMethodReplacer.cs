/*
 * Rewrites calls to configured methods that take a type name as a string. If the string is a
 * literal loaded just before the call and names a type that resolves in the callee's or caller's
 * scope, the call becomes the generic overload instantiated with that type, and the literal is
 * removed. Otherwise the call goes to a same-named method on the runtime helper class in the
 * UnityEngine reference. That method receives the instance, a message naming the assembly path and
 * calling method, and the type-name string. Body edits are queued on PostProcessors, so
 * instruction lists change only when those run.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;

using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

using System;
using System.Collections.Generic;
using System.Linq;

namespace AssemblyUpdater.Steps
{
    public class StringBasedMethodReplacer : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec();
            // SingleOrDefault throws if more than one configured source matches this reference, so
            // configured sources must not overlap.
            var config = updateContext.Configuration.StringBasedMethodsToReplace.SingleOrDefault(c => c.Source.Matches(other));
            if (config == null)
                return;
            // Only references whose context data is an Instruction, that is a call site, are
            // rewritten.
            var inst = context.Data as Instruction;
            if (inst == null)
                return;
            ApplyUpdateIfNotInVerifyMode(() =>
            {
                // The cast requires the parent context's data to be the MethodDefinition whose
                // body holds the call.
                var body = ((MethodDefinition)context.Parent.Data).Body;
                // The type is resolved here only when the string is a literal pushed immediately
                // before the call. A name computed at runtime cannot be known, so it takes the
                // unresolved path.
                var type = inst.Previous.OpCode == OpCodes.Ldstr ?
                    ResolveTypeFromString(config.TargetNamespace, (string)inst.Previous.Operand, methodReference, context) :
                    null;

                if (type == null)
                {
                    UpdateUnresolvedComponentType(methodReference, body, inst);
                    return;
                }

                // Takes the declaring type's generic method of the same name and instantiates it
                // with the resolved type. For example, a call preceded by the literal "Rigidbody"
                // becomes that generic method with Rigidbody as its type argument.
                var component = new GenericInstanceMethod(ResolveGenericMethod(methodReference));
                component.GenericArguments.Add(type);
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(component);
                // The generic call no longer consumes a string, so the ldstr must be removed;
                // otherwise an extra value would be left on the stack.
                PostProcessors.Add(() => body.Instructions.Remove(inst.Previous));
            }, config.ForceUpdateRound);

        }

        void UpdateUnresolvedComponentType(MethodReference methodReference, MethodBody body, Instruction inst)
        {
            PostProcessors.Add(() => {
                // Single throws unless the module references exactly one assembly named
                // UnityEngine.
                var unityEngineAssembly = updateContext.Assembly.MainModule.AssemblyReferences.Single(ar => ar.Name == "UnityEngine");
                var runtimeHelperClass = ScriptUpdatingConstants.RuntimeHelperClass;
                var tempTypeShim = new TypeReference(runtimeHelperClass.Namespace, runtimeHelperClass.Name, updateContext.Assembly.MainModule, unityEngineAssembly);
                var typeDef = updateContext.Assembly.MainModule.ImportReference(tempTypeShim).Resolve();
                // Picks the helper method with the original name whose first parameter is the
                // original declaring type, so it can take the instance as an argument.
                var newMethodRef = updateContext.Assembly.MainModule.ImportReference(typeDef.Methods.Single(m => (m.Name == methodReference.Name) && (m.Parameters[0].ParameterType.FullName == methodReference.DeclaringType.FullName)));

                //Variables
                var instanceVariable = new VariableDefinition(methodReference.DeclaringType);
                // Two new locals hold the original arguments, so the message can be built between
                // them on the stack.
                body.Variables.Add(instanceVariable);
                var typeNameVariable = new VariableDefinition(TypeSystem.String);
                body.Variables.Add(typeNameVariable);

                var ilProcessor = body.GetILProcessor();
                // At the call the stack holds the instance, then the type-name string. They are
                // stored in reverse order, type name first.
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Stloc, typeNameVariable));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Stloc, instanceVariable));
                // After the inserted sequence the stack holds the instance, the string.Format
                // result for {assembly path, caller's full name}, then the type name, all of which
                // the replacing call consumes.
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldloc, instanceVariable));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldstr, "Assembly: {0} Method: {1}"));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldc_I4_2)); //push array size
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Newarr, TypeSystem.String)); //create array
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Dup));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldc_I4_0));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldstr, updateContext.AssemblyPath));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Stelem_Ref));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Dup));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldc_I4_1));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldstr, body.Method.FullName));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Stelem_Ref));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Call, StringFormatMethod()));
                ilProcessor.InsertBefore(inst, ilProcessor.Create(OpCodes.Ldloc, typeNameVariable));
                // Replace puts the helper call in the original call's position.
                ilProcessor.Replace(inst, ilProcessor.Create(OpCodes.Call, newMethodRef));

            });
        }

        TypeReference ResolveTypeFromString(string configuredNamespace, string typeName, MethodReference methodReference, Context context)
        {
            // The callee's declaring-type scope is tried first, then the caller's. If the bare
            // name fails everywhere, it is retried with a "UnityEngine." prefix, so up to eight
            // lookups happen: 2 names × 2 scopes × 2 namespaces.
            var scopes = CollectCandidateScopes(methodReference, context.Parent.Data as MethodDefinition).ToArray();
            return ResolveTypeFromStringInternal(configuredNamespace, typeName, scopes)
                ?? ResolveTypeFromStringInternal(configuredNamespace, "UnityEngine." + typeName, scopes);
        }

        TypeReference ResolveTypeFromStringInternal(string configuredNamespace, string typeName, IEnumerable<IMetadataScope> resolutionScopes)
        {
            // The first scope that yields a resolved type wins. Null means no scope did.
            var typeSpec = typeName.ParseType();
            return resolutionScopes
                .Select(scope => ResolveTypeReferenceIn(configuredNamespace, typeSpec, scope))
                .Where(resolved => resolved != null)
                .FirstOrDefault();
        }

        IEnumerable<IMetadataScope> CollectCandidateScopes(MethodReference callee, MethodDefinition caller)
        {
            yield return callee.DeclaringType.Scope;
            yield return caller.DeclaringType.Scope;
        }

        MethodReference ResolveGenericMethod(MethodReference method)
        {
            var typeDef = method.DeclaringType.Resolve();
            // Returns null if the declaring type has no generic method with that name, and throws
            // if it has several.
            return typeDef.Methods.SingleOrDefault(m => (m.Name == method.Name) && m.HasGenericParameters);
        }

        /// <summary>
        /// First tries the namespace written in the string, then the configured target namespace
        /// with the same entity name. Returns the resolved definition, or null.
        /// </summary>
        TypeReference ResolveTypeReferenceIn(string configuredNamespace, TypeReferenceSpec typeSpec, IMetadataScope scope)
        {
            // Namespace declared in the type
            var typeRef = new TypeReference(typeSpec.Namespace, typeSpec.EntityName, updateContext.Assembly.MainModule, scope);
            var type = typeRef.Resolve();

            // Target namespace configured
            if (type == null)
            {
                typeRef = new TypeReference(configuredNamespace, typeSpec.EntityName, updateContext.Assembly.MainModule, scope);
                type = typeRef.Resolve();
            }

            return type;
        }

        MethodReference StringFormatMethod()
        {
            // Selects the Format overload whose second parameter is an array. The string[] built
            // above passes there through array covariance.
            return updateContext.Assembly.MainModule.ImportReference(TypeSystem.String.Resolve().Methods.Single(m => m.Name == "Format" && m.Parameters.Count == 2 && m.Parameters[1].ParameterType.IsArray));
        }
    }
}
