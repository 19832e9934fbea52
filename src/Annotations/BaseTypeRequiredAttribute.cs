/*
 * Declares a base type that classes carrying the marked attribute must derive from; it applies
 * itself with Attribute as that base.
 */
using System;

namespace RavenUpdater.Annotations
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true), BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        [NotNull]
        public Type BaseType { get; private set; }

        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            BaseType = baseType;
        }
    }
}
