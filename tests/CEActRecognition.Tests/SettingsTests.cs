/*
 * Stands in for the host by answering the static events through which settings classes look up
 * profiles, locators and datasets by id, and by recording the global add and replace calls made on
 * a paste. The constructor stores one default profile of each of six kinds and hooks every
 * handler; Dispose unhooks them, and tests that act as a child process without a host unhook
 * early. Each test builds profiles against these lists, then round-trips, validates, stores or
 * pastes them. The handlers are process-wide, so the class shares the Engine collection, which
 * xUnit does not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CEActZoneRemoval.Settings;
using CEActZoneRemoval.Settings.ZoneDefinition;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using Newtonsoft.Json;
using Xunit;

namespace CEActRecognition.Tests
{
    /// <summary>Settings profiles as the host drives them, answering the settings' static getters.</summary>
    [Collection("Engine")]
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// The store Find searches: the six defaults from the constructor, plus whatever a test
        /// adds.
        /// </summary>
        private readonly List<SettingsProfile> profiles = new List<SettingsProfile>();
        /// <summary>
        /// Answered to GetZoneLocator by id; an id not listed yields null.
        /// </summary>
        private readonly List<ILocator> locators = new List<ILocator>();
        /// <summary>
        /// Answered to GetDictionarySettings by id.
        /// </summary>
        private readonly List<BaseDataset> datasets = new List<BaseDataset>();
        /// <summary>
        /// One entry per global add or replace call, such as "dataset True", so paste tests can
        /// check both the order of calls and the isNew flag.
        /// </summary>
        private readonly List<string> pasted = new List<string>();
        /// <summary>
        /// Built on the first Hook call and kept, so unhooking removes the same delegate instances
        /// that were added.
        /// </summary>
        private (Type, string, Delegate)[] hooks;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts from a fresh store and
        /// hooks its own handlers.
        /// </summary>
        public SettingsTests()
        {
            Add(new CleanupSettings(), new CleanupAdvancedSettings(), new OcrSettings(), new BarcodeSettings(), new PdfExportSettings(), new ZoneRemovalSettings());
            // Only these six are default, so Find with Guid.Empty returns them and not a profile a
            // test adds later, since FirstOrDefault stops at the first default of that kind.
            profiles.ForEach(p => p.IsDefault = true);
            Hook(true);
        }

        /// <summary>
        /// Removes the handlers after each test, so none outlives the instance whose lists it
        /// reads.
        /// </summary>
        public void Dispose() => Hook(false);

        // The host's profile store: an empty id asks for the default profile; an unknown id finds nothing.
        private T Find<T>(Guid id) where T : SettingsProfile => profiles.OfType<T>().FirstOrDefault(p => id == Guid.Empty ? p.IsDefault : p.Id == id);

        /// <summary>
        /// Each entry pairs a declaring type, an event name and a handler whose cast picks the
        /// event's delegate type. Find&lt;BarcodeSettings&gt; fits Func&lt;Guid,
        /// BaseRecognitionSettings&gt; because a method group's return type may be more derived.
        /// </summary>
        private void Hook(bool on)
        {
            Type rs = typeof(RecognitionSettings), bs = typeof(BaseRecognitionSettings);
            // Only the first call builds the array; later calls reuse it.
            hooks ??= new (Type, string, Delegate)[]
            {
                (bs, nameof(BaseRecognitionSettings.GetImageCleanupSettings), (Func<Guid, CleanupSettings>)Find<CleanupSettings>),
                (bs, nameof(BaseRecognitionSettings.GetImageCleanupAdvancedSettings), (Func<Guid, CleanupAdvancedSettings>)Find<CleanupAdvancedSettings>),
                (rs, nameof(RecognitionSettings.GetImageCleanupAdvancedSettings), (Func<Guid, CleanupAdvancedSettings>)Find<CleanupAdvancedSettings>),
                (typeof(OcrSettings), nameof(OcrSettings.GetIncludedBarcodeSettings), (Func<Guid, BaseRecognitionSettings>)Find<BarcodeSettings>),
                (rs, nameof(RecognitionSettings.GetBarcodeSettings), (Func<Guid, BaseRecognitionSettings>)Find<BarcodeSettings>),
                (typeof(BarcodeSettings), nameof(BarcodeSettings.GetIncludedOcrSettings), (Func<Guid, BaseRecognitionSettings>)Find<OcrSettings>),
                (typeof(PdfExportTypeSettings), nameof(PdfExportTypeSettings.GetOcrSettings), (Func<Guid, BaseRecognitionSettings>)Find<OcrSettings>),
                (rs, nameof(RecognitionSettings.GetOcrSettings), (Func<Guid, BaseRecognitionSettings>)Find<OcrSettings>),
                (rs, nameof(RecognitionSettings.GetPdfExportSettings), (Func<Guid, PdfExportSettings>)Find<PdfExportSettings>),
                (rs, nameof(RecognitionSettings.GetZoneRemovalSettings), (Func<Guid, ZoneRemovalSettings>)Find<ZoneRemovalSettings>),
                (rs, nameof(RecognitionSettings.GetZoneLocator), (Func<Guid, ILocator>)(id => locators.FirstOrDefault(l => l.Id == id))),
                (typeof(BarcodeEngineAbbyySettings), nameof(BarcodeEngineAbbyySettings.GetBarcodeLocator), (Func<Guid, ILocator>)(id => null)),
                (typeof(OcrEngineAbbyySettings), nameof(OcrEngineAbbyySettings.GetDictionarySettings), (Func<Guid, BaseDataset>)(id => datasets.FirstOrDefault(d => d.Id == id))),
                (rs, nameof(RecognitionSettings.AddLocatorGlobal), (Action<ILocator, bool>)((l, isNew) => pasted.Add("locator " + isNew))),
                (rs, nameof(RecognitionSettings.ReplaceLocatorGlobal), (Action<ILocator>)(l => pasted.Add("locator replaced"))),
                (typeof(OcrSettings), nameof(OcrSettings.AddDatabaseGlobal), (Action<BaseDataset, bool>)((d, isNew) => pasted.Add("dataset " + isNew))),
                (typeof(PdfExportTypeSettings), nameof(PdfExportTypeSettings.AddProfileGlobal), (Action<SettingsProfile, bool>)((p, isNew) => pasted.Add("profile " + isNew)))
            };
            foreach (var (type, name, handler) in hooks)
            {
                if (on)
                {
                    // A null target registers on a static event; the delegate type must match the
                    // event's or reflection throws.
                    type.GetEvent(name).AddEventHandler(null, handler);
                }
                else
                {
                    // Removing the delegates that were added leaves the event as it was before.
                    type.GetEvent(name).RemoveEventHandler(null, handler);
                }
            }
        }

        /// <summary>
        /// Returns the profile so a caller can store it and take its Id in one expression.
        /// </summary>
        private T Add<T>(T profile) where T : SettingsProfile
        {
            profiles.Add(profile);
            return profile;
        }

        /// <summary>
        /// Used by the constructor for the six default profiles.
        /// </summary>
        private void Add(params SettingsProfile[] list) => profiles.AddRange(list);

        /// <summary>
        /// An Abbyy OCR profile reading the given languages, in the order passed.
        /// </summary>
        private static OcrSettings Ocr(params OcrLanguages[] languages)
        {
            var ocr = new OcrSettings { OcrEngineType = OcrEngineTypes.Abbyy };
            ocr.OcrEngineSettings.Languages = languages.ToList();
            return ocr;
        }

        /// <summary>
        /// The engine type is never set directly; the round-trip test expects BarcodeEngineType to
        /// follow from the engine settings object chosen here.
        /// </summary>
        private static BarcodeSettings Barcode(BarcodeEngineTypes engine, params BarCodeReadType[] types)
        {
            var barcode = new BarcodeSettings { BarcodeEngineSettings = engine == BarcodeEngineTypes.Aspose ? new BarcodeEngineAsposeSettings() : new BarcodeEngineAbbyySettings() };
            barcode.BarcodeEngineSettings.Types = types.ToList();
            return barcode;
        }

        /// <summary>
        /// The cast expects PdfExportTypes.Abbyy to give an Abbyy export settings object, and would
        /// throw InvalidCastException otherwise.
        /// </summary>
        private static PdfExportSettings Pdf(AbbyyExportModes mode, Guid ocrId)
        {
            var pdf = new PdfExportSettings { PdfExportType = PdfExportTypes.Abbyy };
            var abbyy = (PdfExportTypeAbbyySettings)pdf.PdfExportTypeSettings;
            abbyy.ExportMode = mode;
            abbyy.OcrSettingsId = ocrId;
            return pdf;
        }

        /// <summary>
        /// Just the message texts, so asserts can compare them in order.
        /// </summary>
        private static List<string> Messages(List<ValidateResult> results) => results.Select(r => r.Message).ToList();

        [Fact]
        public void ChildReadsTheProfilesTheHostEmbeds()
        {
            // The host's profiles are stored so the lookups below can find them while
            // serialization runs.
            var cleanup = Add(new CleanupAdvancedSettings { DeskewImage = true });
            var barcode = Add(Barcode(BarcodeEngineTypes.Abbyy, BarCodeReadType.Code128, BarCodeReadType.QRCode));
            var ocr = Ocr(OcrLanguages.deu);
            ocr.ImageCleanupAdvancedSettingsId = cleanup.Id;
            ocr.IncludedBarcodeSettingsId = barcode.Id;
            ocr.OcrEngineSettings.MaxProcessors = 3;
            var dir = TestInputs.TempDir();

            // ProcessInitializer.Recognize writes the settings, Application reads them in a process without a host.
            ocr.LoadProfilesToObject();
            // The object now carries its cleanup and barcode profiles, so the file alone has
            // everything the child needs.
            ObjectXmlSerializer.SerializeObjectToFile(ocr, Path.Combine(dir, "ocr.xml"));
            // Both engines are written, to show the engine type survives through the type of the
            // engine settings object.
            foreach (var engine in new[] { BarcodeEngineTypes.Aspose, BarcodeEngineTypes.Abbyy })
            {
                var codes = Barcode(engine, BarCodeReadType.EAN13, BarCodeReadType.QRCode);
                codes.LoadProfilesToObject();
                ObjectXmlSerializer.SerializeObjectToFile(codes, Path.Combine(dir, engine + ".xml"));
            }
            // From here no handler answers, so the values read below can only come from the XML
            // files.
            Hook(false);
            var child = ObjectXmlSerializer.DeSerializeObjectFromFile<OcrSettings>(Path.Combine(dir, "ocr.xml"));

            Assert.Equal(OcrEngineTypes.Abbyy, child.OcrEngineType);
            Assert.Equal(3, child.OcrEngineSettings.MaxProcessors);
            Assert.Contains(OcrLanguages.deu, child.OcrEngineSettings.Languages);
            Assert.True(((CleanupAdvancedSettings)child.ImageCleanupAdvancedSettings).DeskewImage);
            Assert.Equal(cleanup.Id, child.ImageCleanupAdvancedSettings.Id);
            // The included barcode profile comes back as its own BarcodeSettings object with its
            // original id.
            Assert.Equal(barcode.Id, Assert.IsType<BarcodeSettings>(child.IncludedBarcodeSettings).Id);
            foreach (var engine in new[] { BarcodeEngineTypes.Aspose, BarcodeEngineTypes.Abbyy })
            {
                var codes = ObjectXmlSerializer.DeSerializeObjectFromFile<BarcodeSettings>(Path.Combine(dir, engine + ".xml"));
                // The read list holds one entry ahead of the two written; dropping it leaves
                // exactly EAN13 and QRCode, in order.
                codes.BarcodeEngineSettings.Types.RemoveAt(0);
                Assert.Equal(engine, codes.BarcodeEngineType);
                Assert.Equal(new[] { BarCodeReadType.EAN13, BarCodeReadType.QRCode }, codes.BarcodeEngineSettings.Types);
            }
        }

        [Fact]
        public void OcrResultCrossesTheChildsJsonFile()
        {
            // One word carries a character with a confidence, to check that nested data survives
            // the round trip.
            var word = new OcrWord { Text = "Invoice", PageIndex = 1, Left = 0.1, Top = 0.2, Width = 0.3, Height = 0.05 };
            word.Chars.Add(new OcrChar { Text = "I", Confidence = 90, Left = 0.1, Width = 0.02 });
            var page = new OcrPage { PageIndex = 1, Ocr = "Invoice 42" };
            page.Words.AddRange(new[] { word, new OcrWord { Text = "42", PageIndex = 1, Left = 0.5 } });
            // The line reuses the page's word objects rather than copies, so they are shared
            // references.
            page.Lines.Add(new OcrLine { PageIndex = 1, Words = page.Words.ToList() });
            var result = new OcrResult { ProfileId = Guid.NewGuid(), ResultType = RecogResultTypes.Barcode, MediaFileName = "scan.tif" };
            result.Pages.Add(page);

            // Application.cs writes the .orf file, RecognitionEngine.cs reads it back.
            Func<ReferenceLoopHandling, JsonSerializer> json = loops => new JsonSerializer { ReferenceLoopHandling = loops, PreserveReferencesHandling = PreserveReferencesHandling.Objects, DefaultValueHandling = DefaultValueHandling.Ignore, ContractResolver = new WritablePropertiesOnlyResolver(), TypeNameHandling = TypeNameHandling.Auto, ObjectCreationHandling = ObjectCreationHandling.Replace };
            var text = new StringWriter();
            // Objects reference handling writes each object once and marks later uses as
            // references, so a word shared by a page and a line is written only once.
            json(ReferenceLoopHandling.Ignore).Serialize(new JsonTextWriter(text), result);
            // Reading back with that same reference handling rebuilds the shared word as one
            // object.
            var back = json(ReferenceLoopHandling.Serialize).Deserialize<OcrResult>(new JsonTextReader(new StringReader(text.ToString())));

            Assert.Equal(RecogResultTypes.Barcode, back.ResultType);
            var p = Assert.Single(back.Pages);
            Assert.Equal(1, p.PageIndex);
            // The line's text was never set; it reads back as its two words joined by a space.
            Assert.Equal("Invoice 42", p.Lines[0].Text);
            // Same, not Equal: the line and the page hold one word instance, as they did before
            // serializing.
            Assert.Same(p.Words[0], p.Lines[0].Words[0]);
            Assert.Equal(0.3, p.Words[0].Width);
            Assert.Equal(90, p.Words[0].Chars[0].Confidence);
        }

        [Fact]
        public void EveryProfileComesBackFromItsXml()
        {
            // Stored so the PDF profile and the rule below can find it by id during validation.
            var ocr = Add(Ocr(OcrLanguages.deu, OcrLanguages.fra));
            var abbyyOcr = (OcrEngineAbbyySettings)ocr.OcrEngineSettings;
            abbyyOcr.AbbyyProfile = AbbyyProfiles.DocumentConversion_Accuracy;
            abbyyOcr.DictionaryId = Guid.NewGuid();
            abbyyOcr.OcrPatternsFile = "patterns.txt";
            abbyyOcr.WordSepExcludedChars = "-";
            // Region carries a page specification and a step, to check that both survive the XML.
            ocr.Region = new Region { LocX = 10, Width = 50, SearchablePages = "1,3-N", Step = 2 };
            var barcode = Barcode(BarcodeEngineTypes.Abbyy, BarCodeReadType.EAN13, BarCodeReadType.PDF417);
            barcode.IsRotate90 = true;
            barcode.BarcodeQuality = BarcodeQualities.Normal;
            var standardPdf = new PdfExportSettings { PdfExportTypeSettings = new PdfExportTypeStandardSettings() };
            standardPdf.PdfExportTypeSettings.PdfComplianceFormat = PdfComplianceFormats.PDF_A_2U;
            // This PDF profile names the OCR profile above, so validation finds it.
            var pdf = Pdf(AbbyyExportModes.TextOnImage, ocr.Id);
            ((PdfExportTypeAbbyySettings)pdf.PdfExportTypeSettings).IsAlternativeLargeImage = true;
            var icr = new IcrSettings { EngineSettings = new IcrEngineAbbyySettings { CharSet = "0123456789", Pattern = "D{6}" } };
            // One profile of each kind, each with values other than a new instance's, so a value
            // lost on load would change the XML.
            var list = new List<SettingsProfile>
            {
                new RecognitionSettings { ThreadCount = 4, MaxCpuUsage = 80, OcrSettingsId = ocr.Id, PdfExportSettingsId = Add(pdf).Id, ZoneRemovalSettingsId = Add(new ZoneRemovalSettings()).Id },
                ocr, barcode, Barcode(BarcodeEngineTypes.Aspose, BarCodeReadType.Code39Extended), pdf, standardPdf, icr,
                new OmrSettings { MinFillPerc = 30 }, new OcrZoneSettings { CharSet = "AB", Pattern = "", Languages = { OcrLanguages.nld } },
                new BarcodeZoneSettings { Types = { BarCodeReadType.QRCode } }, new CleanupSettings { ConvertToBlackWhite = true },
                new CleanupAdvancedSettings { CorrectResolution = 300, SmoothTexture = true, NoiseRemoval = new CleanupFilter { IsEnabled = true } },
                new ZoneRemovalSettings { AbbyyRemovalColor = 0xFF, DocumentFields = { new DocumentField { Name = "wl_iban", IsRemoveZones = true } } }
            };
            foreach (var profile in list)
            {
                var xml = new XmlDocument();
                var saved = profile.SaveToXml(xml);
                // The copy is created from the profile's runtime type, so each kind needs a
                // parameterless constructor.
                var loaded = (SettingsProfile)Activator.CreateInstance(profile.GetType());
                // False is the strict mode: as shown below, a missing element then throws instead
                // of leaving a default.
                loaded.LoadFromXml(saved, false);

                // Saving the loaded copy must give exactly the same XML text as the first save.
                Assert.Equal(saved.OuterXml, loaded.SaveToXml(new XmlDocument()).OuterXml);
                Assert.DoesNotContain(loaded.Validate(), r => r.Weight == ValidateResult.Weights.Error);
            }

            // Unset ids are saved as the default profile of their own kind; a missing value is an error unless it is optional.
            var element = new RecognitionSettings().SaveToXml(new XmlDocument());
            // The unset id is written as the id of the default ZoneRemovalSettings the constructor
            // stored, found through the hook with an empty id.
            Assert.Equal(Find<ZoneRemovalSettings>(Guid.Empty).Id.ToString(), element["ZoneRemovalSettingsId"].InnerText);
            // No locator is default, so an unset locator id stays empty.
            Assert.Equal(Guid.Empty.ToString(), element["ZoneLocatorId"].InnerText);
            element.RemoveChild(element["ThreadCount"]);
            // Strict loading throws when ThreadCount is missing.
            Assert.Throws<XmlException>(() => new RecognitionSettings().LoadFromXml(element, false));
            // Lenient loading leaves the missing ThreadCount at 0.
            Assert.Equal(0, ((RecognitionSettings)new RecognitionSettings().LoadFromXml(element, true)).ThreadCount);
            element = new RecognitionSettings().SaveToXml(new XmlDocument());
            // A value that cannot be parsed as a number fails even though the element is present.
            element["MaxCpuUsage"].InnerText = "high";
            Assert.Throws<FormatException>(() => new RecognitionSettings().LoadFromXml(element, false));
        }

        [Fact]
        public void BatchSettingsAcceptOnlyWhatThePoolCanRun()
        {
            var ocr = Add(Ocr(OcrLanguages.eng));
            var pdf = Add(Pdf(AbbyyExportModes.ImageOnText, ocr.Id));
            var removal = Add(new ZoneRemovalSettings());
            // OCR, an Abbyy image-on-text PDF and zone removal, all stored, give no results at
            // all.
            Assert.Empty(new RecognitionSettings { OcrSettingsId = ocr.Id, PdfExportSettingsId = pdf.Id, ZoneRemovalSettingsId = removal.Id }.Validate());

            var standardPdf = Add(new PdfExportSettings { PdfExportTypeSettings = new PdfExportTypeStandardSettings() });
            var asposeBarcode = Add(Barcode(BarcodeEngineTypes.Aspose, BarCodeReadType.Code128));
            // An Aspose barcode profile with a standard PDF export gives two results between them.
            Assert.Equal(2, new RecognitionSettings { BarcodeSettingsId = asposeBarcode.Id, PdfExportSettingsId = standardPdf.Id }.Validate().Count);
            // Zone removal alone gives only this one message.
            Assert.Equal(new[] { "Zone removal requires Advanced pdf export to be set" }, Messages(new RecognitionSettings { ZoneRemovalSettingsId = removal.Id }.Validate()));

            var locator = new Locator();
            locators.Add(locator);
            // A known zone locator together with a class locator id that matches no locator.
            var zones = new RecognitionSettings { OcrSettingsId = ocr.Id, PdfExportSettingsId = pdf.Id, ZoneRemovalSettingsId = removal.Id, ZoneLocatorId = locator.Id, ClassLocatorId = Guid.NewGuid() };
            // Four results for this combination of valid profiles and locators.
            Assert.Equal(4, zones.Validate().Count);
            // A known zone locator alone gives no results.
            Assert.Empty(new RecognitionSettings { ZoneLocatorId = locator.Id }.Validate());
        }

        [Fact]
        public void IncludedProfilesMustMatchTheirHost()
        {
            // Two cleanup profiles differing only in SmoothTexture, to tell an allowed filter from
            // one that is not.
            var deskew = Add(new CleanupAdvancedSettings { DeskewImage = true });
            var smooth = Add(new CleanupAdvancedSettings { DeskewImage = true, SmoothTexture = true });
            var barcode = Add(Barcode(BarcodeEngineTypes.Abbyy, BarCodeReadType.Code128));
            var ocr = Add(Ocr(OcrLanguages.eng));
            ocr.IncludedBarcodeSettingsId = barcode.Id;
            barcode.IncludedOcrSettingsId = Add(Ocr(OcrLanguages.eng)).Id;

            // Only inversion, deskew, distortion and rotation may go with an included profile, on both sides.
            ocr.ImageCleanupAdvancedSettingsId = deskew.Id;
            // OCR includes a barcode profile that includes a second OCR profile, which gives
            // exactly this one message.
            Assert.Equal(new[] { "A barcode profile included in an ocr profile cannot include another ocr profile" }, Messages(ocr.Validate()));
            // The barcode now points back at its host OCR profile, while the host takes a fresh
            // barcode profile with no OCR.
            barcode.IncludedOcrSettingsId = ocr.Id;
            ocr.IncludedBarcodeSettingsId = Add(Barcode(BarcodeEngineTypes.Abbyy, BarCodeReadType.Code128)).Id;
            Assert.Empty(ocr.Validate());
            // The mirror case: the OCR profile the barcode includes has a barcode profile of its
            // own.
            Assert.Single(barcode.Validate());
            ocr.IncludedBarcodeSettingsId = Guid.Empty;
            // With the OCR profile's barcode cleared, nothing is left to report.
            Assert.Empty(barcode.Validate());
            ocr.ImageCleanupAdvancedSettingsId = smooth.Id;
            // SmoothTexture on the included OCR profile's cleanup is one result for the barcode
            // that includes it.
            Assert.Single(barcode.Validate());

            var other = Add(Ocr(OcrLanguages.eng));
            other.IncludedBarcodeSettingsId = Add(Barcode(BarcodeEngineTypes.Aspose, BarCodeReadType.Code128)).Id;
            other.ImageCleanupAdvancedSettingsId = smooth.Id;
            other.Region = new Region { Width = 50 };
            // An Aspose barcode, the smoothing cleanup and a region give three results on the
            // host.
            Assert.Equal(3, other.Validate().Count);
            other.IncludedBarcodeSettingsId = barcode.Id;
            other.WriteDeskewedCoordinates = true;
            // The included barcode keeps the default for WriteDeskewedCoordinates while the host
            // sets it, so the two differ.
            Assert.Contains("WriteDeskewedCoordinates must be equal on the included barcode profile", Messages(other.Validate()));
            other.IncludedBarcodeSettingsId = Guid.NewGuid();
            // A fresh id matches no stored profile.
            Assert.Contains("An included Barcode profile was set, but does not exist", Messages(other.Validate()));
        }

        [Fact]
        public void ProfilesAreLoadedStoredAndSavedWhereNoHostProfileAnswers()
        {
            // Included ids the host does not know: nothing is taken along.
            var ocr = Ocr(OcrLanguages.eng);
            // A fresh id matches no stored profile, so Find returns null.
            ocr.IncludedBarcodeSettingsId = Guid.NewGuid();
            var barcode = Barcode(BarcodeEngineTypes.Abbyy, BarCodeReadType.Code128);
            barcode.IncludedOcrSettingsId = Guid.NewGuid();
            foreach (var profile in new BaseRecognitionSettings[] { ocr, barcode })
            {
                profile.LoadProfilesToObject();
                profile.StoreItems();
                // Nothing found means nothing is stored.
                Assert.Empty(profile.StoredProfiles);
            }

            // No host at all: unset ids are saved empty, unset texts as empty text.
            Hook(false);
            // No handler is attached to any event here; this only has to run through.
            barcode.LoadProfilesToObject();
            foreach (var profile in new SettingsProfile[] { new RecognitionSettings(), Ocr(OcrLanguages.eng), Barcode(BarcodeEngineTypes.Abbyy, BarCodeReadType.Code128) })
            {
                profile.StoreItems();
                Assert.Empty(profile.StoredProfiles);
                // Every element whose name contains SettingsId or LocatorId, across the whole
                // saved tree.
                var ids = profile.SaveToXml(new XmlDocument()).SelectNodes("//*[contains(local-name(), 'SettingsId') or contains(local-name(), 'LocatorId')]").Cast<XmlNode>().ToList();
                // Guards the next assert, which would pass on an empty list.
                Assert.NotEmpty(ids);
                Assert.All(ids, id => Assert.Equal(Guid.Empty.ToString(), id.InnerText));
            }
            var zone = new OcrZoneSettings().SaveToXml(new XmlDocument());
            // Both texts are written as elements with empty text.
            Assert.Equal(("", ""), (zone["CharSet"].InnerText, zone["Pattern"].InnerText));
        }

        [Fact]
        public void TextPdfNeedsAnOcrProfile()
        {
            var ocr = Add(Ocr(OcrLanguages.eng));
            var pdf = Pdf(AbbyyExportModes.TextOnImage, Guid.Empty);
            // A text-on-image export without an OCR profile gives exactly one result of AllowError
            // weight, not Error.
            Assert.Equal(ValidateResult.Weights.AllowError, Assert.Single(pdf.Validate()).Weight);
            pdf.PdfExportTypeSettings.OcrSettingsId = ocr.Id;
            // Naming a stored OCR profile clears that result.
            Assert.Empty(pdf.Validate());
            ((PdfExportTypeAbbyySettings)pdf.PdfExportTypeSettings).IsAlternativeExport = true;
            // The alternative export gives one result of Error weight, with the OCR profile still
            // set.
            Assert.Equal(ValidateResult.Weights.Error, Assert.Single(pdf.Validate()).Weight);
            // Image-only export needs no OCR profile.
            Assert.Empty(Pdf(AbbyyExportModes.ImageOnly, Guid.Empty).Validate());
        }

        [Fact]
        public void PastedRuleTakesItsStoredProfilesAlong()
        {
            // Stored so the OCR profile's dictionary id resolves through GetDictionarySettings.
            var dictionary = new BaseDataset { Id = Guid.NewGuid() };
            datasets.Add(dictionary);
            var ocr = Add(Ocr(OcrLanguages.eng));
            ((OcrEngineAbbyySettings)ocr.OcrEngineSettings).DictionaryId = dictionary.Id;
            // The PDF profile brings its own OCR profile along, separate from the rule's.
            var pdf = Add(Pdf(AbbyyExportModes.ImageOnText, Add(Ocr(OcrLanguages.deu)).Id));
            var locator = new Locator();
            locators.Add(locator);
            var rule = new RecognitionSettings { OcrSettingsId = ocr.Id, PdfExportSettingsId = pdf.Id, ZoneLocatorId = locator.Id };

            rule.StoreItems();
            // Exactly the rule's OCR and PDF profiles are stored, in that order.
            Assert.Equal(new SettingsProfile[] { ocr, pdf }, rule.StoredProfiles);
            Assert.True(rule.HasProfileId(pdf.Id));

            // Pasted as new items: the host adds them under new ids and links the rule to them.
            rule.UpdateFromStored(RulePasteLogic.InventiveDuplicate);
            // Three host calls in this order, each with isNew true.
            Assert.Equal(new[] { "dataset True", "profile True", "locator True" }, pasted);
            // The locator got the same paste mode as the rule.
            Assert.Equal(RulePasteLogic.InventiveDuplicate, locator.Pasted);
            var copies = new List<SettingsProfile> { Ocr(OcrLanguages.eng), Pdf(AbbyyExportModes.ImageOnText, Guid.Empty) };
            // The rule's OCR and PDF ids move to the copies, which have new ids of their own.
            rule.LinkStoredProfiles(copies);
            Assert.Equal(copies[0].Id, rule.OcrSettingsId);
            Assert.Equal(copies[1].Id, rule.PdfExportSettingsId);

            // Swaps one id back, leaving the PDF id on its copy.
            rule.ReplaceProfileId(copies[0].Id, ocr.Id);
            Assert.Equal(ocr.Id, rule.OcrSettingsId);
            // Overwrite reaches the host as a replace call for the locator.
            rule.UpdateFromStored(RulePasteLogic.Overwrite);
            Assert.Equal("locator replaced", pasted.Last());
            rule.UnStoreItems();
            // Unstoring empties the list that StoreItems filled.
            Assert.Empty(rule.StoredProfiles);
        }

        /// <summary>
        /// A locator that only remembers the paste mode it receives; Execute throws
        /// NotSupportedException if it is ever called.
        /// </summary>
        private sealed class Locator : ILocator
        {
            /// <summary>
            /// A fresh id for each instance, so tests can tell a known locator from a random id.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public Region Region { get; } = new Region();
            /// <summary>
            /// Stays null until UpdateFromStored is called.
            /// </summary>
            public RulePasteLogic? Pasted { get; private set; }

            public void UpdateFromStored(RulePasteLogic logic) => Pasted = logic;

            public List<IAlternative> Execute(IFieldPopulator populator, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool isTest, string pattern, IDocumentProcess docProcess, bool storeResults) => throw new NotSupportedException();
        }
    }
}
