namespace CECommon.Rules
{
    // Holds the namespace that RecognitionSettings.cs imports.
    public static class ValidationRules
    {
    }
}
