/*
 * Wraps the FineReader engine behind one lazily created, process-wide loader and picks which
 * license that engine uses. The EngineLoader property creates the loader on first access through
 * InitializeEngine, which loads the text-extraction, barcode and layout modules, then licenses the
 * engine from keys in Global via SetLicense. UnloadEngine and SetLicense both close the shared
 * ZoneEngineAbbyy.frDocument before they dispose or relicense the engine. Other helpers build
 * recognition languages and user dictionaries, join language names, combine barcode types into one
 * flag value and report license volume.
 */
using CECommon.Structures;
using CEActZoneRemoval;
using CEActRecognition.Settings;
using FREngine;
using CECommon;
using CECommon.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// All state is static, so every caller in the process shares one engine loader and one current
    /// license.
    /// </summary>
    public static class AbbyyEngine
    {
        public static List<FRDocument> FRDocuments { get; set; } = new List<FRDocument>();
        /// <summary>
        /// Backing field that stays null until first initialization and again after UnloadEngine. A
        /// null value here is what makes the next EngineLoader read build a new engine.
        /// </summary>
        static EngineLoader? engineLoader;
        /// <summary>
        /// Reading this property may start the engine, and it throws whatever InitializeEngine
        /// throws. The setter accepts null, which UnloadEngine uses to force a rebuild on the next
        /// read.
        /// </summary>
        public static EngineLoader EngineLoader
        {
            get
            {
                if (engineLoader == null)
                    InitializeEngine();
                return engineLoader;
            }
            set
            {
                engineLoader = value;
            }
        }
        /// <summary>
        /// Does nothing if a loader already exists. Other failures get three tries in all: attempt
        /// goes 0, 1, 2, and a failure while attempt is 2 becomes a RestartRequiredException.
        /// </summary>
        public static void InitializeEngine(string? folder = null)
        {
            int attempt = 0;
            if (engineLoader == null)
            {
                while (attempt < 3)
                {
                    try
                    {
                        // If this throws, the catch block below decides whether to retry.
                        engineLoader = new EngineLoader(folder);
                        engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_TextExtraction);
                        engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_BarcodeProcessing);
                        engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_LayoutAnalysis);
                        // License priority: the single-viewer assembly always passes the fixed
                        // key. Otherwise the designer key wins if it is non-blank, then the fixed
                        // key. If both are blank, SetLicense is not called.
                        if (Global.ExecutingAssembly == ExecutingAssembly.FiremarkSingleViewer)
                            SetLicense(Global.AbbyyLicenseKeyFixed);
                        else if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyDesigner))
                            SetLicense(Global.AbbyyLicenseKeyDesigner);
                        else if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyFixed))
                            SetLicense(Global.AbbyyLicenseKeyFixed);
                        // Leaves the retry loop once modules and license are set.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A "no free licenses" message waits 500 ms and retries without advancing
                        // attempt. These retries are not counted against the three tries.
                        if (ex.Message.Contains("There are no free licenses"))
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                        else if (attempt < 2)
                        {
                            // Tears down the partly built engine and runs the collector and
                            // pending finalizers before the next try, so the failed instance is
                            // released first.
                            UnloadEngine();
                            GC.Collect();
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            attempt++;
                            continue;
                        }
                        else
                        {
                            throw new RestartRequiredException(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SetLicense, this works on an engine passed in by the caller. It also stores the
        /// chosen serial in Global.AbbyyLicenseKeyActive.
        /// </summary>
        public static void SetEngineLicenseKey(IEngine engine)
        {
            ILicense? license;
            if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyFixed))
            {
                // With a fixed key configured, only that serial is looked up. If Find returns
                // null, the engine's license and the active-key global stay unchanged, and no
                // exception is raised.
                license = engine.GetAvailableLicenses(GetCustomerProjectId(), "0").Find(Global.AbbyyLicenseKeyFixed);

                if (license != null)
                {
                    engine.SetCurrentLicense(license, false);
                    Global.AbbyyLicenseKeyActive = license.SerialNumber;
                }
            }
            else
            {
                // With no fixed key, the available licenses are scanned twice.
                var availableLicenses = engine.GetAvailableLicenses(GetCustomerProjectId(), "0");
                foreach (var l in availableLicenses)
                {
                    license = l;
                    // First pass: accept only licenses whose page counter has a refresh period and
                    // more than 100 pages left. Exactly 100 left does not qualify.
                    if (license.get_VolumeRefreshingPeriod(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed) != VolumeRefreshingPeriodEnum.VolumeRefreshingPeriod_None &&
                        license.get_VolumeRemaining(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed) > 100)
                    {
                        engine.SetCurrentLicense(license, false);
                        Global.AbbyyLicenseKeyActive = license.SerialNumber;
                        return;
                    }
                }
                // Second pass, reached only if the first found nothing: accept non-refreshing
                // licenses with more than 100 pages left. Example: a non-refreshing license with
                // 500 pages and a refreshing one with 150 both qualify, but the refreshing one is
                // picked because its pass runs first.
                foreach (var l in availableLicenses)
                {
                    license = l;
                    if (license.get_VolumeRefreshingPeriod(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed) == VolumeRefreshingPeriodEnum.VolumeRefreshingPeriod_None &&
                        license.get_VolumeRemaining(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed) > 100)
                    {
                        engine.SetCurrentLicense(license, false);
                        Global.AbbyyLicenseKeyActive = license.SerialNumber;
                        return;
                    }
                }
                // Reached when no license in either pass qualifies.
                throw new Exception("No valid ABBYY license found.");
            }
        }

        /// <summary>
        /// A blank serial does nothing. An unknown serial throws.
        /// </summary>
        public static void SetLicense(string serial)
        {
            if (!string.IsNullOrWhiteSpace(serial))
            {
                // The shared zone document is closed and cleared before the license switch, so it
                // is not left open across the change.
                if (ZoneEngineAbbyy.frDocument != null)
                {
                    ZoneEngineAbbyy.frDocument.Close();
                    ZoneEngineAbbyy.frDocument = null;
                    GC.WaitForPendingFinalizers();
                }

                // Reading EngineLoader here does not re-enter InitializeEngine when called from
                // there, because engineLoader is already assigned by then. Called elsewhere, it
                // may create the engine first.
                ILicense license = EngineLoader.Engine.GetAvailableLicenses(GetCustomerProjectId(), "0").Find(serial);
                if (license != null)
                {
                    // The serial is not written to Global.AbbyyLicenseKeyActive here.
                    engineLoader.Engine.SetCurrentLicense(license, false);
                }
                else
                    throw new Exception("ABBYY license '" + serial + "' is not valid");
            }
        }

        /// <summary>
        /// Can be called repeatedly. Each step checks for null first, so nothing is closed or
        /// disposed twice.
        /// </summary>
        public static void UnloadEngine()
        {
            // Closes the zone document before the engine is disposed.
            if (ZoneEngineAbbyy.frDocument != null)
            {
                ZoneEngineAbbyy.frDocument.Close();
                ZoneEngineAbbyy.frDocument = null;
                GC.WaitForPendingFinalizers();
            }
            if (engineLoader != null)
            {
                EngineLoader.Dispose();
                // Going through the property setter clears the field, so the next EngineLoader
                // read builds a fresh engine.
                EngineLoader = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Returns a fixed string that every GetAvailableLicenses call in this class passes as the
        /// project id.
        /// </summary>
        internal static string GetCustomerProjectId()
        {
            return "YOUR_CUSTOMER_PROJECT_ID";
        }

        /// <summary>
        /// Returns lang unchanged when no dictionary path is given. Otherwise it adds a base
        /// language backed by a compiled .amd dictionary, building it if needed. If lang is null, a
        /// new text language from a fresh language database is used instead.
        /// </summary>
        internal static ITextLanguage GenerateDictionary(string dictionaryPath, ITextLanguage lang, bool dictionaryOnly, IEngine engine)
        {
            if (string.IsNullOrWhiteSpace(dictionaryPath) == true)
                return lang;
                
            ILanguageDatabase loLanguageDB = engine.CreateLanguageDatabase();
            ITextLanguage abbyyLang = loLanguageDB.CreateTextLanguage();
            if (lang == null)
                lang = abbyyLang;
            // Every call adds another base language to lang. The caller's object is changed as
            // well as returned.
            IBaseLanguage abbyyBaseLang = lang.BaseLanguages.AddNew();
            abbyyBaseLang.get_LetterSet(BaseLanguageLetterSetEnum.BLLSet_Accented);
            // Limits recognition in this base language to ASCII letters, digits, hyphen and space.
            abbyyBaseLang.set_LetterSet(BaseLanguageLetterSetEnum.BLLSet_Accented, "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789- ");
            abbyyBaseLang.InternalName = "BL" + Path.GetFileNameWithoutExtension(dictionaryPath);
            abbyyBaseLang.AllowWordsFromDictionaryOnly = dictionaryOnly;

            // The compiled dictionary's name carries the source file's UTC last-write time. For
            // "words.txt" it becomes "words_" plus a 17-digit stamp plus ".amd" in the same
            // folder. Editing the source changes the name, so the dictionary is rebuilt; an
            // unchanged source reuses the existing file.
            string amdPath = Path.Combine(Path.GetDirectoryName(dictionaryPath), Path.GetFileNameWithoutExtension(dictionaryPath) +
                File.GetLastWriteTimeUtc(dictionaryPath).ToString("_yyyyMMddHHmmssfff")) + ".amd";

            if (!File.Exists(amdPath))
            {
                // The new dictionary is always created as Dutch, whatever languages were selected
                // elsewhere.
                IDictionary abbyyDict = loLanguageDB.CreateNewDictionary(amdPath, LanguageIdEnum.LIDutch);
                abbyyDict.Name = "DIC" + Path.GetFileNameWithoutExtension(dictionaryPath);

                string[] lines = null;
                // Read the word list up to five times, sleeping 500 ms between tries. The fifth
                // failure is rethrown.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        // Each line of the file, read as ISO-8859-1, becomes one word, including
                        // blank lines.
                        lines = File.ReadAllLines(dictionaryPath, Encoding.GetEncoding("iso-8859-1"));
                    }
                    catch (Exception)
                    {
                        if (i < 4)
                            System.Threading.Thread.Sleep(500);
                        else
                            throw;
                        continue;
                    }
                    break;
                }
                IStringsCollection words = engine.CreateStringsCollection();
                IIntsCollection counts = engine.CreateIntsCollection();

                foreach (string line in lines)
                {
                    words.Add(line);
                    // Every word gets the same frequency, 100.
                    counts.Add(100);
                }
                abbyyDict.AddWords(words, counts);
                words = null;
                counts = null;

                // Removes older builds of this dictionary, leaving the current one. A file is
                // deleted only when it has the same "<name>_" prefix and the same filename length.
                // Other .amd files in the folder, including other dictionaries, are kept.
                DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(dictionaryPath));
                foreach (FileInfo file in di.GetFiles("*.amd", SearchOption.TopDirectoryOnly))
                {
                    if (!file.FullName.Equals(amdPath, StringComparison.InvariantCultureIgnoreCase) &&
                        file.Name.Length == Path.GetFileName(amdPath).Length &&
                        file.Name.StartsWith(Path.GetFileNameWithoutExtension(dictionaryPath) + "_"))
                    {
                        file.Delete();
                    }
                }
            }
            IDictionaryDescriptions Descs = abbyyBaseLang.DictionaryDescriptions;
            // Existing dictionary descriptions on the new base language are cleared, so the user
            // dictionary below is its only one.
            Descs.DeleteAll();
            IUserDictionaryDescription UserDictDesc = Descs.AddNew(DictionaryTypeEnum.DTUserDictionary).GetAsUserDictionaryDescription();
            UserDictDesc.FileName = amdPath;
            UserDictDesc.Weight = 500;

            return lang;
        }

        /// <summary>
        /// Only selLang and a new langDb come out of this method. selLang is a comma-separated list
        /// of engine language names in the input order, e.g. [eng, deu] gives "English,German". An
        /// empty list gives "".
        /// </summary>
        internal static void GenerateLanguages(List<OcrLanguages> languages, out ILanguageDatabase langDb, out string selLang, IEngine engine)
        {
            IDocumentProcessingParams abbyyOcrEngineGlobalParams = engine.CreateDocumentProcessingParams();
            langDb = engine.CreateLanguageDatabase();
            selLang = "";
            string comma = "";
            foreach (var lang in languages)
            {
                string abbyyLang;
                switch (lang)
                {
                    case OcrLanguages.ara: abbyyLang = "Arabic"; break;
                    case OcrLanguages.aze: abbyyLang = "AzeriCyrillic"; break;
                    case OcrLanguages.bul: abbyyLang = "Bulgarian"; break;
                    case OcrLanguages.chi_sim: abbyyLang = "ChinesePRC"; break;
                    case OcrLanguages.hrv: abbyyLang = "Croatian"; break;
                    case OcrLanguages.ces: abbyyLang = "Czech"; break;
                    case OcrLanguages.dan: abbyyLang = "Danish"; break;
                    case OcrLanguages.nld: abbyyLang = "Dutch"; break;
                    case OcrLanguages.eng: abbyyLang = "English"; break;
                    case OcrLanguages.est: abbyyLang = "Estonian"; break;
                    case OcrLanguages.fin: abbyyLang = "Finnish"; break;
                    case OcrLanguages.fra: abbyyLang = "French"; break;
                    case OcrLanguages.deu: abbyyLang = "German"; break;
                    case OcrLanguages.grc: abbyyLang = "Greek"; break;
                    case OcrLanguages.heb: abbyyLang = "Hebrew"; break;
                    case OcrLanguages.hun: abbyyLang = "Hungarian"; break;
                    case OcrLanguages.ind: abbyyLang = "Indonesian"; break;
                    case OcrLanguages.ita: abbyyLang = "Italian"; break;
                    case OcrLanguages.lav: abbyyLang = "Latvian"; break;
                    case OcrLanguages.lit: abbyyLang = "Lithuanian"; break;
                    case OcrLanguages.nor: abbyyLang = "Norwegian"; break;
                    case OcrLanguages.pol: abbyyLang = "Polish"; break;
                    case OcrLanguages.por: abbyyLang = "PortugueseStandard"; break;
                    case OcrLanguages.ron: abbyyLang = "Romanian"; break;
                    case OcrLanguages.rus: abbyyLang = "Russian"; break;
                    case OcrLanguages.slk: abbyyLang = "Slovak"; break;
                    case OcrLanguages.slv: abbyyLang = "Slovenian"; break;
                    case OcrLanguages.spa: abbyyLang = "Spanish"; break;
                    case OcrLanguages.swe: abbyyLang = "Swedish"; break;
                    case OcrLanguages.tur: abbyyLang = "Turkish"; break;
                    case OcrLanguages.ukr: abbyyLang = "Ukrainian"; break;
                    case OcrLanguages.vie: abbyyLang = "Vietnamese"; break;
                    // Any language without a mapping falls back to English.
                    default: abbyyLang = "English"; break;
                }
                selLang = selLang + comma + abbyyLang;
                comma = ",";
            }
        }

        /// <summary>
        /// Adds each type's flag value to one integer. Example: Code39Standard and Code128 give 1 +
        /// 8 = 9. Each value is a distinct power of two, so distinct types combine without
        /// clashing. A duplicate entry is added twice, e.g. Code128 twice gives 16, the same as
        /// EAN8 alone. An empty list returns 0.
        /// </summary>
        internal static int ConvertBcToAbbyy(List<BarCodeReadType> types)
        {
            int bcTypes = 0;
            foreach (BarCodeReadType type in types)
            {
                switch (type)
                {
                    case BarCodeReadType.Codabar:
                        bcTypes += 64;
                        break;
                    case BarCodeReadType.Code128:
                        bcTypes += 8;
                        break;
                    case BarCodeReadType.Code39Standard:
                        bcTypes += 1;
                        break;
                    case BarCodeReadType.Code93Standard:
                        bcTypes += 2048;
                        break;
                    case BarCodeReadType.DataMatrix:
                        bcTypes += 65536;
                        break;
                    case BarCodeReadType.EAN13:
                        bcTypes += 4;
                        break;
                    case BarCodeReadType.EAN8:
                        bcTypes += 16;
                        break;
                    case BarCodeReadType.IATA2of5:
                        bcTypes += 512;
                        break;
                    case BarCodeReadType.Interleaved2of5:
                        bcTypes += 2;
                        break;
                    case BarCodeReadType.Matrix2of5:
                        bcTypes += 1024;
                        break;
                    case BarCodeReadType.UPCA:
                        bcTypes += 262144;
                        break;
                    case BarCodeReadType.UPCE:
                        bcTypes += 128;
                        break;
                    case BarCodeReadType.PDF417:
                        bcTypes += 32;
                        break;
                    case BarCodeReadType.Industrial25:
                        bcTypes += 256;
                        break;
                    case BarCodeReadType.PostNet:
                        bcTypes += 4096;
                        break;
                    case BarCodeReadType.UCC128:
                        bcTypes += 8192;
                        break;
                    case BarCodeReadType.Patch:
                        bcTypes += 16384;
                        break;
                    case BarCodeReadType.Aztec:
                        bcTypes += 32768;
                        break;
                    case BarCodeReadType.QRCode:
                        bcTypes += 131072;
                        break;
                    case BarCodeReadType.MaxiCode:
                        bcTypes += 524288;
                        break;
                    case BarCodeReadType.Code32:
                        bcTypes += 1048576;
                        break;
                    case BarCodeReadType.FullAscii:
                        bcTypes += 2097152;
                        break;
                    case BarCodeReadType.IntelligentMail:
                        bcTypes += 4194304;
                        break;
                    default:
                        // Types without a mapping stop the whole conversion instead of being
                        // skipped.
                        throw new Exception("Unhandled ABBYY barcode type: " + type.ToString());
                }
            }
            return bcTypes;
        }

        /// <summary>
        /// Reports the share of the current license's page volume still left, as 0 to 100. Example:
        /// 250 remaining of 1000 gives 25. A total of zero or less returns 0 instead of dividing.
        /// Reading EngineLoader may start the engine.
        /// </summary>
        public static float GetLicensePercRemaining()
        {
            float total = EngineLoader.Engine.CurrentLicense.get_Volume(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed);
            float remaining = EngineLoader.Engine.CurrentLicense.get_VolumeRemaining(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed);
            if (total <= 0)
                return 0;
            return remaining * 100 / total;
        }

        /// <summary>
        /// Raw pages left on the current license. Like the method above, it may start the engine.
        /// </summary>
        public static int GetLicenseRemaining()
        {
            return EngineLoader.Engine.CurrentLicense.get_VolumeRemaining(LicenseCounterTypeEnum.LicenseCounterType_PagesProcessed);
        }

        /// <summary>
        /// Serials of all licenses the engine offers. Evaluating EngineLoader in the null check may
        /// itself initialize the engine. The list is empty only if the engine is still null
        /// afterwards.
        /// </summary>
        public static List<string> GetLicenseKeys()
        {
            List<string> keys = new List<string>();
            if (EngineLoader?.Engine != null)
            {
                foreach (ILicense item in EngineLoader?.Engine?.GetAvailableLicenses(GetCustomerProjectId(), "0"))
                    keys.Add(item.SerialNumber);
            }
            return keys;
        }
        /// <summary>
        /// Returns one fixed entry each call, without querying the engine.
        /// </summary>
        public static List<LicenseInfo> GetAbbyyLicenseInfos()
        {
            return new List<LicenseInfo>()
            {
                new LicenseInfo() { LicenseType = LicenseInfo.Types.Abbyy, LicenseId = "XXXX-XXXX-XXXX-XXXX-XXXX-XXXX", CntRemaining = 100000, CntTotal = 200000, RenewalType = LicenseInfo.RenewalTypes.None},
            };
        }
    }
}
