/*
 * Base for the two PDF export variants. It holds the linked OCR profile id and the PDF compliance
 * format, and writes both into a child element named after the concrete class. It also drives
 * copy-paste of the linked profile. The profile itself is resolved through static events that the
 * host must subscribe to before the properties or paste methods are used. In a paste, StoreItems
 * captures the profile, UpdateFromStored adds or replaces it globally and relinks the id, and
 * UnStoreItems drops it.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace CEActRecognition.Settings
{
    [Serializable]
    [XmlInclude(typeof(PdfExportTypeAbbyySettings))]
    [XmlInclude(typeof(PdfExportTypeStandardSettings))]
    public abstract class PdfExportTypeSettings : IItemsCopyPaste
    {
        public PdfExportTypeSettings()
        {
        }
        Guid ocrSettingsId;
        /// <summary>
        /// Static, so one handler serves every instance. Raising it with no subscriber throws a
        /// NullReferenceException.
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetOcrSettings;
        public Guid OcrSettingsId
        {
            get
            {
                // With no id set, the handler is asked for Guid.Empty and the returned profile's
                // Id is cached, so later reads skip the lookup. A null profile keeps the id empty,
                // and the lookup repeats on the next read.
                if (ocrSettingsId == Guid.Empty)
                    ocrSettingsId = (GetOcrSettings(ocrSettingsId)?.Id) ?? Guid.Empty;
                return ocrSettingsId;
            }
            set { ocrSettingsId = value; }
        }
        public SettingsProfile OcrSettings
        {
            get
            {
                // Looks up the profile on every read using the raw field, without the empty-id
                // caching that OcrSettingsId does.
                return GetOcrSettings(ocrSettingsId);
            }
        }

        public PdfExportTypes PdfExportType { get; set; }
        public PdfComplianceFormats PdfComplianceFormat { get; set; }


        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().Name);
            XmlElement xeTmp = xml.CreateElement("OcrSettingsId");
            // Reads through the property, so an empty id may be resolved and stored before it is
            // written.
            xeTmp.InnerText = OcrSettingsId.ToString();
            xnMain.AppendChild(xeTmp);
            xeTmp = xml.CreateElement("PdfComplianceFormat");
            xeTmp.InnerText = ((int)PdfComplianceFormat).ToString();
            xnMain.AppendChild(xeTmp);
            return xnMain;
        }

        public virtual PdfExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Reads the concrete class's child element. Derived loaders call this first and then
            // select the same child for their own values.
            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);
            OcrSettingsId = SettingsLoader.LoadGuid(xn, "OcrSettingsId", optional);
            PdfComplianceFormat = (PdfComplianceFormats)SettingsLoader.LoadInteger(xn, "PdfComplianceFormat", optional);

            return this;
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        #region Paste options
        /// <summary>
        /// Host-supplied handlers. The bool is true for Paste and false for PasteMissing.
        /// </summary>
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        protected SettingsProfile StoredProfile { get; set; } = null;
        /// <summary>
        /// Stores the loaded items for future removal in case the copied rule gets discaded.Prevents actions to be used in another rule
        /// </summary>
        public void StoreItems()
        {
            // OcrSettings must resolve to a profile here, because StoreItems is called on it
            // directly.
            StoredProfile = OcrSettings;
            OcrSettings.StoreItems();
        }
        /// <summary>
        /// Unstores the stored items
        /// </summary>
        public void UnStoreItems()
        {
            StoredProfile?.UnStoreItems();
            StoredProfile = null;
        }
        public void UpdateFromStored(RulePasteLogic logic)
        {
            // Paste and PasteMissing add the stored profile and relink this object to its Id.
            // Replace swaps the profile in place. Any other logic value changes nothing here.
            switch (logic)
            {
                case RulePasteLogic.PasteMissing:
                    {
                        if (StoredProfile != null)
                        {
                            AddProfileGlobal(StoredProfile, false);
                            OcrSettingsId = StoredProfile.Id;
                        }
                        break;
                    }
                case RulePasteLogic.Paste:
                    {
                        if (StoredProfile != null)
                        {
                            AddProfileGlobal(StoredProfile, true);
                            OcrSettingsId = StoredProfile.Id;
                        }
                        break;
                    }
                case RulePasteLogic.Replace:
                    {
                        if (StoredProfile != null)
                        {
                            ReplaceProfileGlobal(StoredProfile);
                            //no need to update profile id, as it is the same
                        }
                        break;
                    }
            }
            // Passes the logic on so the profile updates its own stored items, whichever case ran
            // above.
            StoredProfile?.UpdateFromStored(logic);
        }

        public bool HasProfileId(Guid id)
        {
            // Compares the raw field, so an unresolved empty id matches only Guid.Empty.
            return ocrSettingsId == id;
        }

        public void ReplaceProfileId(Guid oldId, Guid newId)
        {
            // Only a matching id is changed. Any other link is left as it is.
            if (ocrSettingsId == oldId)
                ocrSettingsId = newId;
        }

        #endregion
    }
}
