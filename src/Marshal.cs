namespace CEActRecognition
{
    /// <summary>
    /// Shadows System.Runtime.InteropServices.Marshal for this module: COM release calls go to the runtime only
    /// for real COM objects, since on Linux the runtime refuses them for every object.
    /// </summary>
    internal static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
        }

        public static int FinalReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o) : 0;
        }
    }
}
