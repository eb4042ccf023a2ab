/*
 * Keeps ICR recognition settings on top of the shared recognition settings, holding a typed engine
 * options object and an engine-type code that stay in step. Saving appends the type code and the
 * engine's own element to the base element. Loading reads the base settings first, then the type
 * code, and then lets the engine object read its options from the same node.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class IcrSettings : BaseRecognitionSettings
    {
        public IcrSettings()
        {
            
        }
       
        /// <summary>
        /// The object is stored in the base RecognitionEngineSettings. The setter also copies the
        /// engine's own EngineType into engineType, so a later EngineType assignment of that same
        /// value keeps the object.
        /// </summary>
        public IcrEngineSettings EngineSettings { get { return RecognitionEngineSettings as IcrEngineSettings; } set { RecognitionEngineSettings = value; engineType = (RecognitionEngineSettings as IcrEngineSettings).EngineType; } }

        IcrEngineTypes engineType;
        [XmlIgnore]
        public IcrEngineTypes EngineType
        {
            get
            {
                return engineType;
            }
            set
            {
                // Only a change of type rebuilds the engine object, and doing so discards its
                // previous options. Any type other than Abbyy throws.
                if (engineType != value)
                {
                    engineType = value;
                    switch (engineType)
                    {
                        case IcrEngineTypes.Abbyy: EngineSettings = new IcrEngineAbbyySettings(); break;
                        default: throw new NotImplementedException("Unknown ICR engine type: " + engineType);
                    }
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = base.SaveToXml(xml);

            XmlElement xnEngineType = xml.CreateElement("EngineType");
            xnEngineType.InnerText = ((int)EngineType).ToString();
            xn.AppendChild(xnEngineType);

            xn.AppendChild(EngineSettings.SaveToXml(xml));

            return xn;
        }

        public override CECommon.Interfaces.ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // An engine object must exist before EngineType is set. The loaded type then replaces
            // that object only if it differs from the new object's EngineType.
            EngineSettings = new IcrEngineAbbyySettings();
            EngineType = (IcrEngineTypes)CECommon.SettingsLoader.LoadInteger(xn, "EngineType", optional);
            EngineSettings = EngineSettings.LoadFromXml(xn, optional);

            return this;
        }

        public override List<CECommon.Interfaces.ValidateResult> Validate()
        {
            List<CECommon.Interfaces.ValidateResult> result = new List<CECommon.Interfaces.ValidateResult>();
            // Only the engine's results are returned here. No results from the base class are
            // added.
            result.AddRange(RecognitionEngineSettings.Validate(null));
            return result;
        }
    }
}
