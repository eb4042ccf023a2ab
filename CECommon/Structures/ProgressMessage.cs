using System;

namespace CECommon.Structures
{
    /// <summary>
    /// An immutable progress message.
    /// </summary>
    public class ProgressMessage
    {
        public ProgressMessage(string text) : this(text, 0, ProgressTypes.Information)
        {
        }

        public ProgressMessage(string text, int processId) : this(text, processId, ProgressTypes.Information)
        {
        }

        public ProgressMessage(string text, int processId, ProgressTypes type)
        {
            Text = text;
            ProcessId = processId;
            Type = type;
        }

        /// <summary>An error message; a blocking error gets <see cref="ProgressTypes.BlockingError"/>.</summary>
        public ProgressMessage(string text, Exception exception, bool isBlocking, int processId)
            : this(text, processId, isBlocking ? ProgressTypes.BlockingError : ProgressTypes.Error)
        {
        }

        public string Text { get; }

        public int ProcessId { get; }

        public ProgressTypes Type { get; }
    }
}
