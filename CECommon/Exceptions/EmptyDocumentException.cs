using System;

namespace CECommon.Exceptions
{
    /// <summary>
    /// A document has no pages left (e.g. after image modification).
    /// </summary>
    public class EmptyDocumentException : Exception
    {
        public EmptyDocumentException(string message) : base(message)
        {
        }
    }
}
