namespace CEActRecognition.Properties
{
    /// <summary>
    /// Message texts of the module.
    /// </summary>
    internal static class Resources
    {
        internal static string File_is_rotated
        {
            get { return "The file contains rotated pages."; }
        }
    }
}
