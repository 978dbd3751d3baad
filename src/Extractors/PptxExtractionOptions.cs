namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// The options of the .pptx extraction, set from /slide.
    /// </summary>
    public class PptxExtractionOptions
    {
        /// <summary>
        /// The one slide to extract, counted from 1; every slide when null.
        /// </summary>
        public int? SlideNumber { get; set; }
    }
}
