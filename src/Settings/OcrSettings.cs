/*
 * Holds OCR recognition settings: an OCR engine options object, an optional linked barcode profile
 * referenced by id, and the engine's dictionary, all resolved through static event handlers the
 * host supplies. Saving writes the base settings, the engine type code, the nested engine element
 * and the barcode id. Loading always creates an Abbyy engine and lets it read its own element.
 * StoreItems captures the linked barcode profile and the dictionary as objects, and
 * UpdateFromStored later registers that dictionary according to the paste logic. Validate adds
 * rules that tie the region, image cleanup and the included barcode profile together.
 */
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class OcrSettings : BaseRecognitionSettings
    {
        /// <summary>
        /// The handler resolves a profile from its id. With no handler attached,
        /// IncludedBarcodeSettings looks in StoredProfiles instead.
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetIncludedBarcodeSettings;

        /// <summary>
        /// Registers a dataset globally. UpdateFromStored passes false for StoreIfNew and true for
        /// StoreAlways.
        /// </summary>
        public static event Action<BaseDataset, bool> AddDatabaseGlobal;
        public static event Action<BaseDataset> ReplaceDatabaseGlobal;

        public OcrSettings() { }

        /// <summary>
        /// Setting also copies the engine's EngineType into ocrEngineType, so a later OcrEngineType
        /// assignment of that same type keeps the object.
        /// </summary>
        public OcrEngineSettings OcrEngineSettings { get { return RecognitionEngineSettings as OcrEngineSettings; } set { RecognitionEngineSettings = value; ocrEngineType = (RecognitionEngineSettings as OcrEngineSettings).EngineType; } }

        OcrEngineTypes ocrEngineType;
        [XmlIgnore]
        public OcrEngineTypes OcrEngineType
        {
            get
            {
                return ocrEngineType;
            }
            set
            {
                // A different type replaces the engine with a fresh object, dropping all current
                // engine options. Only Abbyy is accepted; other types throw.
                if (ocrEngineType != value)
                {
                    ocrEngineType = value;
                    switch (ocrEngineType)
                    {
                        case OcrEngineTypes.Abbyy: OcrEngineSettings = new OcrEngineAbbyySettings(); break;
                        default: throw new NotImplementedException("Unknown ocr engine type: " + ocrEngineType);
                    }
                }
            }
        }

        Guid includedBarcodeSettingsId;
        public Guid IncludedBarcodeSettingsId
        {
            get
            {
                // An empty id is resolved lazily: the handler is asked for the profile matching
                // Guid.Empty, and that profile's Id is cached. With no handler or no result, the
                // id stays empty and is retried on the next read.
                if (includedBarcodeSettingsId == Guid.Empty)
                {
                    includedBarcodeSettingsId = GetIncludedBarcodeSettings?.Invoke(includedBarcodeSettingsId)?.Id ?? Guid.Empty;
                }
                return includedBarcodeSettingsId;
            }
            set
            {
                includedBarcodeSettingsId = value;
            }
        }

        /// <summary>
        /// Uses the raw field rather than IncludedBarcodeSettingsId, so the lazy lookup above is
        /// bypassed. Every read invokes the handler again.
        /// </summary>
        public SettingsProfile IncludedBarcodeSettings { get { if (GetIncludedBarcodeSettings != null) { return GetIncludedBarcodeSettings(includedBarcodeSettingsId); } return StoredProfiles.FirstOrDefault(p => p is BarcodeSettings); } }


       public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = base.SaveToXml(xml);

            XmlElement xnOcrEngineType = xml.CreateElement("OcrEngineType");
            xnOcrEngineType.InnerText = ((int)OcrEngineType).ToString();
            xn.AppendChild(xnOcrEngineType);

            // The engine element is nested inside this profile's element, which is where the
            // engine's LoadFromXml looks for it.
            xn.AppendChild(OcrEngineSettings.SaveToXml(xml));

            XmlElement xnTmp = xml.CreateElement("IncludedBarcodeSettingsId");
            // Reading the property here can resolve and cache an id just before it is written.
            xnTmp.InnerText = IncludedBarcodeSettingsId.ToString();
            xn.AppendChild(xnTmp);

           return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // The new Abbyy object sets ocrEngineType to Abbyy, so the next assignment changes
            // nothing; after loading, the engine is always Abbyy.
            OcrEngineSettings = new OcrEngineAbbyySettings();
            OcrEngineType = OcrEngineTypes.Abbyy;

            // The engine finds its own child element by class name under xn and returns itself.
            OcrEngineSettings = OcrEngineSettings.LoadFromXml(xn, optional);

            IncludedBarcodeSettingsId = CECommon.SettingsLoader.LoadGuid(xn, "IncludedBarcodeSettingsId", optional);

            return this;
        }

        public override void LoadProfilesToObject()
        {
            base.LoadProfilesToObject();

            // A profile is added only if it is non-default and not already present. A null result
            // is skipped, because null?.IsDefault gives null, not false.
            var profile = GetIncludedBarcodeSettings?.Invoke(IncludedBarcodeSettingsId);
            if (profile?.IsDefault == false)
            {
                if (!StoredProfiles.Contains(profile))
                {
                    StoredProfiles.Add(profile);
                }
            }
        }

        public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            base.LinkStoredProfiles(storedProfiles);

            // Links to the first BarcodeSettings in the list, or else clears the link. An empty id
            // is then resolved again lazily on the next read.
            IncludedBarcodeSettingsId = storedProfiles.FirstOrDefault(p => p is BarcodeSettings)?.Id ?? Guid.Empty;
        }

        public override void StoreItems()
        {
            base.StoreItems();
            // Mirrors LoadProfilesToObject, then takes the dictionary as a dataset object so it
            // can be registered again in UpdateFromStored.
            if (IncludedBarcodeSettings?.IsDefault == false)
            {
                if (!StoredProfiles.Contains(IncludedBarcodeSettings))
                {
                    StoredProfiles.Add(IncludedBarcodeSettings);
                }
            }
            OcrEngineAbbyySettings ocrEngineAbbyySettings = OcrEngineSettings as OcrEngineAbbyySettings;
            if (ocrEngineAbbyySettings != null)
            {
                // Resolves through the engine's GetDictionarySettings handler. A null result means
                // UpdateFromStored skips the dictionary.
                StoredDictionary = ocrEngineAbbyySettings.Dictionary;
            }
            OcrEngineSettings.StoreItems();
        }

        BaseDataset StoredDictionary { get; set; }
        public override void UpdateFromStored(CECommon.RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            var ocrEngineAbbyySettings = OcrEngineSettings as OcrEngineAbbyySettings;
            if (ocrEngineAbbyySettings != null && StoredDictionary != null)
            {
                // StoreIfNew and StoreAlways register the dataset and point the engine at its Id.
                // Replace only replaces the global dataset and keeps the current id, and other
                // values do nothing. The event used for the chosen case must have a handler.
                switch (logic)
                {
                    case CECommon.RulePasteLogic.StoreIfNew:
                        {
                            AddDatabaseGlobal(StoredDictionary, false);
                            ocrEngineAbbyySettings.DictionaryId = StoredDictionary.Id;
                        } break;
                    case CECommon.RulePasteLogic.StoreAlways:
                        {
                            AddDatabaseGlobal(StoredDictionary, true);
                            ocrEngineAbbyySettings.DictionaryId = StoredDictionary.Id;
                        }
                        break;
                    case CECommon.RulePasteLogic.Replace:
                        {
                            ReplaceDatabaseGlobal(StoredDictionary);
                        }
                        break;
                    default: break;
                }
            }
            // Engine-level stored items are updated whether or not a dictionary was stored.
            OcrEngineSettings.UpdateFromStored(logic);
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            OcrEngineSettings.UnStoreItems();
        }

        public override List<CECommon.Interfaces.ValidateResult> Validate()
        {
            List<CECommon.Interfaces.ValidateResult> results = base.Validate();
            // A set id that resolves to nothing is an error. IncludedBarcodeSettings is read again
            // at each check below, calling the handler each time.
            if (IncludedBarcodeSettingsId != default(Guid) && IncludedBarcodeSettings == null)
            {
                results.Add(new CECommon.Interfaces.ValidateResult("An included Barcode profile was set, but does not exist", CECommon.Interfaces.ValidateResult.Weights.Error));
            }
            if (IncludedBarcodeSettings != null)
            {
                if (!IncludedBarcodeSettings.IsDefault)
                {
                    // Forbids nesting: an included barcode profile may not itself include a
                    // non-default OCR profile.
                    if((IncludedBarcodeSettings as BarcodeSettings).IncludedOcrSettings?.IsDefault == false)
                    {
                        results.Add(new CECommon.Interfaces.ValidateResult("A barcode profile included in an ocr profile cannot include another ocr profile", CECommon.Interfaces.ValidateResult.Weights.Error));
                    }
                }
                // The barcode engine type is checked first. WriteDeskewedCoordinates is compared
                // only when that engine is Abbyy.
                if (!IncludedBarcodeSettings.IsDefault && (IncludedBarcodeSettings as BarcodeSettings).BarcodeEngineType != BarcodeEngineTypes.Abbyy)
                {
                    results.Add(new CECommon.Interfaces.ValidateResult("The included Barcode profile must be Disabled or have enginetype ABBYY", CECommon.Interfaces.ValidateResult.Weights.Error));
                }
                else if (IncludedBarcodeSettings.IsDefault == false && WriteDeskewedCoordinates != (IncludedBarcodeSettings as BarcodeSettings).WriteDeskewedCoordinates)
                {
                    results.Add(new CECommon.Interfaces.ValidateResult("WriteDeskewedCoordinates must be equal on the included barcode profile", CECommon.Interfaces.ValidateResult.Weights.Error));
                }
            }
            if (ImageCleanupAdvancedSettings.IsDefault == false)
            {
                // Any region other than LocX 0, LocY 0, Width 100, Height 100 counts as specific.
                // With such a region, advanced cleanup may not deskew or correct geometrical
                // distortions.
                if (!(Region.LocX == 0 && Region.LocY == 0 && Region.Width == 100 && Region.Height == 100) &&
                   ImageCleanupAdvancedSettings as CEActImageCleanup.Settings.CleanupAdvancedSettings != null)
                {
                    var advancedCleanup = ImageCleanupAdvancedSettings as CEActImageCleanup.Settings.CleanupAdvancedSettings;
                    if (advancedCleanup.DeskewImage || advancedCleanup.CorrectGeometricalDistortions)
                    {
                        results.Add(new CECommon.Interfaces.ValidateResult("Using a specific region is not allowed with cleanup containing Deskew or Correct geometrical distortions", CECommon.Interfaces.ValidateResult.Weights.Error));
                    }
                }

            }
            // With a non-default included barcode profile, only the cleanup steps named in the
            // message may be active. For example, CropImage true or RemoveGarbage other than Auto
            // adds the error.
            if (ImageCleanupAdvancedSettings.IsDefault == false && IncludedBarcodeSettings != null && IncludedBarcodeSettings.IsDefault == false)
            {
                var advancedCleanup = ImageCleanupAdvancedSettings as CEActImageCleanup.Settings.CleanupAdvancedSettings;
                if (advancedCleanup != null &&
                    (advancedCleanup.ConvertToBw.IsEnabled || advancedCleanup.CorrectResolution != CEActImageCleanup.Settings.ResolutionCorrection.DontCorrect || advancedCleanup.CropImage ||
                    advancedCleanup.EnhanceLocalContrast || advancedCleanup.EqualizeBrightness != CEActImageCleanup.Settings.AdvancedCleanupBrightness.Off ||
                    advancedCleanup.NoiseRemoval.IsEnabled || advancedCleanup.RemoveGarbage != CEActImageCleanup.Settings.RemoveGarbage.Auto || advancedCleanup.RemoveMotionBlur ||
                    advancedCleanup.RemoveObjects.IsEnabled || advancedCleanup.SmoothTexture))
                {
                    results.Add(new CECommon.Interfaces.ValidateResult("An Ocr profile containing an included barcode profile has limited cleanup options allowed (only InvertImage, Deskew, CorrectGeometricalDistortions, AutoRotation). All other cleanup settings are executed during image preparation and applied once for both Barcode and Ocr Settings and must be set at the Barcode profile as it will always be executed first", CECommon.Interfaces.ValidateResult.Weights.Error));
                }
            }
            return results;
        }

        public override bool HasDatabaseId(Guid id)
        {
            // Returns true if the base or the Abbyy engine's dictionary uses the id.
            if (base.HasDatabaseId(id)) { return true; }
            OcrEngineAbbyySettings ocrEngineAbbyySettings = OcrEngineSettings as OcrEngineAbbyySettings;
            if (ocrEngineAbbyySettings != null)
            {
                if (ocrEngineAbbyySettings.DictionaryId.Equals(id))
                {
                    return true;
                }
            }
            return false;
        }

        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {

            base.ReplaceDatabaseId(oldId, newId);
            OcrEngineAbbyySettings ocrEngineAbbyySettings = OcrEngineSettings as OcrEngineAbbyySettings;
            if (ocrEngineAbbyySettings != null)
            {
                // Replacing with Guid.Empty has no effect, because the DictionaryId setter ignores
                // empty ids.
                if (ocrEngineAbbyySettings.DictionaryId.Equals(oldId))
                {
                    ocrEngineAbbyySettings.DictionaryId = newId;
                }
            }
        }

        public override bool HasLocatorId(Guid id)
        {
            // Returns true when either the base or the engine settings reference the locator id.
            if (base.HasLocatorId(id)) { return base.HasLocatorId(id); }
            if (OcrEngineSettings.HasLocatorId(id))
            {
                return true;
            }
            return false;
        }
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            base.ReplaceLocatorId(oldId, newId);

            OcrEngineSettings.ReplaceLocatorId(oldId, newId);
        }

        public override bool HasProfileId(Guid id)
        {
            if (base.HasProfileId(id)) { return base.HasProfileId(id); }
            // Reading the property can first resolve an empty link, so an id can match here that
            // was not stored before.
            if (IncludedBarcodeSettingsId == id)
            {
                return true;
            }
            if (OcrEngineSettings.HasProfileId(id))
            {
                return true;
            }
            return false;
        }
        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            base.ReplaceProfileId(oldId, newId);

            if (IncludedBarcodeSettingsId == oldId)
            {
                IncludedBarcodeSettingsId = newId;
            }

            OcrEngineSettings.ReplaceProfileId(oldId, newId);
        }
    }
}
