/*
 * Defines a barcode recognition profile that stores rotation flags, a quality level,
 * engine-specific settings and an optional linked OCR profile identified by a Guid. The engine
 * type decides which engine settings object is held, and changing the type replaces that object
 * with a new one. The linked OCR profile is resolved through the static GetIncludedOcrSettings
 * event when a handler is attached, otherwise from the stored profiles, and it is added to
 * StoredProfiles when it is not a default profile. XML save and load, validation and the locator
 * and profile id helpers each pass through to the base class and to the engine settings.
 */
using CECommon.Interfaces;
using CEActZoneRemoval.Settings.ZoneDefinition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Settings;
using CECommon.Enums;
using CEActImageCleanup.Settings;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class BarcodeSettings : BaseRecognitionSettings
    {
        /// <summary>
        /// A static hook that maps a profile Guid to a profile; when no handler is attached,
        /// lookups fall back to StoredProfiles or to Guid.Empty.
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetIncludedOcrSettings;
        BarcodeEngineTypes barcodeEngineType;
        private Guid includedOcrSettingsId;

        public BarcodeSettings()
        {
        }

        public bool IsRotate0 { get; set; }
        public bool IsRotate90 { get; set; }
        public bool IsRotate180 { get; set; }
        public bool IsRotate270 { get; set; }
        public BarcodeQualities BarcodeQuality { get; set; }

        /// <summary>
        /// The engine settings live in the base RecognitionEngineSettings. The setter copies their
        /// EngineType straight into the backing field, so it bypasses BarcodeEngineType's setter
        /// and keeps the assigned object.
        /// </summary>
        public BarcodeEngineSettings BarcodeEngineSettings
        {
            get { return this.RecognitionEngineSettings as BarcodeEngineSettings; }
            set
            {
                this.RecognitionEngineSettings = value;
                this.barcodeEngineType = (this.RecognitionEngineSettings as BarcodeEngineSettings).EngineType;
            }
        }

        [XmlIgnore]
        public BarcodeEngineTypes BarcodeEngineType
        {
            get { return barcodeEngineType; }
            set
            {
                // Assigning the current value again does nothing. A change discards the previous
                // engine settings in favor of a new default object of the matching class;
                // switching to Aspose also clears the linked OCR id, since new Guid() equals
                // Guid.Empty.
                if (barcodeEngineType != value)
                {
                    this.barcodeEngineType = value;
                    switch (barcodeEngineType)
                    {
                        case BarcodeEngineTypes.Aspose:
                            this.BarcodeEngineSettings = new BarcodeEngineAsposeSettings();
                            this.IncludedOcrSettingsId = new Guid();
                            break;
                        case BarcodeEngineTypes.Abbyy:
                            this.BarcodeEngineSettings = new BarcodeEngineAbbyySettings();
                            break;
                        default:
                            throw new NotImplementedException("Unknown barcode engine type: " + barcodeEngineType);
                    }
                }
            }
        }

        public Guid IncludedOcrSettingsId
        {
            get
            {
                // An empty id is resolved lazily by asking the event with Guid.Empty and caching
                // the returned profile's Id. With no handler, or no profile returned, it stays
                // empty and the lookup repeats on the next read.
                if (this.includedOcrSettingsId == Guid.Empty)
                {
                    this.includedOcrSettingsId = GetIncludedOcrSettings?.Invoke(this.includedOcrSettingsId)?.Id ?? Guid.Empty;
                }
                return this.includedOcrSettingsId;
            }
            set
            {
                this.includedOcrSettingsId = value;
            }
        }

        public SettingsProfile IncludedOcrSettings
        {
            get
            {
                // Reads the backing field, so no lazy lookup happens here. Without a handler, the
                // first stored OcrSettings is returned, or null if there is none.
                if (GetIncludedOcrSettings != null)
                {
                    return GetIncludedOcrSettings.Invoke(this.includedOcrSettingsId);
                }
                return this.StoredProfiles.FirstOrDefault(p => p is OcrSettings);
            }
        }

        /// <summary>
        /// Appends to the element produced by the base class: enums as integers, booleans as their
        /// ToString text, then the engine settings element and the linked OCR id.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = base.SaveToXml(xml);
            XmlElement xn = xml.CreateElement("BarcodeEngineType");
            xn.InnerText = ((int)BarcodeEngineType).ToString();
            xe.AppendChild(xn);
            xn = xml.CreateElement("IsRotate0");
            xn.InnerText = IsRotate0.ToString();
            xe.AppendChild(xn);
            xn = xml.CreateElement("IsRotate90");
            xn.InnerText = IsRotate90.ToString();
            xe.AppendChild(xn);
            xn = xml.CreateElement("IsRotate180");
            xn.InnerText = IsRotate180.ToString();
            xe.AppendChild(xn);
            xn = xml.CreateElement("IsRotate270");
            xn.InnerText = IsRotate270.ToString();
            xe.AppendChild(xn);
            xn = xml.CreateElement("BarcodeQuality");
            xn.InnerText = ((int)BarcodeQuality).ToString();
            xe.AppendChild(xn);
            xe.AppendChild(this.BarcodeEngineSettings.SaveToXml(xml));
            xn = xml.CreateElement("IncludedOcrSettingsId");
            xn.InnerText = IncludedOcrSettingsId.ToString();
            xe.AppendChild(xn);
            return xe;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);
            // A non-null engine settings object is set first. The type assignment below then swaps
            // it for the matching class when the stored type differs, so the engine settings load
            // into the right class.
            this.BarcodeEngineSettings = new BarcodeEngineAsposeSettings();

            this.BarcodeEngineType = (BarcodeEngineTypes)SettingsLoader.LoadInteger(xn, "BarcodeEngineType", optional);
            IsRotate0 = SettingsLoader.LoadBoolean(xn, "IsRotate0", optional);
            IsRotate90 = SettingsLoader.LoadBoolean(xn, "IsRotate90", optional);
            IsRotate180 = SettingsLoader.LoadBoolean(xn, "IsRotate180", optional);
            IsRotate270 = SettingsLoader.LoadBoolean(xn, "IsRotate270", optional);
            BarcodeQuality = (BarcodeQualities)SettingsLoader.LoadInteger(xn, "BarcodeQuality", optional);
            this.BarcodeEngineSettings = this.BarcodeEngineSettings.LoadFromXml(xn, optional);
            // The id is loaded last because switching the type to Aspose clears it.
            IncludedOcrSettingsId = SettingsLoader.LoadGuid(xn, "IncludedOcrSettingsId", optional);

            return this;
        }

        public override void LoadProfilesToObject()
        {
            base.LoadProfilesToObject();
            // The IncludedOcrSettingsId getter may resolve an empty id through the event first.
            // Default profiles, and profiles already in the list, are not added.
            SettingsProfile ocrBarcodeSettings = GetIncludedOcrSettings?.Invoke(this.IncludedOcrSettingsId);
            if (ocrBarcodeSettings?.IsDefault == false && !this.StoredProfiles.Contains(ocrBarcodeSettings))
            {
                this.StoredProfiles.Add(ocrBarcodeSettings);
            }
        }

        /// <summary>
        /// Links to the first OcrSettings in the list, replacing any earlier id, or sets Guid.Empty
        /// when there is none.
        /// </summary>
        public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            base.LinkStoredProfiles(storedProfiles);

            // We avoid Null-Reference Exceptions by returning Guid.Empty if there is no profile
            this.includedOcrSettingsId = storedProfiles.FirstOrDefault(p => p is OcrSettings)?.Id ?? Guid.Empty;
        }

        public override void StoreItems()
        {
            base.StoreItems();
            // Follows the same rule as LoadProfilesToObject, but the profile comes from
            // IncludedOcrSettings, which falls back to StoredProfiles when no handler is attached.
            if (IncludedOcrSettings?.IsDefault == false && !StoredProfiles.Contains(IncludedOcrSettings))
            {
                StoredProfiles.Add(IncludedOcrSettings);
            }
            this.BarcodeEngineSettings.StoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            this.BarcodeEngineSettings.UpdateFromStored(logic);
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            this.BarcodeEngineSettings.UnStoreItems();
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = base.Validate();
            // Flags an id that is set but resolves to no profile.
            if (this.IncludedOcrSettingsId != new Guid() && this.IncludedOcrSettings == null)
            {
                result.Add(new ValidateResult("An included OCR profile was set, but does not exist", ValidateResult.Weights.Error));
            }
            // Default included profiles skip the checks below. The included profile is cast with
            // as, so it must be an OcrSettings for these property reads to succeed.
            if (this.IncludedOcrSettings != null && !this.IncludedOcrSettings.IsDefault)
            {
                if ((this.IncludedOcrSettings as OcrSettings).IncludedBarcodeSettings?.IsDefault == false)
                {
                    result.Add(new ValidateResult("An OCR profile included in a barcode profile cannot include another barcode profile", ValidateResult.Weights.Error));
                }
                // WriteDeskewedCoordinates is compared only when the engine type is ABBYY, because
                // that check sits in the else branch of the engine test.
                if ((this.IncludedOcrSettings as OcrSettings).OcrEngineType != OcrEngineTypes.Abbyy)
                {
                    result.Add(new ValidateResult("The included OCR profile must be Disabled or have enginetype ABBYY", ValidateResult.Weights.Error));
                }
                else if (this.WriteDeskewedCoordinates != (this.IncludedOcrSettings as OcrSettings).WriteDeskewedCoordinates)
                {
                    result.Add(new ValidateResult("WriteDeskewedCoordinates must be equal on the included OCR profile", ValidateResult.Weights.Error));
                }
                var advancedCleanup = (this.IncludedOcrSettings as OcrSettings).ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
                if (advancedCleanup != null && !advancedCleanup.IsDefault)
                {
                    // Any cleanup option other than those named in the message counts as a
                    // violation, including RemoveGarbage set to anything other than Auto and any
                    // resolution correction other than DontCorrect.
                    if (advancedCleanup.ConvertToBw.IsEnabled || advancedCleanup.CorrectResolution != CEActImageCleanup.Settings.ResolutionCorrection.DontCorrect || advancedCleanup.CropImage || advancedCleanup.EnhanceLocalContrast || advancedCleanup.EqualizeBrightness != CEActImageCleanup.Settings.AdvancedCleanupBrightness.Off || advancedCleanup.NoiseRemoval.IsEnabled || advancedCleanup.RemoveGarbage != CEActImageCleanup.Settings.RemoveGarbage.Auto || advancedCleanup.RemoveMotionBlur || advancedCleanup.RemoveObjects.IsEnabled || advancedCleanup.SmoothTexture)
                    {
                        result.Add(new ValidateResult("An Ocr profile included in a barcode profile has limited cleanup options allowed (only InvertImage, Deskew, CorrectGeometricalDistortions, AutoRotation). All other cleanup settings are executed during image preparation and applied once for both Barcode and Ocr Settings and must be set at the Barcode profile as it will always be executed first", ValidateResult.Weights.Error));
                    }
                }
            }
            return result;
        }
        public override bool HasLocatorId(Guid id)
        {
            // True when either the base settings or the engine settings reference the locator id.
            if (base.HasLocatorId(id)) { return true; }
            if (this.BarcodeEngineSettings.HasLocatorId(id)) { return true; }
            return false;
        }
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            base.ReplaceLocatorId(oldId, newId);
            this.BarcodeEngineSettings.ReplaceLocatorId(oldId, newId);
        }
        public override bool HasProfileId(Guid id)
        {
            if (base.HasProfileId(id)) { return true; }
            // Also matches the linked OCR id, read through the getter, which may resolve an empty
            // id first.
            if (this.IncludedOcrSettingsId == id) { return true; }
            if (this.BarcodeEngineSettings.HasProfileId(id)) { return true; }
            return false;
        }
        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            base.ReplaceProfileId(oldId, newId);
            // The linked id is replaced only when it equals oldId, and the engine settings then
            // update their own references.
            if (this.IncludedOcrSettingsId == oldId) { this.includedOcrSettingsId = newId; }
            this.BarcodeEngineSettings.ReplaceProfileId(oldId, newId);
        }
    }
}
