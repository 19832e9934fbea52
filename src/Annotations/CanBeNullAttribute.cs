using System;

namespace RavenUpdater.Annotations
{
    /// <summary>
    /// Indicates that marked element could be <c>null</c> explicitly. For example:
    /// <code>
    /// [CanBeNull]
    /// public object Test() { return null; }
    /// public void UseTest() {
    ///   var p = Test();
    ///   var s = p.ToString(); // Warning: Possible 'System.NullReferenceException'
    /// }
    /// </code>
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
