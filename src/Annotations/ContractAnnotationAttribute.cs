/*
 * Attaches a contract string describing how a method's inputs relate to its outputs. Several may
 * sit on one method, and the one-argument constructor sets ForceFullStates to false.
 */
using System;

namespace RavenUpdater.Annotations
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        public ContractAnnotationAttribute([NotNull] string contract) : this(contract, false) { }
        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            Contract = contract;
            ForceFullStates = forceFullStates;
        }

        public string Contract { get; private set; }

        public bool ForceFullStates { get; private set; }
    }
}
