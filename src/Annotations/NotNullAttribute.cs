using System;

namespace RavenUpdater.Annotations
{
    /// <summary>
    /// Indicates that marked element should be not <c>null</c>.
    /// <c>ReSharper</c> will assume that this element will be always not <c>null</c> and will warn
    /// about any explicit <c>null</c>-checks.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
