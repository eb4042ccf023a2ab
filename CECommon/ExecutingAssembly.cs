namespace CECommon
{
    /// <summary>
    /// The program hosting the module. The processing hosts are one value under several names:
    /// each of them writes the validation images.
    /// </summary>
    public enum ExecutingAssembly
    {
        ActRecognition = 0,
        CEActSys = ActRecognition,
        Server = ActRecognition,

        Designer = 1,

        FiremarkSingleViewer = 2
    }
}
