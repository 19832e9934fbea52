/*
 * Flags code elements as needing or not needing localization; the parameterless constructor sets
 * Required to true.
 */
using System;

namespace RavenUpdater.Annotations
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        public LocalizationRequiredAttribute() : this(true) { }
        public LocalizationRequiredAttribute(bool required) { Required = required; }

        public bool Required { get; private set; }
    }
}
