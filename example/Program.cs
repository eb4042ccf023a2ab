/*
 * Runs one library job from the command line and prints its result, mostly as indented JSON. Main
 * checks the argument count and turns any exception into an error line and exit code 1; Run
 * dispatches on the job name. Most jobs first call Load, which fills the static profiles and
 * fields lists and hooks Find into the settings classes' lookup events, so Profile and Find only
 * work after it. Most file inputs are copied to a temp folder by Work first, and the Host holds
 * the documents and the Units and Pages tallies the jobs print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using CEActImageCleanup.Settings;
using CEActImageCleanup.Settings.Filters;
using CEActRecognition;
using CEActRecognition.Engines;
using CEActRecognition.Settings;
using CEActZoneRemoval.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Example
{
    /// <summary>Plays the workflow host for one library job: builds the documents, answers the settings' lookups, prints the result.</summary>
    public static class Program
    {
        /// <summary>
        /// PAGES for ocr and barcode and INDICES for extract are separated by | and parsed with
        /// int.Parse, so "1|3" selects two entries.
        /// </summary>
        private const string Usage = "usage: <job> <args>; jobs: batch SETTINGS FILE..., ocr SETTINGS FILE [PAGES], barcode SETTINGS FILE [PAGES], "
            + "zones FORM FILE..., pdf SETTINGS FILE, blank FILTER FILE, cleanup SETTINGS FILE, testexport FILE, generated FILE, extract FILE [INDICES], "
            + "licence [SERIAL], settings SETTINGS (PAGES 1-based, INDICES 0-based, e.g. 1|2)";

        /// <summary>
        /// Profiles read from the settings file come first, then one default per kind; Find and
        /// Profile search in that order.
        /// </summary>
        private static readonly List<SettingsProfile> profiles = new List<SettingsProfile>();
        /// <summary>
        /// Field and RegField objects from the settings file; only the zones job uses them.
        /// </summary>
        private static readonly List<object> fields = new List<object>();
        /// <summary>
        /// Progress goes to standard error as type and text, keeping standard output for the
        /// printed result.
        /// </summary>
        private static readonly IProgress<ProgressMessage> progress = new ConsoleProgress<ProgressMessage>(m => Console.Error.WriteLine(m.Type + ": " + m.Text));

        public static int Main(string[] args)
        {
            // Every job needs its name plus one argument, except licence, which may run alone;
            // "ocr" by itself prints the usage and returns 1.
            if (args.Length < 2 && !(args.Length == 1 && args[0] == "licence"))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            try
            {
                Run(args[0], args.Skip(1).ToArray());
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from a job ends here, for example a FormatException from a bad
                // page list or the ArgumentException for an unknown job.
                Console.Error.WriteLine("error: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        private static void Run(string job, string[] a)
        {
            // The host, recognizer and engine are created for every job, even one that uses none
            // of them. All of them share process id 1 and a token that never cancels.
            var host = new Host();
            var recognizer = new Recognizer(progress, host.ProcessId, CancellationToken.None);
            var engine = new OcrEngineAbbyy(progress, host.ProcessId, CancellationToken.None);
            switch (job)
            {
                case "batch":
                    Load(a[0]);
                    host.Documents.AddRange(Work(a.Skip(1)).Select(f => new WorkflowDocument(f, new Medium { FileName = f })));
                    // The pool runs the first non-default RecognitionSettings over all host
                    // documents; both callbacks do nothing.
                    new EnginePoolProcessor(progress, host.ProcessId, CancellationToken.None, d => { }, d => { }).Execute(host, Profile<RecognitionSettings>(), null);
                    Print(new { Media = host.Documents.SelectMany(d => d.Media).Select(m => new { File = Path.GetFileName(m.FileName), Results = m.OcrResults.Select(Summary) }), host.Units, host.Pages });
                    break;
                case "ocr":
                case "barcode":
                    Load(a[0]);
                    var file = Work(a.Skip(1).Take(1))[0];
                    // Only the first file argument is used. "ocr s.xml a.pdf 2|4" passes pages [2,
                    // 4], and without a third argument null is passed.
                    var pages = a.Length > 2 ? a[2].Split('|').Select(int.Parse).ToList() : null;
                    var wfd = new WorkflowDocument(file, new Medium { FileName = file });
                    var results = job == "ocr" ? recognizer.PerformOcr(file, Profile<OcrSettings>(), pages, host, wfd) : recognizer.PerformBarcode(file, Profile<BarcodeSettings>(), pages, host, wfd);
                    Print(new { Results = results.Select(Summary), host.Units, host.Pages });
                    break;
                case "zones":
                    Load(a[0]);
                    host.Documents.AddRange(Work(a.Skip(1)).Select(f => new WorkflowDocument(f, new Medium { FileName = f })));
                    // Both field lists are filtered by interface from the same fields list; the
                    // new Region covers whole pages on every page, and validation images are off.
                    recognizer.PerformZoneRecog(host.Documents, fields.OfType<IZoneLocatorItem>().ToList(), fields.OfType<IZoneLocatorRegField>().ToList(), host, null, new Region(), ValidationExportQualities.None);
                    // Each field prints the values of its result lists; registration fields also
                    // print the found offsets.
                    Print(new
                    {
                        Fields = fields.OfType<Field>().Select(f => new { f.Name, Values = f.Results.Select(r => r.Select(v => v.Value)) }),
                        Registration = fields.OfType<RegField>().Select(f => new { f.Name, Found = f.Results.Select(r => r.Select(v => new { v.Value, v.OffsetX, v.OffsetY })) }),
                        host.Units, host.Pages
                    });
                    break;
                case "pdf":
                    Load(a[0]);
                    Console.WriteLine(recognizer.CreateSearchablePdf(Work(a.Skip(1))[0], Profile<OcrSettings>()));
                    break;
                case "blank":
                    // The filter is read straight from XML without Load, so profiles and lookups
                    // stay empty for this job.
                    var filter = ObjectXmlSerializer.DeSerializeObjectFromFile<BlankPageRemoval>(a[0]);
                    Print(new { BlankPages = engine.GetBlankPagesIndices(Work(a.Skip(1))[0], filter).Select(p => p.PageIndex) });
                    break;
                case "cleanup":
                    Load(a[0]);
                    Console.WriteLine(engine.PerformCleanupTest(Work(a.Skip(1))[0], Profile<CleanupAdvancedSettings>()));
                    break;
                case "testexport":
                    // Here the file is the only argument, so the whole argument list is copied.
                    var src = Work(a)[0];
                    engine.AbbyyTestExport(src);
                    // Lists which of the .xml, .pdf and .png files named after the copy exist
                    // after the export.
                    Console.WriteLine("export: " + string.Join(" ", new[] { ".xml", ".pdf", ".png" }.Select(e => src + e).Where(File.Exists)));
                    engine.AbbyyTestTextExtraction(src);
                    Console.WriteLine("text extraction: " + src + ".xml");
                    break;
                case "generated":
                    // Reads the given path directly, without a work copy.
                    Console.WriteLine(engine.IsPdfTextGenerated(a[0]));
                    break;
                case "extract":
                    // A second argument limits extraction to the listed 0-based pages, such as
                    // "0|2"; the original file is read, not a copy.
                    var extracted = a.Length > 1 ? new PdfReader().ExtractWords(a[0], new OcrResult(), false, a[1].Split('|').Select(int.Parse).ToList()) : new PdfReader().ExtractWords(a[0], new OcrResult(), false);
                    Print(Summary(extracted));
                    break;
                case "licence":
                    AbbyyEngine.InitializeEngine();
                    string refusal = null;
                    try
                    {
                        // A serial from the command line is set; without one, the engine's own key
                        // is applied.
                        if (a.Length > 0)
                        {
                            AbbyyEngine.SetLicense(a[0]);
                        }
                        else
                        {
                            AbbyyEngine.SetEngineLicenseKey(AbbyyEngine.EngineLoader.Engine);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A refused licence is printed in the output instead of failing the job,
                        // so the available keys are still listed.
                        refusal = ex.Message;
                    }
                    Print(new { AvailableLicences = AbbyyEngine.GetLicenseKeys(), Refused = refusal });
                    AbbyyEngine.UnloadEngine();
                    break;
                case "settings":
                    Load(a[0]);
                    // Only profiles from the file are validated, not the added defaults; a null
                    // from Validate prints as null findings.
                    Print(profiles.Where(p => !p.IsDefault).Select(p => new { Profile = p.GetType().Name, p.Name, Findings = p.Validate()?.Select(r => r.Weight + ": " + r.Message) }));
                    break;
                default:
                    throw new ArgumentException("unknown job '" + job + "'; " + Usage);
            }
        }

        /// <summary>The host works on copies of the documents: the inputs are copied to a work folder, where the jobs also write.</summary>
        private static List<string> Work(IEnumerable<string> files)
        {
            // All copies go to one fixed folder and keep their file names, and File.Copy
            // overwrites an existing copy, so later runs reuse the folder.
            var dir = Path.Combine(Path.GetTempPath(), "ceact-example");
            Directory.CreateDirectory(dir);
            return files.Select(f =>
            {
                var copy = Path.Combine(dir, Path.GetFileName(f));
                File.Copy(f, copy, true);
                return copy;
            }).ToList();
        }

        /// <summary>
        /// Reads a profile store: each element is a profile as its SaveToXml wrote it, or a zone locator field (Field, RegField)
        /// as XmlSerializer wrote it; the host adds a default profile of each kind.
        /// </summary>
        private static void Load(string file)
        {
            var xml = new XmlDocument();
            xml.Load(file);
            foreach (XmlElement element in xml.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                // Element names must be full type names. The library assembly is tried first, then
                // this one, and an unknown name throws a TypeLoadException.
                var type = typeof(RecognitionSettings).Assembly.GetType(element.Name) ?? typeof(Program).Assembly.GetType(element.Name, true);
                if (type == typeof(Field) || type == typeof(RegField))
                {
                    // The element itself is the serialized object, so it is passed as the root
                    // with its own name.
                    fields.Add(new XmlSerializer(type, new XmlRootAttribute(element.Name)).Deserialize(new XmlNodeReader(element)));
                    continue;
                }
                // Any other type needs a parameterless constructor and must derive from
                // SettingsProfile, or the cast throws. Loading with optional true lets absent
                // settings keep their constructor defaults.
                var profile = (SettingsProfile)Activator.CreateInstance(type);
                profile.LoadFromXml(element, true);
                profiles.Add(profile);
            }
            // The defaults are appended after the file's profiles, so Find with an empty id
            // returns them.
            var defaults = new SettingsProfile[] { new CleanupSettings(), new CleanupAdvancedSettings(), new OcrSettings(), new BarcodeSettings(), new PdfExportSettings(), new ZoneRemovalSettings(), new OcrZoneSettings(), new IcrSettings(), new OmrSettings() };
            foreach (var profile in defaults)
            {
                profile.IsDefault = true;
                profiles.Add(profile);
            }
            // The settings classes resolve linked profiles through these static events; the
            // locator, class and dictionary lookups always answer null here.
            BaseRecognitionSettings.GetImageCleanupSettings += Find<CleanupSettings>;
            BaseRecognitionSettings.GetImageCleanupAdvancedSettings += Find<CleanupAdvancedSettings>;
            OcrSettings.GetIncludedBarcodeSettings += Find<BarcodeSettings>;
            BarcodeSettings.GetIncludedOcrSettings += Find<OcrSettings>;
            PdfExportTypeSettings.GetOcrSettings += Find<OcrSettings>;
            RecognitionSettings.GetOcrSettings += Find<OcrSettings>;
            RecognitionSettings.GetBarcodeSettings += Find<BarcodeSettings>;
            RecognitionSettings.GetImageCleanupAdvancedSettings += Find<CleanupAdvancedSettings>;
            RecognitionSettings.GetPdfExportSettings += Find<PdfExportSettings>;
            RecognitionSettings.GetZoneRemovalSettings += Find<ZoneRemovalSettings>;
            RecognitionSettings.GetZoneLocator += id => null;
            RecognitionSettings.GetClassLocator += id => null;
            BarcodeEngineAbbyySettings.GetBarcodeLocator += id => null;
            OcrEngineAbbyySettings.GetDictionarySettings += id => null;
        }

        /// <summary>The host's lookup: an empty id gives the default profile of the kind, another id the profile with that id.</summary>
        internal static T Find<T>(Guid id) where T : SettingsProfile
        {
            // Example: Find<OcrSettings>(Guid.Empty) returns the added default OcrSettings, and an
            // id that matches no profile returns null.
            return profiles.OfType<T>().FirstOrDefault(p => id == Guid.Empty ? p.IsDefault : p.Id == id);
        }

        /// <summary>The profile to run: the first of its kind in the settings file.</summary>
        private static T Profile<T>() where T : SettingsProfile
        {
            // Defaults are skipped, so a settings file without this kind throws
            // InvalidDataException even though a default exists.
            return profiles.OfType<T>().FirstOrDefault(p => !p.IsDefault) ?? throw new InvalidDataException("the settings file holds no " + typeof(T).Name);
        }

        private static object Summary(OcrResult r)
        {
            return new { r.ResultType, Pages = r.Pages.Select(p => new { p.PageIndex, Words = p.Words.Select(w => w.Text) }) };
        }

        private static void Print(object value)
        {
            // StringEnumConverter prints enum values as names instead of numbers.
            Console.WriteLine(JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented, new StringEnumConverter()));
        }
    }

    /// <summary>The host's running process: hands out the documents and keeps the licence tallies.</summary>
    public class Host : IDocumentProcess, IWorkflow
    {
        public int ProcessId => 1;
        public List<WorkflowDocument> Documents { get; } = new List<WorkflowDocument>();
        /// <summary>
        /// Both export views return the same Documents list.
        /// </summary>
        public List<WorkflowDocument> CurrentExportDocuments => Documents;
        public IEnumerable<WorkflowDocument> AllExportDocuments => Documents;
        public IWorkflow ISelectedWorkflow => this;
        public bool IgnoreErrorDocuments => false;
        public int Units { get; private set; }
        public int Pages { get; private set; }

        public void UpdateAnonLicense(int units, int pages)
        {
            // The lock keeps both counters consistent when calls arrive concurrently.
            lock (this)
            {
                Units += units;
                Pages += pages;
            }
        }
    }

    /// <summary>A text, checkmark or image field of a zone locator; zones in percent of the page, its settings profile by id.</summary>
    public class Field : IZoneLocatorTextField, IZoneLocatorOmrField
    {
        /// <summary>
        /// Each instance gets a fresh id, which the XML value replaces when present.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Region Region { get; set; } = new Region();
        public ZoneLocatorFieldTypes Type { get; set; }
        public Guid ProfileId { get; set; }
        public int CellCount { get; set; }
        public string ReturnValueTrue { get; set; } = "X";
        public string ReturnValueFalse { get; set; } = "";
        /// <summary>
        /// Resolved on every read: the profile with ProfileId, or else the default of that kind.
        /// XmlIgnore keeps these lookups and the run-time lists out of the XML.
        /// </summary>
        [XmlIgnore] public SettingsProfile OcrZoneSettings => Program.Find<OcrZoneSettings>(ProfileId) ?? Program.Find<OcrZoneSettings>(Guid.Empty);
        [XmlIgnore] public SettingsProfile IcrSettings => Program.Find<IcrSettings>(ProfileId) ?? Program.Find<IcrSettings>(Guid.Empty);
        [XmlIgnore] public SettingsProfile OmrSettings => Program.Find<OmrSettings>(ProfileId) ?? Program.Find<OmrSettings>(Guid.Empty);
        [XmlIgnore] public List<int> OffsetsX { get; } = new List<int>();
        [XmlIgnore] public List<int> OffsetsY { get; } = new List<int>();
        [XmlIgnore] public List<List<IAlternative>> Results { get; } = new List<List<IAlternative>>();
    }

    /// <summary>A registration field: a word matching Pattern expected at (PositionX, PositionY) percent.</summary>
    public class RegField : IZoneLocatorRegField
    {
        public string Name { get; set; }
        public Region Region { get; set; } = new Region();
        public Guid ProfileId { get; set; }
        public string Pattern { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        /// <summary>
        /// Same fallback as Field: the profile with ProfileId, or else the default OcrZoneSettings.
        /// </summary>
        [XmlIgnore] public SettingsProfile OcrZoneSettings => Program.Find<OcrZoneSettings>(ProfileId) ?? Program.Find<OcrZoneSettings>(Guid.Empty);
        [XmlIgnore] public List<List<IAlternative>> Results { get; } = new List<List<IAlternative>>();
    }
}
