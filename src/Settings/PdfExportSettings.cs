/*
 * Wraps one PDF export variant in a settings profile and keeps the selected type in step with a
 * matching type-specific settings object. Setting PdfExportType to a different value creates a
 * fresh Abbyy or Standard object. Assigning such an object copies its type back. Saving writes the
 * profile base, the type number and the nested element. Loading rebuilds the type first and then
 * lets the nested object read its own child element. Copy-paste and profile-id calls are passed on
 * to the nested object.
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
    public class PdfExportSettings : SettingsProfile
    {
        private PdfExportTypeSettings pdfExportTypeSettings = null;
        public PdfExportTypeSettings PdfExportTypeSettings
        {
            get { return pdfExportTypeSettings; }
            // Requires a non-null value, since its PdfExportType is read. The field is set
            // directly, so the PdfExportType setter does not run and does not replace the object
            // just assigned.
            set { pdfExportTypeSettings = value; pdfExportType = value.PdfExportType; }
        }

        PdfExportTypes pdfExportType;
        [XmlIgnore]
        public PdfExportTypes PdfExportType
        {
            get { return pdfExportType; }
            set
            {
                // Assigning the current type again does nothing, so the existing nested settings
                // are kept. Only a real change discards them for new defaults.
                if (pdfExportType != value)
                {
                    pdfExportType = value;
                    if (pdfExportType == PdfExportTypes.Abbyy) PdfExportTypeSettings = new PdfExportTypeAbbyySettings();
                    else if (pdfExportType == PdfExportTypes.Standard) PdfExportTypeSettings = new PdfExportTypeStandardSettings();
                    else throw new NotImplementedException("Unknown pdf export type: " + pdfExportType.ToString());
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = base.SaveBaseToXml(xml, xnMain);

            XmlElement xeTmp = xml.CreateElement("PdfExportType");
            xeTmp.InnerText = ((int)PdfExportType).ToString();
            xnMain.AppendChild(xeTmp);

            // The nested element is named after the concrete class, which is what its LoadFromXml
            // later selects.
            xnMain.AppendChild(PdfExportTypeSettings.SaveToXml(xml));

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);
            // Starting with an Abbyy object also sets the type field to Abbyy. A stored Abbyy type
            // then keeps this object, while a stored Standard type makes the PdfExportType setter
            // replace it. The nested object must match the type before it reads, because it looks
            // up the child element by its own class name.
            PdfExportTypeSettings = new PdfExportTypeAbbyySettings();
            PdfExportType = (PdfExportTypes)SettingsLoader.LoadInteger(xnMain, "PdfExportType", optional);
            PdfExportTypeSettings.LoadFromXml(xnMain, optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            // Returns null rather than an empty list when no nested settings are set.
            return PdfExportTypeSettings?.Validate();
        }

        /// <summary>
        /// Stores the loaded items for future removal in case the copied rule gets discaded. Prevents actions to be used in another rule
        /// </summary>
        public override void StoreItems()
        {
            PdfExportTypeSettings.StoreItems();
        }
        /// <summary>
        /// Unstores the stored items
        /// </summary>
        public override void UnStoreItems()
        {
            PdfExportTypeSettings.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            PdfExportTypeSettings.UpdateFromStored(logic);
        }

        public override bool HasProfileId(Guid id)
        {
            return PdfExportTypeSettings.HasProfileId(id);
        }
        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            // The profile base updates its own references first, then the nested OCR profile link
            // is updated.
            base.ReplaceProfileId(oldId, newId);
            PdfExportTypeSettings.ReplaceProfileId(oldId, newId);
        }
    }
}
