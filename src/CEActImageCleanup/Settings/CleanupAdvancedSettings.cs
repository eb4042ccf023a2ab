/*
 * Holds the advanced cleanup options and round-trips them through XML. The constructor sets the
 * starting values, and RequiresImageModifications reports whether any per-page image filter is
 * switched on. SaveToXml writes the base profile fields first, then one child element per option,
 * under an element named after the runtime type. LoadFromXml reads the base fields and then the
 * same element names back, so renaming an element in one method needs the same change in the
 * other. Enums are written as integers, and each filter only as its on/off flag.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;

namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// The advanced cleanup profile, applied by the OCR engine (CEActRecognition.Engines.AbbyyImageModifier):
    /// load-time and page-processing options plus image filters. The defaults change nothing.
    /// </summary>
    [Serializable]
    public class CleanupAdvancedSettings : SettingsProfile
    {
        /// <summary>
        /// The three filters are created here so that RequiresImageModifications and SaveToXml can
        /// read IsEnabled on a fresh profile without a null check. The bool options keep their
        /// default of false.
        /// </summary>
        public CleanupAdvancedSettings() : base()
        {
            CorrectOrientation = AdvancedCleanupOrientation.Optional;
            CorrectResolution = ResolutionCorrection.DontCorrect;
            // The global:: path is needed because, inside this class, the bare name RemoveGarbage
            // means the int property, not the static class that holds Auto.
            RemoveGarbage = global::CEActImageCleanup.Settings.RemoveGarbage.Auto;
            EqualizeBrightness = AdvancedCleanupBrightness.Off;
            ConvertToBw = new CleanupFilter();
            NoiseRemoval = new CleanupFilter();
            RemoveObjects = new CleanupFilter();
        }

        public bool DeskewImage { get; set; }

        public bool CorrectGeometricalDistortions { get; set; }

        public AdvancedCleanupOrientation CorrectOrientation { get; set; }

        /// <summary>ResolutionCorrection.DontCorrect (-1), ResolutionCorrection.Auto (0) or the resolution in dpi.</summary>
        public int CorrectResolution { get; set; }

        /// <summary>RemoveGarbage.Auto (-1), 0 = none, or the largest speck size in pixels to remove.</summary>
        public int RemoveGarbage { get; set; }

        public bool CropImage { get; set; }

        public bool EnhanceLocalContrast { get; set; }

        public bool RemoveMotionBlur { get; set; }

        public bool SmoothTexture { get; set; }

        public AdvancedCleanupBrightness EqualizeBrightness { get; set; }

        /// <summary>Convert the pages to black and white.</summary>
        public CleanupFilter ConvertToBw { get; set; }

        /// <summary>Remove noise (specks) from the pages.</summary>
        public CleanupFilter NoiseRemoval { get; set; }

        /// <summary>Remove coloured objects (stamps, coloured marks) from the pages.</summary>
        public CleanupFilter RemoveObjects { get; set; }

        /// <summary>
        /// True when an option is set that only AbbyyImageModifier.PerformImageModification applies
        /// (filters on the loaded page images), as opposed to the load and page-processing options.
        /// </summary>
        [XmlIgnore]
        public bool RequiresImageModifications
        {
            get
            {
                // Counts only what PerformImageModification acts on, so deskew, geometry,
                // orientation, crop and resolution are left out. RemoveGarbage counts only above
                // 0, so Auto (-1) and 0 give false. A fresh profile gives false, while setting
                // just RemoveGarbage to 3 gives true.
                return ConvertToBw.IsEnabled || NoiseRemoval.IsEnabled || RemoveObjects.IsEnabled
                    || EnhanceLocalContrast || RemoveMotionBlur || SmoothTexture
                    || EqualizeBrightness != AdvancedCleanupBrightness.Off || RemoveGarbage > 0;
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Named by GetType().FullName, so a derived profile saves under its own type name.
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            AppendValue(xml, xnMain, "DeskewImage", DeskewImage.ToString());
            AppendValue(xml, xnMain, "CorrectGeometricalDistortions", CorrectGeometricalDistortions.ToString());
            // Written as the integer value, which LoadFromXml casts back to the enum, so
            // renumbering the enum members changes what stored files mean.
            AppendValue(xml, xnMain, "CorrectOrientation", ((int)CorrectOrientation).ToString());
            AppendValue(xml, xnMain, "CorrectResolution", CorrectResolution.ToString());
            AppendValue(xml, xnMain, "RemoveGarbage", RemoveGarbage.ToString());
            AppendValue(xml, xnMain, "CropImage", CropImage.ToString());
            AppendValue(xml, xnMain, "EnhanceLocalContrast", EnhanceLocalContrast.ToString());
            AppendValue(xml, xnMain, "RemoveMotionBlur", RemoveMotionBlur.ToString());
            AppendValue(xml, xnMain, "SmoothTexture", SmoothTexture.ToString());
            AppendValue(xml, xnMain, "EqualizeBrightness", ((int)EqualizeBrightness).ToString());
            // Only IsEnabled of each filter is written, and LoadFromXml rebuilds the filter
            // objects from these flags alone.
            AppendValue(xml, xnMain, "ConvertToBw", ConvertToBw.IsEnabled.ToString());
            AppendValue(xml, xnMain, "NoiseRemoval", NoiseRemoval.IsEnabled.ToString());
            AppendValue(xml, xnMain, "RemoveObjects", RemoveObjects.IsEnabled.ToString());

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);

            DeskewImage = SettingsLoader.LoadBoolean(xn, "DeskewImage", optional);
            CorrectGeometricalDistortions = SettingsLoader.LoadBoolean(xn, "CorrectGeometricalDistortions", optional);
            CorrectOrientation = (AdvancedCleanupOrientation)SettingsLoader.LoadInteger(xn, "CorrectOrientation", optional);
            // Missing numbers keep the neutral defaults (-1), which the loader's default 0 is not.
            if (xn["CorrectResolution"] != null || !optional)
            {
                CorrectResolution = SettingsLoader.LoadInteger(xn, "CorrectResolution", optional);
            }
            if (xn["RemoveGarbage"] != null || !optional)
            {
                RemoveGarbage = SettingsLoader.LoadInteger(xn, "RemoveGarbage", optional);
            }
            CropImage = SettingsLoader.LoadBoolean(xn, "CropImage", optional);
            EnhanceLocalContrast = SettingsLoader.LoadBoolean(xn, "EnhanceLocalContrast", optional);
            RemoveMotionBlur = SettingsLoader.LoadBoolean(xn, "RemoveMotionBlur", optional);
            SmoothTexture = SettingsLoader.LoadBoolean(xn, "SmoothTexture", optional);
            EqualizeBrightness = (AdvancedCleanupBrightness)SettingsLoader.LoadInteger(xn, "EqualizeBrightness", optional);
            // New filter objects replace the ones made by the constructor, each holding just the
            // saved flag.
            ConvertToBw = new CleanupFilter { IsEnabled = SettingsLoader.LoadBoolean(xn, "ConvertToBw", optional) };
            NoiseRemoval = new CleanupFilter { IsEnabled = SettingsLoader.LoadBoolean(xn, "NoiseRemoval", optional) };
            RemoveObjects = new CleanupFilter { IsEnabled = SettingsLoader.LoadBoolean(xn, "RemoveObjects", optional) };

            return this;
        }

        /// <summary>
        /// Adds one child element holding the given text; bool values come out as "True" or "False"
        /// from bool.ToString.
        /// </summary>
        private static void AppendValue(XmlDocument xml, XmlElement parent, string name, string value)
        {
            XmlElement element = xml.CreateElement(name);
            element.InnerText = value;
            parent.AppendChild(element);
        }
    }
}
