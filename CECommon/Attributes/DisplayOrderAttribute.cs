using System;

namespace CECommon.Attributes
{
    /// <summary>
    /// Position of a setting when settings are listed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class DisplayOrderAttribute : Attribute
    {
    }
}
