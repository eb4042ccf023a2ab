/*
 * Adds two checkmark-recognition values to the shared recognition settings and stores them in XML.
 * SaveToXml lets the base build the element and then appends CheckmarkType, written as its integer
 * value, and MinFillPerc. LoadFromXml has the base read its part from the same node and then reads
 * both values back.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class OmrSettings : BaseRecognitionSettings
    {
        public OmrSettings() : base()
        {

        }

        public FREngine.CheckmarkTypeEnum CheckmarkType { get; set; }
        public int MinFillPerc { get; set; }

        override public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xeTmp = xml.CreateElement("CheckmarkType");
            xeTmp.InnerText = ((int)CheckmarkType).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("MinFillPerc");
            xeTmp.InnerText = MinFillPerc.ToString();
            xnMain.AppendChild(xeTmp);

            return xnMain;
        }

        override public ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // The integer is cast without a range check, so any number in the XML becomes a
            // CheckmarkTypeEnum value.
            CheckmarkType = (FREngine.CheckmarkTypeEnum)SettingsLoader.LoadInteger(xn, "CheckmarkType", optional);
            MinFillPerc = SettingsLoader.LoadInteger(xn, "MinFillPerc", optional);

            return this;
        }

        override public List<ValidateResult> Validate()
        {
            // Returns an empty list, so MinFillPerc is not range-checked here.
            return new List<ValidateResult>();
        }

    }
}
