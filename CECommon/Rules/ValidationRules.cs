namespace CECommon.Rules
{
    public static class ValidationRules
    {
    }
}
