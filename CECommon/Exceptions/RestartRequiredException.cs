using System;

namespace CECommon.Exceptions
{
    /// <summary>
    /// A component cannot recover in this process; the host must restart.
    /// </summary>
    public class RestartRequiredException : Exception
    {
        public RestartRequiredException(string message) : base(message)
        {
        }
    }
}
