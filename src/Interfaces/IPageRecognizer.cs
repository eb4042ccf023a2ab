namespace CEActRecognition.Interfaces
{
    // Holds the namespace that Recognizer.cs imports.
    public interface IPageRecognizer
    {
    }
}
