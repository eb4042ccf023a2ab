/*
 * Holds a recognition activity's settings: thread and resource limits, plus Guid references to
 * separate OCR, barcode, image cleanup, PDF export and zone removal profiles and to a zone or
 * class locator. Handlers subscribed to static events turn those ids into live objects. With no
 * handler, the profile getters fall back to copies in StoredProfiles and the locator getters to a
 * captured locator. StoreItems captures the referenced objects, and UpdateFromStored and
 * LinkStoredProfiles point the ids at them again. SaveToXml and LoadFromXml persist the limits and
 * ids, and Validate rejects disallowed combinations.
 */
using EngineAbbyy = Interop.FREngine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon;
using CECommon.Checks;
using CECommon.Extensions.XmlExtensions;
using CECommon.Interfaces;
using CECommon.Rules;
using CECommon.Settings;
using CEActImageCleanup.Settings;
using CEActZoneRemoval.Settings;
using CECommon.Extensions;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class RecognitionSettings : SettingsProfile
    {
        #region Global Getters
        /// <summary>
        /// These events are static, so one set of handlers serves every instance. When several
        /// handlers are attached, invoking a Func event returns only the last handler's result.
        /// Each lookup receives the stored id, which may be Guid.Empty.
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetOcrSettings;
        public static event Func<Guid, BaseRecognitionSettings> GetBarcodeSettings;
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;
        public static event Func<Guid, PdfExportSettings> GetPdfExportSettings;
        public static event Func<Guid, ZoneRemovalSettings> GetZoneRemovalSettings;
        /// <summary>
        /// Resolves the zone locator for ZoneLocatorId and Locator.
        /// </summary>
        public static event Func<Guid, ILocator> GetZoneLocator;
        /// <summary>
        /// Resolves the class locator. ClassLocatorId also uses it to decide whether a stored class
        /// id still resolves.
        /// </summary>
        public static event Func<Guid, ILocator> GetClassLocator;
        #endregion
        #region Global Actions
        /// <summary>
        /// UpdateFromStored passes false for InclusiveDuplicate and true for InventiveDuplicate. It
        /// invokes this event and ReplaceLocatorGlobal without a null check.
        /// </summary>
        public static event Action<ILocator, bool> AddLocatorGlobal;
        public static event Action<ILocator> ReplaceLocatorGlobal;
        #endregion
        #region Constructor
        // Default constructor, required by the XmlSerializer class.
        public RecognitionSettings()
        {
            // Starts a new instance at one thread rather than the int default of zero. LoadFromXml
            // overwrites the value when it reads ThreadCount.
            this.ThreadCount = 1;
        }
        #endregion
        #region Properties
        public bool UsePhysicalCoresOnly { get; set; }
        public int ThreadCount { get; set; }
        public int MaxCpuUsage { get; set; }
        public int MaxMemUsage { get; set; }
        /// <summary>
        /// The id is resolved lazily. While the field is empty, each read asks GetOcrSettings with
        /// Guid.Empty and caches the returned profile's Id. If no handler exists or it returns
        /// null, the field stays empty and the next read tries again.
        /// </summary>
        public Guid OcrSettingsId
        {
            get
            {
                if (this.ocrSettingsId == Guid.Empty)
                    this.ocrSettingsId = GetOcrSettings?.Invoke(this.ocrSettingsId)?.Id ?? Guid.Empty;

                return this.ocrSettingsId;
            }
            set => this.ocrSettingsId = value;
        }

        /// <summary>
        /// With a handler attached, the profile is looked up by the raw field, not the lazy
        /// property, so an unresolved id is passed as Guid.Empty. Without a handler, the first
        /// stored profile of the matching type is returned, or null if there is none.
        /// </summary>
        public SettingsProfile OcrSettings
        {
             get
            {
                if (GetOcrSettings != null)
                    return GetOcrSettings(this.ocrSettingsId);
                else
                    return StoredProfiles.FirstOrDefault(p => p is OcrSettings);
            }
        }
        /// <summary>
        /// Same lazy resolution as OcrSettingsId, using GetBarcodeSettings.
        /// </summary>
        public Guid BarcodeSettingsId
        {
            get
            {
                if (this.barcodeSettingsId == Guid.Empty)
                    this.barcodeSettingsId = GetBarcodeSettings?.Invoke(this.barcodeSettingsId)?.Id ?? Guid.Empty;

                return this.barcodeSettingsId;
            }
            set => this.barcodeSettingsId = value;
        }
        /// <summary>
        /// Resolved through GetBarcodeSettings when subscribed, otherwise taken from the first
        /// stored BarcodeSettings profile.
        /// </summary>
        public SettingsProfile BarcodeSettings
        {
            get
            {
                if (GetBarcodeSettings != null)
                    return GetBarcodeSettings(this.barcodeSettingsId);
                else
                    return StoredProfiles.FirstOrDefault(p => p is BarcodeSettings);
            }
        }

        /// <summary>
        /// Same lazy resolution as OcrSettingsId, using GetImageCleanupAdvancedSettings.
        /// </summary>
        public Guid ImageCleanupAdvancedSettingsId
        {
            get
            {
                if (this.imageCleanupAdvancedSettingsId == Guid.Empty)
                    this.imageCleanupAdvancedSettingsId = GetImageCleanupAdvancedSettings?.Invoke(this.imageCleanupAdvancedSettingsId)?.Id ?? Guid.Empty;

                return this.imageCleanupAdvancedSettingsId;
            }
            set => this.imageCleanupAdvancedSettingsId = value;
        }
        /// <summary>
        /// The stored-profile fallback matches on CleanupAdvancedSettings, the type returned by the
        /// resolving event.
        /// </summary>
        public SettingsProfile ImageCleanupAdvancedSettings
        {
             get
            {
                if (GetImageCleanupAdvancedSettings != null)
                    return GetImageCleanupAdvancedSettings(this.imageCleanupAdvancedSettingsId);
                else
                    return StoredProfiles.FirstOrDefault(p => p is CleanupAdvancedSettings);
            }
        }
        /// <summary>
        /// Same lazy resolution as OcrSettingsId, using GetPdfExportSettings.
        /// </summary>
        public Guid PdfExportSettingsId
        {
            get
            {
                if (this.pdfExportSettingsId == Guid.Empty)
                    this.pdfExportSettingsId = GetPdfExportSettings?.Invoke(this.pdfExportSettingsId)?.Id ?? Guid.Empty;

                return this.pdfExportSettingsId;
            }
            set => this.pdfExportSettingsId = value;
        }
        /// <summary>
        /// Resolved through GetPdfExportSettings, or taken from the first stored PdfExportSettings
        /// profile.
        /// </summary>
        public SettingsProfile PdfExportSettings
        {
             get
            {
                if (GetPdfExportSettings != null)
                    return GetPdfExportSettings(this.pdfExportSettingsId);
                else
                    return StoredProfiles.FirstOrDefault(p => p is PdfExportSettings);
            }
        }
        /// <summary>
        /// Same lazy resolution as OcrSettingsId, using GetZoneRemovalSettings.
        /// </summary>
        public Guid ZoneRemovalSettingsId
        {
            get
            {
                if (this.zoneRemovalSettingsId == Guid.Empty)
                    this.zoneRemovalSettingsId = GetZoneRemovalSettings?.Invoke(this.zoneRemovalSettingsId)?.Id ?? Guid.Empty;

                return this.zoneRemovalSettingsId;
            }
            set => this.zoneRemovalSettingsId = value;
        }

        /// <summary>
        /// Resolved through GetZoneRemovalSettings, or taken from the first stored
        /// ZoneRemovalSettings profile.
        /// </summary>
        public SettingsProfile ZoneRemovalSettings
        {
             get
            {
                if (GetZoneRemovalSettings != null)
                    return GetZoneRemovalSettings(this.zoneRemovalSettingsId);
                else
                    return StoredProfiles.FirstOrDefault(p => p is ZoneRemovalSettings);
            }
        }

        /// <summary>
        /// With GetZoneLocator subscribed, a null result means no zone locator, even if
        /// StoredLocator is set. The captured locator is used only when there is no handler.
        /// </summary>
        public ILocator Locator
        {
            get
            {
                if (GetZoneLocator != null)
                    return GetZoneLocator(this.zoneLocatorId);
                else
                    return this.StoredLocator;
            }
        }

        /// <summary>
        /// Resolves lazily like the profile ids. Validate and the other callers test Locator, not
        /// this id.
        /// </summary>
        public Guid ZoneLocatorId
        {
            get
            {
                if (this.zoneLocatorId == Guid.Empty)
                    this.zoneLocatorId = GetZoneLocator?.Invoke(this.zoneLocatorId)?.Id ?? Guid.Empty;

                return this.zoneLocatorId;
            }
            set => this.zoneLocatorId = value;
        }

        /// <summary>
        /// Passes ClassLocatorId through its getter, so the clearing rule there runs before the
        /// lookup.
        /// </summary>
        public ILocator ClassLocator
        {
            get
            {
                if (GetClassLocator != null)
                    return GetClassLocator(ClassLocatorId);
                else
                    return this.StoredLocator;
            }
        }

        /// <summary>
        /// Unlike the other ids, this one is never filled in lazily. A non-empty value is reset to
        /// Guid.Empty only when GetClassLocator returns null for it and GetPdfExportSettings
        /// returns a profile whose Id equals it. Otherwise the value is returned unchanged.
        /// </summary>
        public Guid ClassLocatorId
        {
            get
            {
                if (this.classlocatorId != Guid.Empty)
                {
                    if (GetClassLocator?.Invoke(this.classlocatorId) == null)
                    {
                        if (GetPdfExportSettings?.Invoke(this.classlocatorId)?.Id == this.classlocatorId)
                            this.classlocatorId = Guid.Empty;
                    }
                }

                return this.classlocatorId;
            }
            set => this.classlocatorId = value;
        }

        #endregion
        #region Fields
        private Guid ocrSettingsId;
        private Guid barcodeSettingsId;
        /// <summary>
        /// Protected, unlike the neighbouring profile id fields, so derived types can set it
        /// without going through the property.
        /// </summary>
        protected Guid imageCleanupAdvancedSettingsId;
        private Guid pdfExportSettingsId;
        private Guid zoneRemovalSettingsId;
        protected Guid zoneLocatorId;
        protected Guid classlocatorId;

        /// <summary>
        /// The locator captured by StoreItems. It is the fallback for Locator and ClassLocator when
        /// no handler is subscribed, and UnStoreItems clears it.
        /// </summary>
        private ILocator StoredLocator;
        #endregion
        #region Methods

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name, so a derived type
            // writes a differently named element.
            XmlElement xnThis = xml.CreateElement(this.GetType().FullName);
            xnThis = base.SaveBaseToXml(xml, xnThis);

            XmlElement xnOcrSettingsId = xml.CreateElement("OcrSettingsId");
            // Reads go through the id properties, so saving can resolve and cache an id that was
            // still empty.
            xnOcrSettingsId.InnerText = this.OcrSettingsId.ToString();
            xnThis.AppendChild(xnOcrSettingsId);

            XmlElement xnBarcodeSettingsId = xml.CreateElement("BarcodeSettingsId");
            xnBarcodeSettingsId.InnerText = this.BarcodeSettingsId.ToString();
            xnThis.AppendChild(xnBarcodeSettingsId);

            XmlElement xnUsePhysicalCoresOnly = xml.CreateElement("UsePhysicalCoresOnly");
            xnUsePhysicalCoresOnly.InnerText = this.UsePhysicalCoresOnly.ToString();
            xnThis.AppendChild(xnUsePhysicalCoresOnly);

            XmlElement xnThreadCount = xml.CreateElement("ThreadCount");
            xnThreadCount.InnerText = this.ThreadCount.ToString();
            xnThis.AppendChild(xnThreadCount);

            XmlElement xnMaxCpuUsage = xml.CreateElement("MaxCpuUsage");
            xnMaxCpuUsage.InnerText = this.MaxCpuUsage.ToString();
            xnThis.AppendChild(xnMaxCpuUsage);

            XmlElement xnMaxMemUsage = xml.CreateElement("MaxMemUsage");
            xnMaxMemUsage.InnerText = this.MaxMemUsage.ToString();
            xnThis.AppendChild(xnMaxMemUsage);

            XmlElement xnImageCleanupAdvancedSettingsId = xml.CreateElement("ImageCleanupAdvancedSettingsId");
            xnImageCleanupAdvancedSettingsId.InnerText = this.ImageCleanupAdvancedSettingsId.ToString();
            xnThis.AppendChild(xnImageCleanupAdvancedSettingsId);

            XmlElement xnPdfExportSettingsId = xml.CreateElement("PdfExportSettingsId");
            xnPdfExportSettingsId.InnerText = this.PdfExportSettingsId.ToString();
            xnThis.AppendChild(xnPdfExportSettingsId);

            XmlElement xnZoneRemovalSettingsId = xml.CreateElement("ZoneRemovalSettingsId");
            xnZoneRemovalSettingsId.InnerText = this.ZoneRemovalSettingsId.ToString();
            xnThis.AppendChild(xnZoneRemovalSettingsId);

            XmlElement xnZoneLocatorId = xml.CreateElement("ZoneLocatorId");
            xnZoneLocatorId.InnerText = this.ZoneLocatorId.ToString();
            xnThis.AppendChild(xnZoneLocatorId);

            XmlElement xnClassLocatorId = xml.CreateElement("ClassLocatorId");
            // ClassLocatorId's getter may clear the id here, so the saved value can differ from
            // what was loaded.
            xnClassLocatorId.InnerText = this.ClassLocatorId.ToString();
            xnThis.AppendChild(xnClassLocatorId);

            return xnThis;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base data is loaded first, then each child element by name. The optional flag is
            // passed to every loader call unchanged.
            base.LoadBaseToXml(xnMain);

            this.OcrSettingsId = SettingsLoader.LoadGuid(xnMain, "OcrSettingsId", optional);
            this.BarcodeSettingsId = SettingsLoader.LoadGuid(xnMain, "BarcodeSettingsId", optional);

            this.UsePhysicalCoresOnly = SettingsLoader.LoadBoolean(xnMain, "UsePhysicalCoresOnly", optional);
            this.ThreadCount = SettingsLoader.LoadInteger(xnMain, "ThreadCount", optional);
            this.MaxCpuUsage = SettingsLoader.LoadInteger(xnMain, "MaxCpuUsage", optional);
            this.MaxMemUsage = SettingsLoader.LoadInteger(xnMain, "MaxMemUsage", optional);
            this.ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xnMain, "ImageCleanupAdvancedSettingsId", optional);
            this.PdfExportSettingsId = SettingsLoader.LoadGuid(xnMain, "PdfExportSettingsId", optional);
            this.ZoneRemovalSettingsId = SettingsLoader.LoadGuid(xnMain, "ZoneRemovalSettingsId", optional);
            this.ZoneLocatorId = SettingsLoader.LoadGuid(xnMain, "ZoneLocatorId", optional);
            // Assigns through the setters, which do no resolution, so ids are taken exactly as
            // stored.
            this.ClassLocatorId = SettingsLoader.LoadGuid(xnMain, "ClassLocatorId", optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            // This check runs even for default profiles, so any non-empty class locator id yields
            // a message.
            if (ClassLocatorId != Guid.Empty)
                results.Add(new ValidateResult("ABBYY classification has been removed; clear the legacy classifier reference."));

            // All the remaining rules apply only to non-default profiles.
            if (!IsDefault)
            {
                // A referenced profile is checked only when it resolves and is not default. It is
                // rejected only if it is the concrete settings type with an engine other than the
                // Abbyy value; a profile of another type passes.
                if (this.OcrSettings?.IsDefault == false)
                {
                    if (this.OcrSettings is OcrSettings ocrSettings && ocrSettings.OcrEngineType != OcrEngineTypes.Abbyy)
                        results.Add(new ValidateResult("Recognition activity can only be used with Advanced OCR profiles"));
                }
                if (this.BarcodeSettings?.IsDefault == false)
                {
                    if (this.BarcodeSettings is BarcodeSettings barcodeSettings && barcodeSettings.BarcodeEngineType != BarcodeEngineTypes.Abbyy)
                        results.Add(new ValidateResult("Recognition activity can only be used with Advanced barcode profiles"));
                }
                if (this.PdfExportSettings?.IsDefault == false)
                {
                    if (this.PdfExportSettings is PdfExportSettings pdfExportSettings && pdfExportSettings.PdfExportType != PdfExportTypes.Abbyy)
                        results.Add(new ValidateResult("Recognition activity can only be used with Advanced pdf export"));
                }

                // A zone locator rules out any non-default OCR or barcode profile, whatever its
                // engine type.
                if (this.Locator != null)
                {
                    if (this.OcrSettings?.IsDefault == false || this.BarcodeSettings?.IsDefault == false)
                        results.Add(new ValidateResult("A zone locator cannot be used in combination with OCR or Barcode recognition"));
                }

                if (this.Locator != null)
                {
                    // Only a PDF export profile of type PdfExportTypes.Abbyy whose own nested OCR
                    // settings are not default triggers this rule.
                    if (this.PdfExportSettings is PdfExportSettings pdfExportSettings
                        && pdfExportSettings.PdfExportType == PdfExportTypes.Abbyy
                        && !pdfExportSettings.PdfExportTypeSettings.OcrSettings.IsDefault)
                    {
                        results.Add(new ValidateResult("A zone locator cannot be used in combination with searchable pdf generation"));

                    }
                }

                if (this.Locator != null)
                {
                    if (this.ZoneRemovalSettings?.IsDefault == false)
                        results.Add(new ValidateResult("A zone locator cannot be used in combination with zone removal"));
                }

                // Zone removal needs a resolved, non-default PDF export profile. A missing profile
                // counts the same as a default one.
                if (this.ZoneRemovalSettings?.IsDefault == false)
                {
                    if (this.PdfExportSettings == null || this.PdfExportSettings.IsDefault)
                        results.Add(new ValidateResult("Zone removal requires Advanced pdf export to be set"));
                }
            }

            return results;
        }

        public override void StoreItems()
        {
            // Only non-default profiles are copied in, and the Contains check stops a profile
            // already present from being added twice.
            if (this.OcrSettings?.IsDefault == false && !this.StoredProfiles.Contains(this.OcrSettings))
                this.StoredProfiles.Add(this.OcrSettings);

            if (this.BarcodeSettings?.IsDefault == false && !this.StoredProfiles.Contains(this.BarcodeSettings))
                this.StoredProfiles.Add(this.BarcodeSettings);

            if (this.ImageCleanupAdvancedSettings?.IsDefault == false && !this.StoredProfiles.Contains(this.ImageCleanupAdvancedSettings))
                this.StoredProfiles.Add(this.ImageCleanupAdvancedSettings);

            if (this.PdfExportSettings?.IsDefault == false && !this.StoredProfiles.Contains(this.PdfExportSettings))
                this.StoredProfiles.Add(this.PdfExportSettings);

            if (this.ZoneRemovalSettings?.IsDefault == false && !this.StoredProfiles.Contains(this.ZoneRemovalSettings))
                this.StoredProfiles.Add(this.ZoneRemovalSettings);

            // Overwrites any earlier capture, including with null when no locator resolves.
            this.StoredLocator = this.Locator;

            // Cascades to every stored profile, including ones that were there before this call,
            // so nested references are captured too.
            this.StoredProfiles.ForEach(p => { p.StoreItems(); });
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            this.StoredLocator = null;
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // The base handles the stored profiles first. The locator is dealt with afterwards,
            // and only if one was captured.
            base.UpdateFromStored(logic);
            if (this.StoredLocator != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.InclusiveDuplicate:
                        // The id is read after the handler runs. It goes to ClassLocatorId when
                        // the locator is an IClassLocator and to ZoneLocatorId otherwise.
                        AddLocatorGlobal(this.StoredLocator, false);
                        if (this.StoredLocator is IClassLocator)
                            this.ClassLocatorId = this.StoredLocator.Id;
                        else
                            this.ZoneLocatorId = this.StoredLocator.Id;
                        break;
                    case RulePasteLogic.InventiveDuplicate:
                        AddLocatorGlobal(this.StoredLocator, true);
                        if (this.StoredLocator is IClassLocator)
                            this.ClassLocatorId = this.StoredLocator.Id;
                        else
                            this.ZoneLocatorId = this.StoredLocator.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        // Overwrite leaves both locator ids unchanged and only hands the locator
                        // to ReplaceLocatorGlobal. Logic values not listed here skip straight to
                        // the locator's own update.
                        ReplaceLocatorGlobal(this.StoredLocator);
                        break;
                }
                // Lets the locator process the same paste logic for its own contents.
                this.StoredLocator.UpdateFromStored(logic);
            }
        }
        public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            base.LinkStoredProfiles(storedProfiles);

            // Writes the backing fields directly, bypassing the lazy getters. An id keeps its old
            // value when no stored profile of that type exists, and only the first match of each
            // type is used.
            SettingsProfile? sp = this.StoredProfiles.FirstOrDefault(p => p is OcrSettings);
            if (sp != null)
                this.ocrSettingsId = sp.Id;

            sp = this.StoredProfiles.FirstOrDefault(p => p is BarcodeSettings);
            if (sp != null)
                this.barcodeSettingsId = sp.Id;

            sp = this.StoredProfiles.FirstOrDefault(p => p is CleanupAdvancedSettings);
            if (sp != null)
                this.imageCleanupAdvancedSettingsId = sp.Id;

            sp = this.StoredProfiles.FirstOrDefault(p => p is PdfExportSettings);
            if (sp != null)
                this.pdfExportSettingsId = sp.Id;

            sp = this.StoredProfiles.FirstOrDefault(p => p is ZoneRemovalSettings);
            if (sp != null)
                this.zoneRemovalSettingsId = sp.Id;
        }

        public override bool HasProfileId(Guid id)
        {
            // Locator ids are left out and are handled by HasLocatorId. Unset fields hold
            // Guid.Empty, so a query for Guid.Empty matches them. The cleanup id is read through
            // its property, which can resolve it first.
            return this.ocrSettingsId == id
                || this.barcodeSettingsId == id
                || this.ImageCleanupAdvancedSettingsId == id
                || this.pdfExportSettingsId == id
                || this.zoneRemovalSettingsId == id;
        }

        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            // Each field is checked separately, so every field holding oldId is switched to newId,
            // not just the first one found.
            base.ReplaceProfileId(oldId, newId);

            if (this.ocrSettingsId == oldId)
                this.ocrSettingsId = newId;

            if (this.barcodeSettingsId == oldId)
                this.barcodeSettingsId = newId;

            if (this.ImageCleanupAdvancedSettingsId == oldId)
                this.ImageCleanupAdvancedSettingsId = newId;

            if (this.pdfExportSettingsId == oldId)
                this.pdfExportSettingsId = newId;

            if (this.zoneRemovalSettingsId == oldId)
                this.zoneRemovalSettingsId = newId;
        }
        public override bool HasLocatorId(Guid id)
        {
            // Both ids are read through their getters, so ZoneLocatorId may be resolved and
            // ClassLocatorId cleared before the comparison.
            return this.ZoneLocatorId == id || this.ClassLocatorId == id;
        }
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            // Checked independently, so a value found in both ids is replaced in both.
            if (this.ZoneLocatorId == oldId)
                this.ZoneLocatorId = newId;
            if (this.ClassLocatorId == oldId)
                this.ClassLocatorId = newId;
        }
        #endregion
    }
}
