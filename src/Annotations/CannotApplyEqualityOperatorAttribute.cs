/*
 * Marker on classes, structs and interfaces whose instances should not be compared with == or !=.
 */
using System;

namespace RavenUpdater.Annotations
{
    [AttributeUsage(
        AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false,
        Inherited = true)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }
}
