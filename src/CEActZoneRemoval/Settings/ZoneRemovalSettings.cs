/*
 * Holds the paint colour and the list of document fields for zone removal, and round-trips them
 * through XML. SaveToXml writes the base fields, the colour as a decimal integer, and a
 * DocumentFields element with one DocumentField child (Name, IsRemoveZones) per list entry, in
 * list order. LoadFromXml reads the same shape back and replaces the whole list, so the order and
 * any duplicate names survive a save and load.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CEActZoneRemoval.Settings.ZoneDefinition;

namespace CEActZoneRemoval.Settings
{
    /// <summary>
    /// Zone-removal profile: the zones of the listed fields (and of fields named wl_*) are painted over in
    /// AbbyyRemovalColor before the page is recognised.
    /// </summary>
    [Serializable]
    public class ZoneRemovalSettings : SettingsProfile
    {
        public ZoneRemovalSettings() : base()
        {
            AbbyyRemovalColor = 0x00FFFFFF;     // white, as the engine takes colours (0x00BBGGRR)
            DocumentFields = new List<DocumentField>();
        }

        /// <summary>Paint colour (0x00BBGGRR).</summary>
        public int AbbyyRemovalColor { get; set; }

        public List<DocumentField> DocumentFields { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            XmlElement xeTmp = xml.CreateElement("AbbyyRemovalColor");
            xeTmp.InnerText = AbbyyRemovalColor.ToString();
            xnMain.AppendChild(xeTmp);

            XmlElement xeFields = xml.CreateElement("DocumentFields");
            foreach (DocumentField field in DocumentFields)
            {
                XmlElement xeField = xml.CreateElement("DocumentField");
                xeTmp = xml.CreateElement("Name");
                // A null name is written as empty text, so the Name element is always present.
                xeTmp.InnerText = field.Name ?? "";
                xeField.AppendChild(xeTmp);
                xeTmp = xml.CreateElement("IsRemoveZones");
                xeTmp.InnerText = field.IsRemoveZones.ToString();
                xeField.AppendChild(xeTmp);
                xeFields.AppendChild(xeField);
            }
            xnMain.AppendChild(xeFields);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);

            // When loading is optional and the element is absent, the colour keeps the white set
            // by the constructor.
            if (xn.SelectSingleNode("AbbyyRemovalColor") != null || !optional)
            {
                AbbyyRemovalColor = SettingsLoader.LoadInteger(xn, "AbbyyRemovalColor", optional);
            }

            // A new list on each load, so loading into a used profile does not append to its old
            // fields.
            DocumentFields = new List<DocumentField>();
            XmlNode xnFields = xn.SelectSingleNode("DocumentFields");
            if (xnFields != null)
            {
                // Only DocumentField elements directly under DocumentFields are read, so an empty
                // DocumentFields element gives an empty list.
                foreach (XmlNode xnField in xnFields.SelectNodes("DocumentField"))
                {
                    DocumentFields.Add(new DocumentField
                    {
                        Name = SettingsLoader.LoadString(xnField, "Name", optional),
                        IsRemoveZones = SettingsLoader.LoadBoolean(xnField, "IsRemoveZones", optional)
                    });
                }
            }
            else if (!optional)
            {
                // Only a required load fails here; an optional load leaves the list empty.
                throw new XmlException("Setting 'DocumentFields' is missing.");
            }

            return this;
        }
    }
}
