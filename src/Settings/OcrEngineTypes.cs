/*
 * OCR engine choice; the sole member, Abbyy, has the explicit value 2.
 */
using System;
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    [Serializable]
    public enum OcrEngineTypes
    {
        [Description("Advanced engine")]
        Abbyy = 2
    }
}
