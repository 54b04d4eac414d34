/*
 * Stand-in for Android.Runtime of Mono.Android: the marker attributes and enums that bound
 * code carries. Nothing is bound here, so they only say what they say.
 */
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }
}
