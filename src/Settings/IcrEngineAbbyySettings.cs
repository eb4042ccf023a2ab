using System;
using System.Xml;
using System.Xml.Serialization;
using FREngine;
using CECommon;
using CECommon.Interfaces;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Настройки движка ICR ABBYY SDK
    /// </summary>
    [Serializable]
    public class IcrEngineAbbyySettings : IcrEngineSettings, IValidate
    {
        //Список поддерживаемых языков
        private System.Collections.Generic.List<OcrLanguages> supportedLanguages;

        /// <summary>
        /// Конструктор
        /// </summary>
        public IcrEngineAbbyySettings() : base()
        {
            EngineType = IcrEngineTypes.Abbyy;
        }

        #region Settings

        /// <summary>
        /// Тип примитивной разметки: печатный(без разметки), рукописный, разметка для письменных букв, разметка для прописных букв
        /// </summary>
        public FieldMarkingTypeEnum FieldMarkingType { get; set; }
        /// <summary>
        /// Набор символов для FieldMarkingType = Printed = 0 (только для 12.0 Enterprise Edition и последующих версий)
        /// </summary>
        public string CharSet { get; set; }
        /// <summary>
        /// Шаблон для описания структуры содержимого поля. Чтобы получить больше информации по задаче обработки штрихкода, смотрите точные правила структуры содержимого поля. Строка ограничивается 31 символом
        /// </summary>
        public string Pattern { get; set; }

        #endregion Settings

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xeFieldMarkingType = xml.CreateElement("FieldMarkingType");
            xeFieldMarkingType.InnerText = ((int)FieldMarkingType).ToString();
            xnMain.AppendChild(xeFieldMarkingType);
            XmlElement xeCharSet = xml.CreateElement("CharSet");
            xeCharSet.InnerText = CharSet ?? String.Empty;
            xnMain.AppendChild(xeCharSet);
            XmlElement xePattern = xml.CreateElement("Pattern");
            xePattern.InnerText = Pattern ?? String.Empty;
            xnMain.AppendChild(xePattern);

            return xnMain;
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <param name="xnMain">Элемент, где хранятся настройки</param>
        /// <param name="optional">Не оповещать об ошибках загрузки, загружать частично</param>
        /// <returns>Объект настроек</returns>
        public override IcrEngineSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);

            FieldMarkingType = (FieldMarkingTypeEnum)SettingsLoader.LoadInteger(xn, "FieldMarkingType", optional);
            CharSet = SettingsLoader.LoadString(xn, "CharSet", optional);
            Pattern = SettingsLoader.LoadString(xn, "Pattern", optional);

            return this;
        }

        #region SupportedLanguages

        /// <summary>
        /// Список поддерживаемых языков распознавания
        /// </summary>
        [XmlIgnore]
        public override System.Collections.Generic.List<OcrLanguages> SupportedLanguages
        {
            get
            {
                if (supportedLanguages == null)
                {
                    supportedLanguages = new System.Collections.Generic.List<OcrLanguages>()
                    {
                        OcrLanguages.ara, OcrLanguages.aze, OcrLanguages.bul, OcrLanguages.chi_sim, OcrLanguages.hrv, 
                        OcrLanguages.ces, OcrLanguages.dan, OcrLanguages.nld, OcrLanguages.eng, OcrLanguages.est, 
                        OcrLanguages.fin, OcrLanguages.fra, OcrLanguages.deu, OcrLanguages.grc, OcrLanguages.heb, 
                        OcrLanguages.hun, OcrLanguages.ind, OcrLanguages.ita, OcrLanguages.lav, OcrLanguages.lit, 
                        OcrLanguages.nor, OcrLanguages.pol, OcrLanguages.por, OcrLanguages.ron, OcrLanguages.rus, 
                        OcrLanguages.slk, OcrLanguages.slv, OcrLanguages.spa, OcrLanguages.swe, OcrLanguages.tur, 
                        OcrLanguages.ukr, OcrLanguages.vie
                    };
                }
                return supportedLanguages;
            }
        }
        #endregion SupportedLanguages
    }
}
