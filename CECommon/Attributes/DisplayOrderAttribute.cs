using System;

namespace CECommon.Attributes
{
    // Holds the namespace that the barcode, barcode zone and ICR engine settings import.
    public sealed class DisplayOrderAttribute : Attribute
    {
    }
}
