/*
 * Holds the outcome of extracting one file: skipped or cancelled flags, an optional overwrite
 * mode, and a chapter count.
 */
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.ViewModels
{
    internal class ExtractFileResult
    {
        public bool Skipped { get; set; }
        public bool Cancelled { get; set; }
        public OverwriteMode? OverwriteMode { get; set; }
        public int ChaptersExtracted { get; set; }
    }
}
