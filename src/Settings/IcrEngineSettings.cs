using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Attributes;
using CECommon.Interfaces;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Настройки ICR-движка
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(IcrEngineAbbyySettings))]
    public abstract class IcrEngineSettings : BaseRecognitionEngineSettings
    {
        /// <summary>
        /// Список поддерживаемых языков распознавания
        /// </summary>
        [XmlIgnore]
        public abstract List<OcrLanguages> SupportedLanguages { get; }

        /// <summary>
        /// Настройки
        /// </summary>
        public List<OcrLanguages> Languages { get; set; }
        /// <summary>
        /// Тип движка - особое поле для упрощения сериализации
        /// </summary>
        public IcrEngineTypes EngineType { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public IcrEngineSettings() : base()
        {
            Languages = new List<OcrLanguages>();
            Languages.Add(OcrLanguages.eng);
        }

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().Name);

            XmlElement xeTypes = xml.CreateElement("Languages");
            xeTypes.InnerText = String.Join(";", Languages.Select(p => (int)p));
            xnMain.AppendChild(xeTypes);
            XmlElement xeMaxProcessors = xml.CreateElement("MaxProcessors");
            xeMaxProcessors.InnerText = MaxProcessors.ToString();
            xnMain.AppendChild(xeMaxProcessors);

            return xnMain;
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <param name="xnMain">Элемент, где хранятся настройки</param>
        /// <param name="optional">Не оповещать об ошибках загрузки, загружать частично</param>
        /// <returns>Объект настроек</returns>
        public virtual IcrEngineSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);

            Languages.Clear();
            foreach (string part in SettingsLoader.LoadString(xn, "Languages", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Languages.Add((OcrLanguages)int.Parse(part));
            }
            if (!Languages.Any())
            {
                Languages.Add(OcrLanguages.eng);
            }

            MaxProcessors = SettingsLoader.LoadInteger(xn, "MaxProcessors", optional);

            return this;
        }
    }
}
