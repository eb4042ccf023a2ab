/*
 * Holds one image cleanup option, the black-and-white switch. SaveToXml writes it as a
 * ConvertToBlackWhite child after the base profile fields, under an element named by the runtime
 * type, and LoadFromXml reads the same element name back into the property.
 */
using System;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;

namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// The image cleanup profile applied with Magick.NET by CEActImageCleanup.ImageCleaner before recognition.
    /// </summary>
    [Serializable]
    public class CleanupSettings : SettingsProfile
    {
        public CleanupSettings() : base()
        {
        }

        /// <summary>Convert to black and white.</summary>
        public bool ConvertToBlackWhite { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            XmlElement xeTmp = xml.CreateElement("ConvertToBlackWhite");
            // bool.ToString writes "True" or "False", the text that LoadFromXml reads back.
            xeTmp.InnerText = ConvertToBlackWhite.ToString();
            xnMain.AppendChild(xeTmp);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);

            ConvertToBlackWhite = SettingsLoader.LoadBoolean(xn, "ConvertToBlackWhite", optional);

            return this;
        }
    }
}
