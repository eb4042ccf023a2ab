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
    /// Настройки штрихкодного движка
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(BarcodeEngineAsposeSettings))]
    [XmlInclude(typeof(BarcodeEngineAbbyySettings))]
    public abstract class BarcodeEngineSettings : BaseRecognitionEngineSettings
    {
        /// <summary>
        /// Список поддерживаемых штрихкодов
        /// </summary>
        [XmlIgnore]
        public abstract List<BarCodeReadType> SupportedTypes { get; }

        /// <summary>
        /// Настройки
        /// </summary>
        public List<BarCodeReadType> Types { get; set; }
        /// <summary>
        /// Тип движка - особое поле для упрощения сериализации
        /// </summary>
        public BarcodeEngineTypes EngineType { get; set; }
        /// <summary>
        /// Конструктор
        /// </summary>
        public BarcodeEngineSettings() : base()
        {
            Types = new List<BarCodeReadType>();
            Types.Add(BarCodeReadType.Code39Standard);
        }

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().Name);

            XmlElement xeTypes = xml.CreateElement("Types");
            xeTypes.InnerText = String.Join(";", Types.Select(p => (int)p));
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
        public virtual BarcodeEngineSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);

            Types.Clear();
            foreach (string part in SettingsLoader.LoadString(xn, "Types", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Types.Add((BarCodeReadType)(int)long.Parse(part));
            }
            if (!Types.Any())
            {
                Types.Add(BarCodeReadType.Code39Standard);
            }

            MaxProcessors = SettingsLoader.LoadInteger(xn, "MaxProcessors", optional);

            return this;
        }

        /// <summary>
        /// Проверить настройки, которые уже не проверяются в сериализуемых полях, после создания
        /// </summary>
        /// <param name="parentIds">Список идентификаторов родительских профилей</param>
        /// <returns>Список найденных ошибок</returns>
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return new List<ValidateResult>();
        }
    }

    /// <summary>
    /// Базовый класс для настроек движка
    /// </summary>
    [Serializable]
    public abstract class BaseRecognitionEngineSettings : IValidate
    {
        /// <summary>
        /// Количество процессоров
        /// </summary>
        public int MaxProcessors { get; set; }

        /// <summary>
        /// Проверить настройки, которые уже не проверяются в сериализуемых полях, после создания
        /// </summary>
        /// <param name="ParentIds">Список родительских элементов, чтобы проверить возможные зацикленные ссылки</param>
        /// <returns>Список найденных ошибок</returns>
        public virtual List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            return new List<ValidateResult>();
        }

        #region ItemsCopyPaste

        /// <summary>
        /// Запомнить сделанные выделения и установить признак изменения
        /// </summary>
        public virtual void StoreItems()
        {
        }

        /// <summary>
        /// Удалить сделанные выделения и установить признак изменения
        /// </summary>
        public virtual void UnStoreItems()
        {
        }

        /// <summary>
        /// Обновить из запомненных выделений
        /// </summary>
        /// <param name="logic">Флаг добавления или перезаписи выделений</param>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Проверить, может ли быть найден ссылочный локатор
        /// </summary>
        /// <param name="id">Идентификатор искомого локатора</param>
        /// <returns>да, если найден</returns>
        public virtual bool HasLocatorId(Guid id)
        {
            return false;
        }

        /// <summary>
        /// Заменить идентификатор ссылочного локатора
        /// </summary>
        /// <param name="oldId">Старый идентификатор</param>
        /// <param name="newId">Новый идентификатор</param>
        public virtual void ReplaceLocatorId(Guid oldId, Guid newId)
        {
        }

        /// <summary>
        /// Проверить, может ли быть найден ссылочный профиль
        /// </summary>
        /// <param name="id">Идентификатор искомого профиля</param>
        /// <returns>да, если найден</returns>
        public virtual bool HasProfileId(Guid id)
        {
            return false;
        }

        /// <summary>
        /// Заменить идентификатор ссылочного профиля
        /// </summary>
        /// <param name="oldId">Старый идентификатор</param>
        /// <param name="newId">Новый идентификатор</param>
        public virtual void ReplaceProfileId(Guid oldId, Guid newId)
        {
        }
        #endregion ItemsCopyPaste
    }
}
