/*
 * Holds the settings for the Aspose barcode engine. The constructor marks the engine type, and
 * SupportedTypes lazily builds a fixed list of barcode kinds this engine offers. Saving and
 * loading add nothing of their own: the base class writes and reads Types as semicolon-joined
 * integers plus MaxProcessors, under an element named after the concrete type. Validate reports no
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using FREngine;
using CECommon.Interfaces;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Настройки штрихкодного движка Aspose
    /// </summary>
    [Serializable]
    public class BarcodeEngineAsposeSettings : BarcodeEngineSettings
    {
        //Список поддерживаемых штрихкодов
        private List<BarCodeReadType> supportedTypes;

        /// <summary>
        /// Конструктор
        /// </summary>
        public BarcodeEngineAsposeSettings() : base()
        {
            // Types keeps the base constructor's default of a single Code39Standard entry; only
            // the engine type is set here.
            EngineType = BarcodeEngineTypes.Aspose;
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
                // The list is built on the first read and the same instance is returned
                // afterwards, so changes made through it persist for later reads.
                if (supportedTypes == null)
                {
                    // This set differs from the ABBYY one: it adds kinds such as Code11 and VIN
                    // and omits Aztec and PostNet.
                    supportedTypes = new List<BarCodeReadType>()
                    {
                        BarCodeReadType.Codabar, BarCodeReadType.Code11,
                        BarCodeReadType.Code128, BarCodeReadType.Code39Extended, BarCodeReadType.Code39Standard, 
                        BarCodeReadType.Code93Extended, BarCodeReadType.Code93Standard,
                        BarCodeReadType.DataMatrix, BarCodeReadType.DeutschePostIdentcode, BarCodeReadType.DeutschePostLeitcode,
                        BarCodeReadType.EAN13, BarCodeReadType.EAN14, BarCodeReadType.EAN8, BarCodeReadType.GS1Code128,
                        BarCodeReadType.IATA2of5, BarCodeReadType.Interleaved2of5, BarCodeReadType.ISBN, 
                        BarCodeReadType.ItalianPost25, BarCodeReadType.ITF14, BarCodeReadType.ITF6,
                        BarCodeReadType.Matrix2of5, BarCodeReadType.MSI, BarCodeReadType.OPC, BarCodeReadType.Patch, 
                        BarCodeReadType.PDF417, BarCodeReadType.Pharmacode, BarCodeReadType.PZN, 
                        BarCodeReadType.QRCode, 
                        BarCodeReadType.SCC14, BarCodeReadType.SSCC18, BarCodeReadType.Standard2of5, 
                        BarCodeReadType.UPCA, BarCodeReadType.UPCE, 
                        BarCodeReadType.VIN
                    };
                }
                return supportedTypes;
            }
        }
        #endregion SupportedTypes

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="xml">Документ, куда добавлять элемент</param>
        /// <returns>Элемент, в котором хранятся настройки</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element written is named BarcodeEngineAsposeSettings and holds only Types and
            // MaxProcessors.
            return base.SaveToXml(xml);
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <param name="xn">Элемент, с настройками</param>
        /// <param name="optional">Не оповещать об ошибках загрузки, загружать частично</param>
        /// <returns>Объект настроек</returns>
        public override BarcodeEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            // The base looks up a child named BarcodeEngineAsposeSettings, so xn must be the
            // parent of the element SaveToXml produced; an empty Types string falls back to
            // Code39Standard.
            base.LoadFromXml(xn, optional);

            return this;
        }

        /// <summary>
        /// Проверить настройки
        /// </summary>
        /// <param name="parentIds">Список идентификаторов родительских профилей</param>
        /// <returns>Список ошибок, при их наличии</returns>
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // A new empty list is returned on every call, without calling the base method.
            return new List<ValidateResult>();
        }
    }
}
