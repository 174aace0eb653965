/*
 * Replaces calls to configured property getters with a call to a generic GetComponent method on
 * the getter's declaring type. The getter's return type is used as the type argument. Each config
 * describes a property, so MemberToReplaceFor builds a spec for its "get_" accessor that is
 * matched against every visited method reference. On a match, the instruction's operand is swapped
 * through ApplyUpdateIfNotInVerifyMode along with the config's ForceUpdateRound, and the change is
 * logged. Only the operand changes, so the values already on the stack are passed to the new call
 * unchanged.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Steps
{
    public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec();
            // SingleOrDefault throws if several configs match one reference. A property "foo" on X
            // matches calls to X.get_foo.
            var config =
                updateContext.Configuration.PropertiesToReplace.SingleOrDefault(
                    c => MemberToReplaceFor(c, "get_" + c.Source.MemberName).Matches(other));
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var ilcall = (Instruction)context.Data;
                ilcall.Operand = updateContext.Assembly.MainModule.ImportReference(GetGetComponentMethodFor(methodReference));
                var callerMethodReference = (MethodDefinition)context.Parent.Data;
                updateContext.Listener.Log(LogLevel.Info, "Property access to '{0}' in '{1}' replaced with '{2}'.",
                    methodReference.FullName,
                    callerMethodReference.FullName, ilcall.Operand);
            }, config.ForceUpdateRound);
        }

        /// <summary>
        /// Looks up GetComponent on the resolved declaring type of the getter. It throws if no
        /// generic overload exists, and SingleOrDefault also throws if there is more than one. The
        /// method is then instantiated with the getter's return type, so a getter returning R
        /// becomes GetComponent&lt;R&gt;.
        /// </summary>
        GenericInstanceMethod GetGetComponentMethodFor(MethodReference originalMethod)
        {
            var declaringType = originalMethod.DeclaringType.Resolve();
            var getComponent = declaringType.Methods.SingleOrDefault(m => m.Name == "GetComponent" && m.HasGenericParameters);
            if (getComponent == null)
            {
                throw new Exception("Cannot find method GetComponent<T>() on " + declaringType.FullName);
            }
            var genericComponent = new GenericInstanceMethod(getComponent);
            genericComponent.GenericArguments.Add(originalMethod.ReturnType);

            return genericComponent;
        }

        /// <summary>
        /// Builds the spec for the accessor from the property config's declaring type and element
        /// type, using the given getter name in place of the property name.
        /// </summary>
        static MemberReferenceSpec MemberToReplaceFor(PropertyGetReplacementConfig config, string propertyGetterMethod)
        {
            return new MemberReferenceSpec(new TypeReferenceSpec(config.Source.DeclaringType), propertyGetterMethod,
                config.Source.ElementType, false);
        }
    }
}
