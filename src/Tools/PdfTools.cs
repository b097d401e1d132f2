/*
 * Concatenates the pages of several PDFs into one new PDFsharp document and reports progress after
 * each file. IsPdf checks only that the file exists and has a .pdf extension, not its content.
 */
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Wheel.Conversion;

namespace Wheel.Tools
{
    /// <summary>Merging a run of PDFs with PDFsharp.</summary>
    public static class PdfTools
    {
        public static bool IsPdf(string path)
        {
            return System.IO.File.Exists(path)
                && System.IO.Path.GetExtension(path).Equals(".pdf", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Joins in the order they're given; imported pages carry their content, not just a render.</summary>
        public static string Merge(IReadOnlyList<string> inputs, string outputFolder, System.IProgress<double>? progress = null)
        {
            using var merged = new PdfDocument();
            for (int i = 0; i < inputs.Count; i++)
            {
                PdfDocument source;
                // PDFsharp needs Import mode to add a source's pages to another document.
                try { source = PdfReader.Open(inputs[i], PdfDocumentOpenMode.Import); }
                catch (System.Exception ex) when (ex is PdfReaderException or System.InvalidOperationException)
                {
                    // Only these two exception types get the file name added; others pass through
                    // unchanged.
                    throw new System.InvalidOperationException(
                        Path.GetFileName(inputs[i]) + " can't be opened (it may be password-protected)", ex);
                }

                using (source)
                {
                    foreach (PdfPage page in source.Pages)
                        merged.AddPage(page);
                }
                // For example, the second of four inputs reports 0.5.
                progress?.Report((i + 1.0) / inputs.Count);
            }

            // The output is named after the first input, so at least one input is required.
            using var output = OutputPaths.CreateUnique(inputs[0], "pdf", outputFolder, out var path, " merged");
            merged.Save(output, closeStream: false);
            return path;
        }
    }
}
