/*
 * Code-analysis annotation: marks the method that raises PropertyChanged for the property named in
 * its argument. It has no effect at run time.
 */
using System;

namespace ForensicSearchClient.Properties
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
