using System;

namespace CEActZoneRemoval.Settings.ZoneDefinition
{
    /// <summary>
    /// A document field of the zone-removal profile: the zones where the field was found are blanked
    /// before OCR when IsRemoveZones is set.
    /// </summary>
    [Serializable]
    public class DocumentField
    {
        public DocumentField()
        {
            Name = "";
        }

        public string Name { get; set; }

        public bool IsRemoveZones { get; set; }
    }
}
