/*
 * Changes the namespace of type references that match a MoveToNamespace entry, going through
 * ApplyUpdateIfNotInVerifyMode. Type definitions are skipped. Generic parameters are also walked
 * through their constraints, and a stack of parameters that are currently being visited stops
 * self-referencing constraints from recursing forever.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MoveToNamespace : AssemblyUpdaterStepBase
    {
        /// <summary>
        /// Holds the hash codes of the generic parameters whose visit is in progress. Each hash
        /// code is pushed on entry and popped on exit.
        /// </summary>
        private Stack<long> visitedGenericParameterHashes = new Stack<long>();

        public MoveToNamespace()
        {}

        protected override void Visit(TypeReference typeReference, Context context)
        {
            base.Visit(typeReference, context);
            // Only references are moved, and the first matching entry wins.
            if (typeReference.IsDefinition) return;

            var other = typeReference.AsReferenceSpec();
            var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(other));
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() => typeReference.Namespace = config.Target);
        }

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            // which generic parameter was visited
            if (visitedGenericParameterHashes.Contains(genericParameter.GetHashCode())) return;
            // A constraint such as T : IComparable<T> leads back to T, so T is marked before its
            // constraints are visited.
            visitedGenericParameterHashes.Push(genericParameter.GetHashCode());

            base.Visit(genericParameter, context);

            // now visit their type constraints
            foreach (var constraint in genericParameter.Constraints)
            {
                base.VisitTypeReference(constraint, context.GenericParameter(genericParameter));
            }

            // Popping the entry allows the same parameter to be visited again later from an
            // unrelated place.
            visitedGenericParameterHashes.Pop();
        }
    }
}
