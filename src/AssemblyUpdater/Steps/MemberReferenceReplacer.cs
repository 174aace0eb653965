/*
 * Rewrites call, delegate-creation and field-access instructions so they point at the members
 * named in the configured member replacement list. Each Visit overload builds a spec of the
 * reference it receives, checking for a property first and then a method, and looks for the
 * configured entry whose source matches that spec. Plain renames change the operand directly.
 * Other cases resolve a target type and a method, then queue a post-processor that edits the IL:
 * it turns instance calls into static calls, pops unwanted return values and injects numeric
 * conversions. Every change goes through ApplyUpdateIfNotInVerifyMode with the entry's
 * ForceUpdateRound, and a type that cannot be resolved is logged and sets Cancel on the update
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Update step for member references carried by instructions; it relies on the base class for
    /// the update context, the post-processor queue and verify-mode gating.
    /// </summary>
    public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Virtual, so a derived step can supply another list; by default it is the configuration's
        /// MemberReferencesToReplace.
        /// </summary>
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates { get { return updateContext.Configuration.MemberReferencesToReplace; } }
        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Only references that are an instruction's operand are updated; a reference reached
            // without an instruction is left alone.
            var inst = context.Data as Instruction;
            if (inst == null) return;
            // Null when no entry matches; a match as a property getter or setter takes precedence
            // over a match as a method.
            var replacement = MemberReferenceReplacementFor(methodReference);
            if (replacement == null) return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var newMethodName = methodReference.FixMethodName(replacement.Target.MemberName);

                // Fast path for a non-generic call whose entry only renames, when the original
                // return type's name equals the target's element type or the target return type is
                // a wildcard. For example, Foo.Bar() returning int, renamed to Baz with target
                // type int, simply becomes a call to Foo.Baz(); no resolution or stack rewriting
                // is done.
                if (!methodReference.IsGenericInstance && replacement.IsSimpleNameReplacement() &&
                    (methodReference.ReturnType.Name == replacement.Target.ElementType.EntityName || replacement.Target.ElementType.IsWildcard()))
                {
                    inst.Operand = methodReference.CloneWithName(newMethodName);
                    return;
                }

                // If the target type cannot be resolved, ResolvedTargetType has already logged and
                // cancelled, and ResolveReplacement returns null, which leads to the error below.
                var resolvedReplacement = ResolveReplacement(replacement,
                    ResolvedTargetType(replacement, methodReference), methodReference);
                if (resolvedReplacement == null)
                {
                    // Argument {3} is a newline, so the caller's name and the instruction's debug
                    // info each go on their own line, the latter indented by a tab.
                    updateContext.Listener.Log(LogLevel.Error, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", replacement.Target,
                        MethodBodyFrom(context).Method.FullName,
                        inst.DebugInfo(), Environment.NewLine);
                    return;
                }

                // Validation happens now; the IL edits themselves are queued by ApplyReplacement.
                ApplyReplacement(methodReference, replacement, context, resolvedReplacement, inst);
            }, replacement.ForceUpdateRound);
        }

        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var inst = context.Data as Instruction;
            if (inst == null) return;

            var other = fieldReference.AsReferenceSpec();
            // SingleOrDefault over every configured entry, so two entries whose source matches the
            // same field make LINQ throw InvalidOperationException.
            var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(other));
            if (replacement == null)
                return;
            if (fieldReference.Name != replacement.Source.MemberName)
                return; // If the names aren't the same, we're done here.

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var newFieldName = replacement.Target.MemberName;
                // Only the name and declaring type change; the field type is kept from the
                // original. If the target type cannot be resolved, the operand stays unchanged,
                // and ResolveTypeDefinition has already logged and set Cancel.
                var resolvedReplacement = ResolvedTargetType(replacement, fieldReference);
                if (resolvedReplacement == null)
                    return;

                // The declaring type is imported into the main module so the new operand is valid
                // in the assembly being updated.
                inst.Operand = new FieldReference(
                    newFieldName,
                    fieldReference.FieldType,
                    updateContext.Assembly.MainModule.ImportReference(resolvedReplacement));
            }, replacement.ForceUpdateRound);
        }

        private MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
        {
            // The property check uses the reference as called, before any generic instantiation is
            // stripped.
            var property = MemberReferenceReplacementForProperty(methodReference);
            if (property != null)
                return property;

            // Switches to the generic definition, so a call to M<int> is described with its
            // declared parameter names such as T rather than int.
            methodReference = methodReference.GetElementMethod();

            // Generic-parameter types are described by bare name. Other parameters use Cecil's
            // FullName with "0..." removed, so a two-dimensional int array written as
            // System.Int32[0...,0...] becomes System.Int32[,].
            var method = new MemberReferenceSpec(methodReference.DeclaringType.AsReferenceSpec(), methodReference.Name,
                methodReference.ReturnType.IsGenericParameter
                    ?
                    new TypeReferenceSpec(null, null, methodReference.ReturnType.Name)
                    : methodReference.ReturnType.AsReferenceSpec(), true,
                methodReference.Parameters.Select(p => p.ParameterType.IsGenericParameter
                    ? p.ParameterType.Name
                    : p.ParameterType.FullName.Replace("0...", string.Empty)).ToArray());
            if (methodReference.HasGenericParameters)
            {
                // Generic parameter names are included so the configured source can be matched
                // against the method's generic signature.
                method.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();
            }
            // Only entries whose source is a method are considered; more than one match throws.
            return ConfiguredUpdates
                .Where(c => c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(method));
        }

        /// <summary>
        /// Maps a getter or setter call to its property. It finds the property on the resolved
        /// declaring type whose getter or setter has the same FullName as the call, then builds a
        /// non-method spec from the property's name and type. For example, a call to get_Count is
        /// looked up as the property Count.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementForProperty(MethodReference method)
        {
            // A declaring type that cannot be resolved counts as "not a property", logged at Info,
            // so the lookup falls through to method matching.
            var declaringType = ResolveIgnoringAssemblyResolutionFailures(method.DeclaringType);
            if (declaringType == null)
            {
                updateContext.Listener.Log(LogLevel.Info, "Failed to resolve type {0} while checking whether member {1} is a property", method.DeclaringType.FullName, method.FullName);
                return null;
            }

            var prop = declaringType.Properties.FirstOrDefault(p =>
                (p.GetMethod != null && p.GetMethod.FullName == method.FullName) ||
                (p.SetMethod != null && p.SetMethod.FullName == method.FullName));
            if (prop == null)
                return null;

            var propertyToFind = new MemberReferenceSpec(
                method.DeclaringType.AsReferenceSpec(),
                prop.Name,
                prop.PropertyType.AsReferenceSpec(),
                false
            );

            return ConfiguredUpdates
                .Where(c => !c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(propertyToFind));
        }

        /// <summary>
        /// Validation runs immediately and may throw before anything is queued; the IL rewrite is
        /// added to PostProcessors instead of being done here.
        /// </summary>
        protected virtual void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement,
            Context context, MethodReference replacement, Instruction inst)
        {
            var resolved = replacement.Resolve();
            ValidateReplacement(configuredReplacement, resolved);

            PostProcessors.Add(() =>
            {
                var il = MethodBodyFrom(context).GetILProcessor();
                // Case where an instance call becomes a static, non-extension method. For obj.M(a,
                // b) the inserted sequence is stloc b, stloc a, pop obj, ldloc a, ldloc b, then
                // the static call. For ldftn no arguments are on the stack, so only the instance
                // is popped.
                if (methodReference.HasThis && resolved.IsStatic && !resolved.IsExtensionMethod())
                {
                    // The instance lies under the arguments: they wait in locals while it is popped.
                    var arguments = inst.OpCode == OpCodes.Ldftn ? new List<VariableDefinition>() : PopArgumentsFromStack(methodReference, inst, il);
                    il.InsertBefore(inst, Instruction.Create(OpCodes.Pop));
                    // Locals were collected last parameter first, so reversing them reloads the
                    // arguments in their original order.
                    foreach (var argument in Enumerable.Reverse(arguments))
                        il.InsertBefore(inst, Instruction.Create(OpCodes.Ldloc, argument));
                    // The call instruction may be swapped for a new one, so inst is reassigned;
                    // the following steps must anchor on the instruction now in the body.
                    inst = ReplaceInstanceMemberWithStatic(inst, il, replacement);
                }
                else
                {
                    // Otherwise the opcode (call, callvirt or ldftn) is kept and only the imported
                    // target replaces the operand.
                    inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                }
                RebalanceStackIfNeeded(methodReference, replacement, il, inst);
                InjectNumericConversions(methodReference, configuredReplacement, MethodBodyFrom(context), inst);
            });

        }

        /// <summary>
        /// The last argument is on top of the stack, so the parameters are stored in reverse order;
        /// the returned locals are ordered last parameter first. Each call adds new locals to the
        /// method body.
        /// </summary>
        protected static List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
        {
            var arguments = new List<VariableDefinition>();
            foreach (var p in methodReference.Parameters.Reverse())
            {
                var argVar = PopFromStackStoringInLocalVar(p.ParameterType, inst, il);
                arguments.Add(argVar);
            }
            return arguments;
        }

        /// <summary>
        /// Adds a new local of the given type (unnamed by default) and stores the top of the stack
        /// into it just before the insertion point.
        /// </summary>
        protected static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Instruction insertionPoint, ILProcessor il, string varName = null)
        {
            var varDef = new VariableDefinition(varName ?? string.Empty, variableType);
            il.Body.Variables.Add(varDef);
            il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, varDef));
            return varDef;
        }

        /// <summary>
        /// Returns null without attempting resolution for Windows Runtime scopes. A failed assembly
        /// resolution is logged at Info and also yields null, so callers treat it as "not found".
        /// </summary>
        private TypeDefinition ResolveIgnoringAssemblyResolutionFailures(TypeReference typeReference)
        {
            var assemblyReference = typeReference.Scope as AssemblyNameReference;
            if (assemblyReference != null && assemblyReference.IsWindowsRuntime)
                return null;

            try
            {
                return typeReference.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                updateContext.Listener.Log(LogLevel.Info, "Failed to resolve assembly {0} when resolving type {1}.", assemblyReference.FullName, typeReference.FullName);
                return null;
            }
        }

        private void RebalanceStackIfNeeded(MethodReference methodReference, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
        {
            var voidType = updateContext.Assembly.MainModule.TypeSystem.Void;
            // We need to rebalance the stack if the original method returned void and the replacement didn't.
            if (methodReference.ReturnType.FullName == voidType.FullName && resolvedReplacement.ReturnType.FullName != voidType.FullName)
            {
                // The pop goes after insertPoint, which is the rewritten call, so the unwanted
                // return value is discarded immediately.
                il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
            }
        }

        /// <summary>
        /// Returns whichever instruction now sits at the call site, which is either the same ldftn
        /// or the new call.
        /// </summary>
        private Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor,
            MethodReference resolvedTarget)
        {
            // If the instruction is ldftn, it means we found a delegate to a method with the 'this' parameter being missing, so we have to inject it earlier:
            if (inst.OpCode == OpCodes.Ldftn)
            {
                ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
                // The ldftn opcode stays and only its operand changes; the ldnull pushed before it
                // stands in for the target object that the removed instance provided.
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            }
            else
            {
                var newInstruction = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.ImportReference(resolvedTarget));
                ilProcessor.Replace(inst, newInstruction); // This uses Call instead of the original instruction (usually Callvirt) because the method is static.
                // Replace puts the new instruction at the old one's position; callers must use the
                // returned instruction from here on.
                inst = newInstruction;
            }
            return inst;
        }

        /// <summary>
        /// A wildcard target return type has no concrete type to convert to, so no conversions are
        /// injected.
        /// </summary>
        protected void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
        {
            if (replacement.Target.ElementType.IsWildcard())
                return;

            ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, caller, replacement, inst, methodReference,
                replacement.Target.ElementType.FullyQualifiedName);
        }

        /// <summary>
        /// Precondition: the context's parent carries the MethodDefinition being visited; otherwise
        /// the cast throws.
        /// </summary>
        protected static MethodBody MethodBodyFrom(Context context)
        {
            return ((MethodDefinition)context.Parent.Data).Body;
        }

        /// <summary>
        /// Throws for an instance replacement whose declaring type differs from the configured
        /// target's, unless the configured type name is empty or whitespace. Static targets, and
        /// instance methods on the configured type, pass.
        /// </summary>
        private void ValidateReplacement(MemberReferenceReplacementConfig configuredReplacement, MethodDefinition replacement)
        {
            if (!replacement.IsStatic && replacement.DeclaringType.FullName != configuredReplacement.Target.DeclaringType.FullyQualifiedName
                && !string.IsNullOrWhiteSpace(configuredReplacement.Target.DeclaringType.EntityName))
            {
                throw new Exception(string.Format("Non static member replacement ('{0}') is not supported in current version.", configuredReplacement.Target));
            }
        }

        /// <summary>
        /// Returns the type to be used for the replacement, handling the cases where the target type for the replacement has adifferent name
        /// to that of the type of the original member.
        /// </summary>
        private TypeDefinition ResolvedTargetType(MemberReferenceReplacementConfig replacement, MemberReference originalMember)
        {
            // Given that we might be replacing a type with another type from an assembly with a different name, we need to look up the scope of the original member and replace
            // it with the new name, in case the scope has changed.
            var scopeOfNewType = ResolveResolvingScope(replacement.Target.DeclaringType, originalMember.DeclaringType.Scope);

            // Another option is that the target type might be the same but we're updating a method/field/property. In that case, we can
            // leave the type as it is.
            var updatedSourceTypeReference = replacement.IsSimpleNameReplacement() ? replacement.UpdatedSourceTypeReference(updateContext.Configuration) : replacement.Target.DeclaringType;

            // The reference is built in the original member's module but with the scope computed
            // above, so it can point at a renamed assembly.
            var targetTypeReference = updatedSourceTypeReference.AsTypeReference(originalMember.Module, scopeOfNewType);
            return ResolveTypeDefinition(targetTypeReference);
        }

        /// <summary>
        /// On failure it logs an Error and sets Cancel, so the whole update is abandoned, and
        /// returns null to the caller.
        /// </summary>
        private TypeDefinition ResolveTypeDefinition(TypeReference typeReference)
        {
            var typeDefinition = typeReference.Resolve();
            if (typeDefinition != null)
                return typeDefinition;

            updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}'", typeReference.FullName);
            updateContext.Cancel = true;
            return null;
        }

        /// <summary>
        /// Returns the method to be used as the target of the call.
        /// </summary>
        /// <returns>A method reference to the method that can be used to replace the original, or null if it couldn't be resolved.</returns>
        private MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod)
        {
            // It doesn't make any sense to try to find members in a type that couldn't be resolved
            if (resolvedTargetType == null)
                return null;

            // When the original code has no return type, it can only be the setter.
            // When it has a return type, we can use the GetMethod which has the same return type.
            var prop = resolvedTargetType.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (prop != null)
            {
                // For a property target, the getter or setter is used as is; no parameter or
                // return-type rewriting happens on this path.
                return originalMethod.ReturnType == TypeSystem.Void ? prop.SetMethod : prop.GetMethod;
            }

            var newName = replacement.Target.MemberName;
            if (replacement.Target.HasGenericArguments)
            {
                // Generic targets need generic parameters declared before their return and
                // parameter types can refer to them.
                return ResolveGenericMethod(replacement, resolvedTargetType, originalMethod, newName);
            }

            // The original return type is only a placeholder here; SetReturnType replaces it after
            // the parameters are added.
            var newMethod = new MethodReference(newName, originalMethod.ReturnType, resolvedTargetType);
            AddParametersToReference(newMethod, originalMethod, replacement, resolvedTargetType);

            SetReturnType(newMethod, replacement, resolvedTargetType, originalMethod);

            var newMethodImported = updateContext.Assembly.MainModule.ImportReference(newMethod);
            // Resolving gives the actual definition in the target type, or null if no method with
            // this signature exists there.
            return newMethodImported.Resolve();
        }

        /// <summary>
        /// Applies the global type mappings. The first entry in TypesToReplace whose source matches
        /// is used, and an array keeps its arrayness, so an array of a mapped type becomes an array
        /// of the mapping's target type.
        /// </summary>
        private TypeReference ResolvePossibleMappedType(TypeReference typeReference, TypeDefinition scope)
        {
            // If the return type matches any of the types to replace globally, we need to update it here:
            var typeReferenceSpec = typeReference.AsReferenceSpec();
            var replacement = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(typeReferenceSpec));
            if (replacement == null)
                return typeReference; // If the type is not mapped to somewhere else, we don't have to do anything.

            // If there's a mapping, we'll find the reference and build it:
            var typeSpec = replacement.Target;
            if (typeReference.IsArray)
                typeSpec = typeSpec.MakeArray();

            return TypeReferenceFor(typeSpec, scope);
        }

        private MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod, string newName)
        {
            var method = new MethodReference(newName, originalMethod.ReturnType, resolvedTargetType);

            // Generic parameters come first because both SetReturnType and
            // AddParametersToReference look them up by position.
            AddGenericArgumentsTo(method, replacement.Target.GenericArguments);

            SetReturnType(method, replacement, resolvedTargetType, originalMethod);

            AddParametersToReference(method, originalMethod, replacement, resolvedTargetType);

            // In order to get the type replaced with proper types, we need to make the
            // method a generic instance in itself and copy the generic argument references
            // from the original method. Otherwise there's no way to match up the generic types
            // in the declaring type with the code that follows.

            return MakeGenericInstanceMethod(method, originalMethod);
        }

        /// <summary>
        /// Instantiates the resolved definition with the original call's generic arguments, in the
        /// same order. It returns null if resolution fails, and expects the original to be a
        /// generic instance method.
        /// </summary>
        private GenericInstanceMethod MakeGenericInstanceMethod(MethodReference method, MethodReference originalMethod)
        {
            var importedMethod = updateContext.Assembly.MainModule.ImportReference(method).Resolve();
            if (importedMethod == null)
                return null;

            var newMethod = new GenericInstanceMethod(importedMethod);
            var originalGenericInstanceMethod = (GenericInstanceMethod)originalMethod;
            foreach (var genericArg in originalGenericInstanceMethod.GenericArguments)
            {
                newMethod.GenericArguments.Add(genericArg);
            }
            return newMethod;
        }

        private void SetReturnType(MethodReference method, MemberReferenceReplacementConfig update, TypeDefinition resolvedTargetType,
            IMethodSignature originalMethod)
        {
            var targetReturnType = update.Target.ElementType;

            method.ReturnType = ReturnTypeFor(method, update, resolvedTargetType, originalMethod, targetReturnType);
        }

        private TypeReference ReturnTypeFor(MethodReference method, MemberReferenceReplacementConfig update, TypeDefinition resolvedTargetType, IMethodSignature originalMethod,
            TypeReferenceSpec targetReturnType)
        {
            // GetElementType strips array and similar wrappers, so a return type of T[] is still
            // recognised as generic.
            var originalReturnType = originalMethod.ReturnType.GetElementType() ?? originalMethod.ReturnType;
            if (originalReturnType.IsGenericParameter)
                return GenericReturnTypeFor(method, update.Target);

            // A wildcard keeps the original return type; otherwise the type is built from the spec
            // in the target type's scope. In both cases the global type mappings are then applied.
            return ResolvePossibleMappedType(targetReturnType.IsWildcard() ? originalMethod.ReturnType : TypeReferenceFor(targetReturnType, resolvedTargetType), resolvedTargetType);
        }

        private static TypeReference GenericReturnTypeFor(MethodReference method, MemberReferenceSpec target)
        {
            if (target.ElementType.IsWildcard())
                return method.ReturnType;

            // Looks up the generic parameter at the position of the element type's name in the
            // target's generic argument list. For example, with [TKey, TValue] and element type
            // TValue this is GenericParameters[1]. At this point ReturnType is still the
            // original's, so an array original yields TValue[].
            TypeReference parameter = method.GenericParameters[target.GenericArguments.IndexOf(target.ElementType.EntityName)];
            return method.ReturnType.IsArray ? parameter.MakeArrayType() : parameter;
        }

        private static void AddGenericArgumentsTo(MethodReference reference, IEnumerable<string> genericArguments)
        {
            // Each named parameter is created with the reference as its owner, in the configured
            // order, which fixes their positions.
            var parameters = genericArguments.Select(name => new GenericParameter(name, reference));
            foreach (var parameter in parameters)
            {
                reference.GenericParameters.Add(parameter);
            }
        }

        private void AddParametersToReference(MethodReference reference, MethodReference originalMethod, MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType)
        {
            // With a matching list, each original parameter type is copied and passed through the
            // global type mappings.
            if (replacement.Target.HasSameParameterListAsOriginal())
            {
                CopyParameters(originalMethod, reference, resolvedTargetType);
            }
            else
            {
                var paramTypes = replacement.Target.ParameterTypes.ToArray();
                var originalMethodParameters = originalMethod.Parameters.GetEnumerator();

                for (var i = 0; i < paramTypes.Length; i++)
                {
                    TypeReference originalParamType;

                    // For example, an original Foo.Bar(int) configured as ("Foo", "int") gives the
                    // new first parameter type Foo, taken from the declaring type, without
                    // consuming an original parameter.
                    if (IsExtensionMethodTarget(originalMethod, i, paramTypes))
                    {
                        originalParamType = originalMethod.DeclaringType;
                    }
                    else
                    {
                        // The result of MoveNext is not checked, so the configured list must not
                        // have more non-extension entries than the original has parameters.
                        originalMethodParameters.MoveNext();
                        originalParamType = originalMethodParameters.Current.ParameterType;

                        if (originalParamType.IsGenericParameter)
                        {
                            // A generic-parameter type is mapped to the new method's generic
                            // parameter at the same position, ignoring the configured type name.
                            reference.Parameters.Add(new ParameterDefinition(reference.GenericParameters[((GenericParameter)originalParamType).Position]));
                            continue;
                        }
                    }

                    reference.Parameters.Add(ParameterDefinitionFor(paramTypes[i], resolvedTargetType, originalParamType));
                }
            }
        }

        private void CopyParameters(MethodReference from, MethodReference to, TypeDefinition resolvedTargetType)
        {
            foreach (var p in from.Parameters)
            {
                to.Parameters.Add(new ParameterDefinition(ResolvePossibleMappedType(p.ParameterType, resolvedTargetType)));
            }
        }


        /// <summary>
        /// For example, the original has 1 parameter, 2 are configured, and the first configured
        /// type equals the original declaring type's FullName.
        /// </summary>
        private static bool IsExtensionMethodTarget(MethodReference originalMethod, int paramIndex, string[] paramTypes)
        {
            // If there's one more parameter in the list than in the original method, and their at the beginning of the list
            // Then we are talking about an extension method and the declaring type is the first argument.
            return paramIndex == 0 && paramTypes.Length == originalMethod.Parameters.Count + 1 &&
                paramTypes[paramIndex] == originalMethod.DeclaringType.FullName;
        }

        private ParameterDefinition ParameterDefinitionFor(string typeName, TypeDefinition resolutionScope, TypeReference originalParamType)
        {
            // A wildcard parameter type keeps the original parameter's type; any other type name
            // is parsed and built in the target type's scope.
            var paramTypeSpec = ReferenceParser.ParseType(typeName);
            var paramTypeRef = paramTypeSpec.IsWildcard()
                ? originalParamType
                : TypeReferenceFor(paramTypeSpec, resolutionScope);

            return new ParameterDefinition(paramTypeRef);
        }

        private TypeReference TypeReferenceFor(TypeReferenceSpec typeSpec, TypeDefinition resolutionScope)
        {
            // An empty assembly name uses the resolution type's own scope; otherwise the assembly
            // reference with that name is looked up in its module, giving null if it is not
            // referenced.
            IMetadataScope scope = string.IsNullOrWhiteSpace(typeSpec.DefiningAssembly)
                ? resolutionScope.Scope
                : resolutionScope.Module.AssemblyReferences.FirstOrDefault(ar => ar.Name == typeSpec.DefiningAssembly);

            // Resolution failures go through ResolveTypeDefinition, which logs and cancels; an
            // array spec then wraps the resolved type in an array.
            TypeReference typeDefinition = ResolveTypeDefinition(typeSpec.AsTypeReference(updateContext.Assembly.MainModule, scope));
            return typeSpec.IsArray ? typeDefinition.MakeArrayType() : typeDefinition;
        }
    }
}
