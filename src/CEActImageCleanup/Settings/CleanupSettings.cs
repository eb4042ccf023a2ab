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

        /// <summary>Straighten a skewed image.</summary>
        public bool Deskew { get; set; }

        /// <summary>Remove specks.</summary>
        public bool Despeckle { get; set; }

        /// <summary>Convert to black and white.</summary>
        public bool ConvertToBlackWhite { get; set; }

        /// <summary>Brightness threshold in percent for the black-and-white conversion; 0 = automatic.</summary>
        public int BlackWhiteThreshold { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            XmlElement xeTmp = xml.CreateElement("Deskew");
            xeTmp.InnerText = Deskew.ToString();
            xnMain.AppendChild(xeTmp);
            xeTmp = xml.CreateElement("Despeckle");
            xeTmp.InnerText = Despeckle.ToString();
            xnMain.AppendChild(xeTmp);
            xeTmp = xml.CreateElement("ConvertToBlackWhite");
            xeTmp.InnerText = ConvertToBlackWhite.ToString();
            xnMain.AppendChild(xeTmp);
            xeTmp = xml.CreateElement("BlackWhiteThreshold");
            xeTmp.InnerText = BlackWhiteThreshold.ToString();
            xnMain.AppendChild(xeTmp);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);

            Deskew = SettingsLoader.LoadBoolean(xn, "Deskew", optional);
            Despeckle = SettingsLoader.LoadBoolean(xn, "Despeckle", optional);
            ConvertToBlackWhite = SettingsLoader.LoadBoolean(xn, "ConvertToBlackWhite", optional);
            BlackWhiteThreshold = SettingsLoader.LoadInteger(xn, "BlackWhiteThreshold", optional);

            return this;
        }
    }
}
