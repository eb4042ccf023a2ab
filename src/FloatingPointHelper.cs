/*
 * Resets the C runtime's floating-point state through its _fpreset export, which callers reach by
 * calling Reset.
 */
namespace CEActRecognition
{   // http://stackoverflow.com/questions/1934046/c-sharp-floating-point-issue
    class FloatingPointHelper
    {
        // For some reason this DLL is needed to resolve floating point route stuff.
        [System.Runtime.InteropServices.DllImport("api-ms-win-crt-runtime-l1-1-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int _fpreset();
        public static void Reset()
        {
            _fpreset();
        }
    }
}
