using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using FREngine;
using CECommon;
using CECommon.Interfaces;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Настройки штрихкодного движка ABBYY SDK
    /// </summary>
    [Serializable]
    public class BarcodeEngineAbbyySettings : BarcodeEngineSettings
    {
        /// <summary>
        /// Событие на получение штрихкодного локатора
        /// </summary>
        public static event Func<Guid, ILocator> GetBarcodeLocator;
        /// <summary>
        /// Событие на добавление локатора в матрицу локаторов
        /// </summary>
        public static event Action<ILocator, bool> AddLocatorGlobal;
        /// <summary>
        /// Событие на замену локатора в матрице локаторов
        /// </summary>
        public static event Action<ILocator> ReplaceLocatorGlobal;

        //Список поддерживаемых штрихкодов - совпадает с тем, когда ABBYY создает штрихкодные матрицы
        private List<BarCodeReadType> supportedTypes;
        //Идентификатор штрихкодного локатора
        private Guid barcodeLocatorId;
        //объект хранения зонального локатора
        private ILocator StoredLocator;
        //Флаг блокировки изменения сохраненного локатора
        private bool IsStoredUpdating { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public BarcodeEngineAbbyySettings() : base()
        {
            EngineType = BarcodeEngineTypes.Abbyy;
            AbbyyProfile = AbbyyProfiles.BarcodeRecognition_Accuracy;
        }

        #region SupportedTypes

        /// <summary>
        /// Список поддерживаемых штрихкодов
        /// </summary>
        [XmlIgnore]
        public override List<BarCodeReadType> SupportedTypes
        {
            get
            {
                if (supportedTypes == null)
                {
                    supportedTypes = new List<BarCodeReadType>()
                    {
                        BarCodeReadType.Codabar, BarCodeReadType.Code128, BarCodeReadType.Code39Standard, BarCodeReadType.Code93Standard, BarCodeReadType.DataMatrix, 
                        BarCodeReadType.EAN13, BarCodeReadType.EAN8, BarCodeReadType.IATA2of5, BarCodeReadType.Interleaved2of5, 
                        BarCodeReadType.Matrix2of5, BarCodeReadType.UPCA, BarCodeReadType.UPCE, BarCodeReadType.PDF417, 
                        BarCodeReadType.Industrial25, BarCodeReadType.PostNet, BarCodeReadType.UCC128,
                        BarCodeReadType.Patch, BarCodeReadType.Aztec, BarCodeReadType.QRCode, BarCodeReadType.MaxiCode, BarCodeReadType.Code32,
                        BarCodeReadType.FullAscii, BarCodeReadType.IntelligentMail
                    };
                }
                return supportedTypes;
            }
        }
        #endregion SupportedTypes

        #region Settings

        /// <summary>
        /// Профили распознавания
        /// </summary>
        public AbbyyProfiles AbbyyProfile { get; set; }

        /// <summary>
        /// Идентификатор локатора штрихкодной матрицы
        /// </summary>
        public Guid BarcodeLocatorId
        {
            get
            {
                if (barcodeLocatorId == default)
                {
                    IGuidIdentified locator = GetBarcodeLocator?.Invoke(barcodeLocatorId);
                    barcodeLocatorId = locator?.Id ?? Guid.Empty;
                }
                return barcodeLocatorId;
            }
            set { barcodeLocatorId = value; }
        }

        /// <summary>
        /// Штрихкодный локатор
        /// </summary>
        [XmlIgnore]
        public ILocator BarcodeLocator
        {
            get
            {
                if (barcodeLocatorId.Equals(default(Guid)))
                    return null;
                if (GetBarcodeLocator != null)
                    return GetBarcodeLocator(barcodeLocatorId);
                else
                    return StoredLocator;
            }
            set
            {
                if (value == null)
                    barcodeLocatorId = default(Guid);
                else
                    barcodeLocatorId = value.Id;
            }
        }

        #endregion Settings

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xeAbbyyProfile = xml.CreateElement("AbbyyProfile");
            xeAbbyyProfile.InnerText = ((int)AbbyyProfile).ToString();
            xnMain.AppendChild(xeAbbyyProfile);
            XmlElement xeBarcodeLocatorId = xml.CreateElement("BarcodeLocatorId");
            xeBarcodeLocatorId.InnerText = BarcodeLocatorId.ToString();
            xnMain.AppendChild(xeBarcodeLocatorId);

            return xnMain;
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <param name="xnMain">Элемент, где хранятся настройки</param>
        /// <param name="optional">Не оповещать об ошибках загрузки, загружать частично</param>
        /// <returns>Объект настроек</returns>
        public override BarcodeEngineSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);

            AbbyyProfile = (AbbyyProfiles)SettingsLoader.LoadInteger(xn, "AbbyyProfile", optional);
            BarcodeLocatorId = SettingsLoader.LoadGuid(xn, "BarcodeLocatorId", optional);

            return this;
        }

        #region ItemsCopyPaste

        /// <summary>
        /// Запомнить сделанные выделения и установить признак изменения
        /// </summary>
        public override void StoreItems()
        {
            StoredLocator = BarcodeLocator;
        }

        /// <summary>
        /// Удалить сделанные выделения и установить признак изменения
        /// </summary>
        public override void UnStoreItems()
        {
            base.UnStoreItems();
            StoredLocator = null;
        }

        /// <summary>
        /// Обновить из запомненных выделений
        /// </summary>
        /// <param name="logic">Флаг добавления или перезаписи выделений</param>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);

            if ((StoredLocator != null) && !IsStoredUpdating)
            {
                IsStoredUpdating = true;
                //обновляем зональные, если выбрано, что воспринимать сохраненные как зональные, и что они есть
                switch (logic)
                {
                    //при добавлении проверяются совпадения, совпавшие не сохраняются
                    case RulePasteLogic.Append:
                        AddLocatorGlobal(StoredLocator, false);
                        BarcodeLocatorId = StoredLocator.Id;
                        break;
                    //при замене совпадения не проверяются, все, что не добавлено, - переписывается
                    case RulePasteLogic.AppendNonzonal:
                        AddLocatorGlobal(StoredLocator, true);
                        BarcodeLocatorId = StoredLocator.Id;
                        break;
                    //при замене текущие элементы стираются и прописываются новые, если их нет в базе
                    case RulePasteLogic.Replace:
                        ReplaceLocatorGlobal(StoredLocator);
                        break;
                }
                StoredLocator.UpdateFromStored(logic);
                IsStoredUpdating = false;
            }
        }

        /// <summary>
        /// Проверить, может ли быть найден ссылочный локатор
        /// </summary>
        /// <param name="id">Идентификатор искомого локатора</param>
        /// <returns>да, если найден</returns>
        public override bool HasLocatorId(Guid id)
        {
            return BarcodeLocatorId == id;
        }

        /// <summary>
        /// Заменить идентификатор ссылочного локатора
        /// </summary>
        /// <param name="oldId">Старый идентификатор</param>
        /// <param name="newId">Новый идентификатор</param>
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            if (BarcodeLocatorId == oldId)
                BarcodeLocatorId = newId;
        }
        #endregion ItemsCopyPaste
    }
}
