namespace CECommon.Interfaces
{
    /// <summary>
    /// One finding of a validation.
    /// </summary>
    public class ValidateResult
    {
        public enum Weights
        {
            /// <summary>The settings cannot be used.</summary>
            Error = 0,
            /// <summary>An error the user may accept.</summary>
            AllowError
        }

        public ValidateResult(string message) : this(message, Weights.Error)
        {
        }

        public ValidateResult(string message, Weights weight)
        {
            Message = message;
            Weight = weight;
        }

        public string Message { get; }

        public Weights Weight { get; }
    }
}
