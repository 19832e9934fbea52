/*
 * Marker for a parameter that takes the name of one of the calling method's parameters.
 */
using System;

namespace RavenUpdater.Annotations
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
        public InvokerParameterNameAttribute() { }
    }
}
