// Stand-in for Unity.Burst: compile attributes (markers only; the code runs as plain .NET).
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Struct | AttributeTargets.Method)]
    public class NoAliasAttribute : Attribute
    {
    }
}
