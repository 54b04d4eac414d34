/*
 * Marks the generated API clients so that a linker keeps them, as they are made by reflection.
 */
using System;

namespace RefitInternalGenerated
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Field | AttributeTargets.Interface)]
    sealed class PreserveAttribute : Attribute
    {
    }
}
