/*
 * Marker attribute for parameters only; it holds no data and may appear at most once per
 * parameter.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    internal sealed class ScopedRefAttribute : Attribute
    {
        public ScopedRefAttribute()
        {
        }
    }
}
