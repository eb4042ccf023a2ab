/*
 * ICR engine choice; Abbyy is the sole member, so its value is zero.
 */
using System;
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    [Serializable]
    public enum IcrEngineTypes
    {
        [Description("ICR Engine")]
        Abbyy
    }
}
