namespace CECommon.Structures
{
    /// <summary>
    /// Processing state of a workflow document.
    /// </summary>
    public class DocumentState
    {
        public enum DocumentStates
        {
            Ok = 0,
            Error
        }

        public DocumentStates State { get; set; }

        /// <summary>Message explaining the state (the error message for Error).</summary>
        public string Note { get; set; }
    }
}
