using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Attributes;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActImageCleanup.Settings;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Настройки распознавания штриход зоны
    /// </summary>
    [Serializable]
    public class BarcodeZoneSettings : BaseRecognitionSettings
    {
        /// <summary>
        /// Типы распознаваемых штрихкодов
        /// </summary>
        public List<BarCodeReadType> Types { get; set; }

        /// <summary>
        /// Список поддерживаемых штрихкодов
        /// </summary>
        [XmlIgnore]
        public List<BarCodeReadType> SupportedTypes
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
        //Список допустимых для распознавания типов
        private List<BarCodeReadType> supportedTypes;

        /// <summary>
        /// Конструктор
        /// </summary>
        public BarcodeZoneSettings() : base()
        {
            Types = new List<BarCodeReadType>();
            Types.Add(BarCodeReadType.Code39Standard);
        }

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xeTypes = xml.CreateElement("Types");
            xeTypes.InnerText = String.Join(";", Types.Select(p => (int)p));
            xnMain.AppendChild(xeTypes);

            return xnMain;
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <param name="xn">Элемент, с настройками</param>
        /// <param name="optional">Не оповещать об ошибках загрузки, загружать частично</param>
        /// <returns>Объект настроек</returns>

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            Types.Clear();
            foreach (string part in SettingsLoader.LoadString(xn, "Types", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Types.Add((BarCodeReadType)int.Parse(part));
            }
            if (!Types.Any())
            {
                Types.Add(BarCodeReadType.Code39Standard);
            }

            return this;
        }

        /// <summary>
        /// Проверить корректность настроек
        /// </summary>
        /// <returns>Список ошибок</returns>
        public override List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }
    }

    /// <summary>
    /// Базовый класс для настроек распознавания
    /// </summary>
    [Serializable]
    public abstract class BaseRecognitionSettings : SettingsProfile
    {
        /// <summary>
        /// Получить сохраненный по Id профиль настроек Image cleanup, если они не переопределяются
        /// </summary>
        public static event Func<Guid, CleanupSettings> GetImageCleanupSettings;
        /// <summary>
        /// Получить сохраненный по Id профиль настроек Image cleanup, если они не переопределяются
        /// </summary>
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;

        /// <summary>
        /// Запись координат после выпрямления для выверки
        /// </summary>
        public bool WriteDeskewedCoordinates { get; set; }
        /// <summary>
        /// Зона распознавания на странице, если не задана, распознается вся страница
        /// </summary>
        public Region Region { get; set; }

        /// <summary>
        /// Идентификатор настроек коррекции, если они не переопределяются
        /// </summary>
        public Guid ImageCleanupSettingsId
        {
            get
            {
                if (imageCleanupSettingsId == Guid.Empty)
                {
                    SettingsProfile profile = GetImageCleanupSettings?.Invoke(imageCleanupSettingsId);
                    imageCleanupSettingsId = profile?.Id ?? Guid.Empty;
                }
                return imageCleanupSettingsId;
            }
            set { imageCleanupSettingsId = value; }
        }

        /// <summary>
        /// Настройки коррекции образа, если они не переопределяются
        /// </summary>
        public SettingsProfile ImageCleanupSettings
        {
            get
            {
                if (GetImageCleanupSettings != null)
                    return GetImageCleanupSettings(imageCleanupSettingsId);
                else
                    return ImageCleanupSettingsStored;
            }
        }

        /// <summary>
        /// Идентификатор дополнительных настроек коррекции, если они не переопределяются
        /// </summary>
        public Guid ImageCleanupAdvancedSettingsId
        {
            get
            {
                if (imageCleanupAdvancedSettingsId == Guid.Empty)
                {
                    SettingsProfile profile = GetImageCleanupAdvancedSettings?.Invoke(imageCleanupAdvancedSettingsId);
                    imageCleanupAdvancedSettingsId = profile?.Id ?? Guid.Empty;
                }
                return imageCleanupAdvancedSettingsId;
            }
            set { imageCleanupAdvancedSettingsId = value; }
        }

        /// <summary>
        /// Настройки дополнительных параметров образа, если они не переопределяются
        /// </summary>
        public SettingsProfile ImageCleanupAdvancedSettings
        {
            get
            {
                if (GetImageCleanupAdvancedSettings != null)
                    return GetImageCleanupAdvancedSettings(imageCleanupAdvancedSettingsId);
                else
                    return ImageCleanupAdvancedSettingsStored;
            }
        }

        /// <summary>
        /// Настройки движка распознавания
        /// </summary>
        public BaseRecognitionEngineSettings RecognitionEngineSettings { get; set; }

        /// <summary>
        /// Качество экспортируемого изображения
        /// </summary>
        public ValidationExportQualities ValidationExportQuality { get; set; }

        /// <summary>
        /// Создавать ли уменьшенное предпросмотровое изображение
        /// </summary>
        public bool CreatePreviewImage { get; set; }

        /// <summary>
        /// Идентификатор Image Cleanup
        /// </summary>
        protected Guid imageCleanupSettingsId;
        /// <summary>
        /// Идентификатор Image Cleanup Advanced
        /// </summary>
        protected Guid imageCleanupAdvancedSettingsId;

        /// <summary>
        /// Конструктор
        /// </summary>
        public BaseRecognitionSettings() : base()
        {
            Region = new Region();
        }

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            XmlElement xeImageCleanupId = xml.CreateElement("ImageCleanupSettingsId");
            xeImageCleanupId.InnerText = ImageCleanupSettingsId.ToString();
            xnMain.AppendChild(xeImageCleanupId);
            XmlElement xeImageCleanupAdvancedId = xml.CreateElement("ImageCleanupAdvancedSettingsId");
            xeImageCleanupAdvancedId.InnerText = ImageCleanupAdvancedSettingsId.ToString();
            xnMain.AppendChild(xeImageCleanupAdvancedId);
            XmlElement xeValidationExportQuality = xml.CreateElement("ValidationExportQuality");
            xeValidationExportQuality.InnerText = ((int)ValidationExportQuality).ToString();
            xnMain.AppendChild(xeValidationExportQuality);
            XmlElement xePreviewImage = xml.CreateElement("CreatePreviewImage");
            xePreviewImage.InnerText = CreatePreviewImage.ToString();
            xnMain.AppendChild(xePreviewImage);
            XmlElement xeWriteDeskewedCoordinates = xml.CreateElement("WriteDeskewedCoordinates");
            xeWriteDeskewedCoordinates.InnerText = WriteDeskewedCoordinates.ToString();
            xnMain.AppendChild(xeWriteDeskewedCoordinates);

            xnMain.AppendChild(Region.SaveToXml(xml));

            return xnMain;
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <param name="xn">Элемент, с настройками</param>
        /// <param name="optional">Не оповещать об ошибках загрузки, загружать частично</param>
        /// <returns>Объект настроек</returns>

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);

            ImageCleanupSettingsId = SettingsLoader.LoadGuid(xn, "ImageCleanupSettingsId", optional);
            ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xn, "ImageCleanupAdvancedSettingsId", optional);
            ValidationExportQuality = (ValidationExportQualities)SettingsLoader.LoadInteger(xn, "ValidationExportQuality", optional);
            CreatePreviewImage = SettingsLoader.LoadBoolean(xn, "CreatePreviewImage", optional);
            WriteDeskewedCoordinates = SettingsLoader.LoadBoolean(xn, "WriteDeskewedCoordinates", optional);

            Region.LoadFromXml(xn, optional);

            return this;
        }

        /// <summary>
        /// Загрузить профили настроек из хранилища
        /// </summary>
        public virtual void LoadProfilesToObject()
        {
            ImageCleanupSettingsStored = GetImageCleanupSettings?.Invoke(ImageCleanupSettingsId);
            ImageCleanupAdvancedSettingsStored = GetImageCleanupAdvancedSettings?.Invoke(ImageCleanupAdvancedSettingsId);
        }

        /// <summary>
        /// Настройки коррекции изображения, которые сохраняются в объекте, чтобы их можно было вернуть даже,
        /// если будут изменены глобальные настройки
        /// </summary>
        public CleanupSettings ImageCleanupSettingsStored { get; set; }

        /// <summary>
        /// Дополнительные настройки коррекции изображения, которые сохраняются в объекте, чтобы их можно было вернуть даже,
        /// если будут изменены глобальные настройки
        /// </summary>
        public CleanupAdvancedSettings ImageCleanupAdvancedSettingsStored { get; set; }

        /// <summary>
        /// Привязать сохраненные профили
        /// </summary>
        /// <param name="storedProfiles">Список сохраненных профилей в нужно порядке</param>
        public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            ImageCleanupSettingsId = storedProfiles.FirstOrDefault(p => p is CleanupSettings)?.Id ?? Guid.Empty;
            ImageCleanupAdvancedSettingsId = storedProfiles.FirstOrDefault(p => p is CleanupAdvancedSettings)?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Запомнить сделанные выделения и установить признак изменения
        /// </summary>
        public override void StoreItems()
        {
            if (ImageCleanupSettings?.IsDefault == false)
            {
                if (!StoredProfiles.Contains(ImageCleanupSettings))
                    StoredProfiles.Add(ImageCleanupSettings);
            }
            if (ImageCleanupAdvancedSettings?.IsDefault == false)
            {
                if (!StoredProfiles.Contains(ImageCleanupAdvancedSettings))
                    StoredProfiles.Add(ImageCleanupAdvancedSettings);
            }
        }

        /// <summary>
        /// Проверить настройки
        /// </summary>
        /// <returns>Список ошибок, при их наличии</returns>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> list = new List<ValidateResult>();

            list.AddRange(RecognitionEngineSettings.Validate(null));
            list.AddRange(Region.Validate());

            return list;
        }

        /// <summary>
        /// Проверить, может ли быть найден ссылочный профиль
        /// </summary>
        /// <param name="id">Идентификатор искомого профиля</param>
        /// <returns>да, если найден</returns>
        public override bool HasProfileId(Guid id)
        {
            if (base.HasProfileId(id))
                return true;
            if (ImageCleanupAdvancedSettingsId == id)
                return true;
            if (imageCleanupSettingsId == id)
                return true;
            return false;
        }

        /// <summary>
        /// Заменить идентификатор ссылочного профиля
        /// </summary>
        /// <param name="oldId">Старый идентификатор</param>
        /// <param name="newId">Новый идентификатор</param>
        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            base.ReplaceProfileId(oldId, newId);
            if (ImageCleanupAdvancedSettingsId == oldId)
                ImageCleanupAdvancedSettingsId = newId;
            if (imageCleanupSettingsId == oldId)
                imageCleanupSettingsId = newId;
        }
    }
}
