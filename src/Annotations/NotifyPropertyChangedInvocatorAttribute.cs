/*
 * Marks a method that raises PropertyChanged, as on Package.OnPropertyChanged; the parameterless
 * form leaves ParameterName null.
 */
using System;

namespace RavenUpdater.Annotations
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute() { }
        public NotifyPropertyChangedInvocatorAttribute(string parameterName) 
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; private set; }
    }
}
