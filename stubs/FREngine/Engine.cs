// Stand-in for the FREngine OCR SDK (commercial, not available here): engine loading, the engine pool, licences (none),
// languages and user dictionaries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FREngine;

namespace FREngine
{
    // Loads one engine; an engine here holds nothing to unload.
    public sealed class EngineLoader : IDisposable
    {
        public EngineLoader(string folder)
        {
        }

        public IEngine Engine { get; } = new OcrEngine();

        public void Dispose()
        {
        }
    }

    internal sealed class OcrEngine : IEngine
    {
        public ICharParams CreateCharParams() => new FrCharParams();
        public DocumentProcessingParams CreateDocumentProcessingParams() => new DocumentProcessingParams();
        public IEmptyPageDetectionParams CreateEmptyPageDetectionParams() => new EmptyPageDetectionBag();
        public FRDocument CreateFRDocument() => new FRDocument();
        public IImageModification CreateImageModification() => new ImageModification();
        public IIntsCollection CreateIntsCollection() => new IntsCollection();
        public JpegExtendedParams CreateJpegExtendedParams() => new JpegExtendedParams();
        public ILanguageDatabase CreateLanguageDatabase() => new LanguageDatabase();
        public PDFExportParams CreatePDFExportParams() => new PDFExportParams();
        public PrepareImageMode CreatePrepareImageMode() => new PrepareImageMode();
        public IRegion CreateRegion() => new FrRegion();
        public IStringsCollection CreateStringsCollection() => new StringsCollection();
        public XMLExportParams CreateXMLExportParams() => new XMLExportParams();

        // There are no licences here: no current licence, and the available list is empty.
        public ILicense CurrentLicense => null;

        public ILicenses GetAvailableLicenses(string projectId, string licensePath) => new NoLicenses();

        public void SetCurrentLicense(ILicense license, bool temporary)
        {
            throw new InvalidOperationException("The OCR engine stand-in has no licences.");
        }

        public int GetNumberOfPagesInImageFile(string path, string password) => ImageIo.CountPages(path);

        public bool IsPdfWithTextualContent(string path, string password) => ImageIo.HasPdfTextLayer(path);

        public void LoadModule(FREngineModuleEnum module)
        {
        }

        public void LoadPredefinedProfile(string profileName)
        {
        }

        public IMultiProcessingParams MultiProcessingParams { get; } = new MultiProcessingBag();
    }

    internal sealed class NoLicenses : ILicenses
    {
        public ILicense Find(string serialNumber) => null;
        public IEnumerator<ILicense> GetEnumerator() => Enumerable.Empty<ILicense>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class LanguageDatabase : ILanguageDatabase
    {
        // Names as "English,German"; each becomes a base language.
        public ITextLanguage CreateCompoundTextLanguage(string languageNames)
        {
            var language = new TextLanguage();
            foreach (var name in (languageNames ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                language.Languages.Add(new BaseLanguage { Name = name });
            }
            return language;
        }

        // The dictionary file is a plain word list, one word a line (tesseract reads it as --user-words).
        public IDictionary CreateNewDictionary(string fileName, LanguageIdEnum language)
        {
            File.WriteAllText(fileName, "");
            return new UserDictionary(fileName);
        }

        public ITextLanguage CreateTextLanguage() => new TextLanguage();
    }

    internal sealed class TextLanguage : ITextLanguage, IBaseLanguages
    {
        internal readonly List<BaseLanguage> Languages = new List<BaseLanguage>();

        public IBaseLanguages BaseLanguages => this;

        public IBaseLanguage AddNew()
        {
            var language = new BaseLanguage();
            Languages.Add(language);
            return language;
        }
    }

    internal sealed class BaseLanguage : IBaseLanguage, IDictionaryDescriptions
    {
        internal string Name;
        internal readonly Dictionary<BaseLanguageLetterSetEnum, string> LetterSets = new Dictionary<BaseLanguageLetterSetEnum, string>();
        internal readonly List<DictionaryDescription> Dictionaries = new List<DictionaryDescription>();

        public bool AllowWordsFromDictionaryOnly { get; set; }
        public IDictionaryDescriptions DictionaryDescriptions => this;
        public string InternalName { get; set; }
        public bool IsNaturalLanguage { get; set; } = true;

        public string get_LetterSet(BaseLanguageLetterSetEnum letterSet) => LetterSets.TryGetValue(letterSet, out var letters) ? letters : "";

        public void set_LetterSet(BaseLanguageLetterSetEnum letterSet, string letters)
        {
            LetterSets[letterSet] = letters ?? "";
        }

        public IDictionaryDescription AddNew(DictionaryTypeEnum type)
        {
            var description = new DictionaryDescription { Type = type };
            Dictionaries.Add(description);
            return description;
        }

        public void DeleteAll()
        {
            Dictionaries.Clear();
        }
    }

    internal sealed class DictionaryDescription : IDictionaryDescription, IUserDictionaryDescription, IRegExpDictionaryDescription
    {
        internal DictionaryTypeEnum Type;
        internal string Pattern;

        public string FileName { get; set; }
        public int Weight { get; set; }
        public IRegExpDictionaryDescription GetAsRegExpDictionaryDescription() => this;
        public IUserDictionaryDescription GetAsUserDictionaryDescription() => this;

        public void SetText(string pattern)
        {
            Pattern = pattern;
        }
    }

    internal sealed class UserDictionary : IDictionary
    {
        private readonly string path;

        internal UserDictionary(string path)
        {
            this.path = path;
        }

        public string Name { get; set; }

        public void AddWords(IStringsCollection words, IIntsCollection weights)
        {
            File.AppendAllLines(path, words.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim()));
        }
    }
}

namespace ABBYY.Caching.FREngine.ClientCache
{
    // Keeps a fixed number of engines; GetEngine waits (up to the timeout in ms) until one is free.
    public sealed class EnginesPool : IDisposable
    {
        private readonly object sync = new object();
        private readonly Queue<IEngine> free = new Queue<IEngine>();
        private readonly int timeout;

        public EnginesPool(int count, string projectId, int timeout)
        {
            this.timeout = timeout;
            for (int i = 0; i < Math.Max(1, count); i++)
            {
                free.Enqueue(new OcrEngine());
            }
        }

        // Engines here hold no state, so recycling them would change nothing.
        public int AutoRecycleUsageCount { get; set; }

        public IEngine GetEngine()
        {
            lock (sync)
            {
                var deadline = Environment.TickCount64 + timeout;
                while (free.Count == 0)
                {
                    var wait = timeout > 0 ? (int)Math.Max(0, deadline - Environment.TickCount64) : Timeout.Infinite;
                    if (!Monitor.Wait(sync, wait) && free.Count == 0)
                    {
                        throw new TimeoutException("No OCR engine became free within " + timeout + " ms.");
                    }
                }
                return free.Dequeue();
            }
        }

        // restart: the engine holds no state, so it goes back to the pool as it is.
        public void ReleaseEngine(IEngine engine, bool restart)
        {
            lock (sync)
            {
                free.Enqueue(engine);
                Monitor.Pulse(sync);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                free.Clear();
            }
        }
    }
}

namespace Interop.FREngine
{
    // The module names this namespace in a using alias only; a public type makes the namespace exist.
    public static class InteropNamespace
    {
    }
}
