namespace CECommon.Structures
{
    /// <summary>
    /// Kind of a progress message. There are four kinds (the ones the console program passes on);
    /// the other names are the same values under the names used by the reporting code.
    /// </summary>
    public enum ProgressTypes
    {
        Information = 0,
        Info = Information,
        Normal = Information,
        Status = Information,
        Warning = Information,

        InformationBlocking = 1,
        BlockingError = InformationBlocking,

        Error = 2,

        Debug = 3,
        Trace = Debug,
        DETAILED = Debug,
        DebugAndTraining = Debug
    }
}
