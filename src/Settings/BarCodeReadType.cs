/*
 * Barcode symbologies that can be requested when reading barcodes, both linear and
 * two-dimensional.
 */
using System;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Serializable marks the type for runtime serialization; members take implicit values from
    /// zero in listed order, so inserting one shifts every later value.
    /// </summary>
    [Serializable]
    public enum BarCodeReadType
    {
        Codabar,
        Code11,
        Code39Standard,
        Code39Extended,
        Code93Standard,
        Code93Extended,
        Code128,
        GS1Code128,
        EAN8,
        EAN13,
        EAN14,
        SCC14,
        SSCC18,
        UPCA,
        UPCE,
        ISBN,
        Standard2of5,
        Interleaved2of5,
        Matrix2of5,
        ItalianPost25,
        IATA2of5,
        ITF14,
        ITF6,
        MSI,
        VIN,
        DeutschePostIdentcode,
        DeutschePostLeitcode,
        OPC,
        PZN,
        Pharmacode,
        DataMatrix,
        PDF417,
        Industrial25,
        PostNet,
        UCC128,
        Patch,
        Aztec,
        QRCode,
        MaxiCode,
        Code32,
        FullAscii,
        IntelligentMail
    }
}
