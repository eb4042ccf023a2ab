using System;

namespace CECommon
{
    /// <summary>
    /// Progress reporter that calls its handler synchronously on the reporting thread, so messages
    /// come out in order and before the reporter returns.
    /// </summary>
    public class ConsoleProgress<T> : IProgress<T>
    {
        private readonly Action<T> handler;

        public ConsoleProgress(Action<T> handler)
        {
            this.handler = handler;
        }

        public void Report(T value)
        {
            handler?.Invoke(value);
        }
    }
}
