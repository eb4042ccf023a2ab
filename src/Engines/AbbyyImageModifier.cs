using CEActImageCleanup.Settings;
using FREngine;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Applies an advanced cleanup profile (CleanupAdvancedSettings) with the OCR engine: load options
    /// (PrepareImageMode), page preprocessing (PageProcessingParams) and filters on the loaded page images.
    /// </summary>
    public class AbbyyImageModifier
    {
        /// <summary>
        /// Load options, set before AddImageFile: deskew and the resolution correction. With
        /// <paramref name="addDeskewScoreMetadata"/> the angle a page was deskewed by stays readable as
        /// ImageDocument.SkewAngle.
        /// </summary>
        public void GeneratePrepareImageModeParams(PrepareImageMode pim, CleanupAdvancedSettings settings, bool addDeskewScoreMetadata)
        {
            pim.CorrectSkew = settings.DeskewImage;
            pim.KeepSkewAngle = settings.DeskewImage && addDeskewScoreMetadata;

            pim.AutoOverwriteResolution = settings.CorrectResolution == ResolutionCorrection.Auto;
            pim.ResolutionToOverwrite = settings.CorrectResolution > 0 ? settings.CorrectResolution : 0;
        }

        /// <summary>
        /// Page preprocessing of Process/ProcessPages: orientation (only when Automatic; Optional leaves the loaded
        /// engine profile's choice), deskew, geometry correction and cropping.
        /// </summary>
        public void GeneratePageProcessParams(IPageProcessingParams pageParams, CleanupAdvancedSettings settings)
        {
            IPagePreprocessingParams preprocessing = pageParams.PagePreprocessingParams;

            if (settings.CorrectOrientation == AdvancedCleanupOrientation.Automatic)
            {
                preprocessing.CorrectOrientationMode = CorrectOrientationModeEnum.COM_On;
            }
            preprocessing.CorrectSkewMode = settings.DeskewImage ? CorrectSkewModeEnum.CSM_Basic : CorrectSkewModeEnum.CSM_None;
            preprocessing.CorrectGeometry = settings.CorrectGeometricalDistortions ? ThreeStatePropertyValueEnum.TS_True : ThreeStatePropertyValueEnum.TS_False;
            preprocessing.CropImage = settings.CropImage ? ThreeStatePropertyValueEnum.TS_True : ThreeStatePropertyValueEnum.TS_False;
        }

        /// <summary>
        /// Applies the image filters of the profile to every page of the document (callers check
        /// settings.RequiresImageModifications first).
        /// </summary>
        public void PerformImageModification(FRDocument doc, CleanupAdvancedSettings settings)
        {
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                FRPage page = doc.Pages.get_Element(i);
                ApplyVisualEnhancements(page, settings);
                ApplyImageTransformations(page, settings);
                page.Flush(true);
            }
        }

        /// <summary>
        /// Filters that improve the look of a page: coloured objects, brightness, local contrast, texture, motion
        /// blur and noise.
        /// </summary>
        public void ApplyVisualEnhancements(FRPage page, CleanupAdvancedSettings settings)
        {
            ImageDocument image = page.ImageDocument;

            if (settings.RemoveObjects.IsEnabled)
            {
                image.RemoveColorObjects();
            }
            if (settings.EqualizeBrightness != AdvancedCleanupBrightness.Off)
            {
                image.EqualizeBrightness();
            }
            if (settings.EnhanceLocalContrast)
            {
                image.EnhanceLocalContrast();
            }
            if (settings.SmoothTexture)
            {
                image.SmoothTexture();
            }
            if (settings.RemoveMotionBlur)
            {
                image.RemoveMotionBlur();
            }
            if (settings.NoiseRemoval.IsEnabled)
            {
                image.RemoveNoise();
            }
        }

        /// <summary>
        /// Transformations after the enhancements: black-and-white conversion, then removal of specks up to
        /// settings.RemoveGarbage pixels (when above 0).
        /// </summary>
        public void ApplyImageTransformations(FRPage page, CleanupAdvancedSettings settings)
        {
            ImageDocument image = page.ImageDocument;

            if (settings.ConvertToBw.IsEnabled)
            {
                image.ConvertToBlackWhite();
            }
            if (settings.RemoveGarbage > 0)
            {
                image.RemoveGarbage(settings.RemoveGarbage);
            }
        }
    }
}
