/*
 * Rules for splitting words at dots and commas; Default, which is zero, splits on neither, per its
 * Description.
 */
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    public enum WordSepLogic
    {
        [Description("No separation on . and ,")]
        Default,
        [Description("Separate on every . and ,")]
        DotCommaAlways,
        [Description("Optimized separation on every . and ,")]
        DotCommaNoMailAddress
    }
}
