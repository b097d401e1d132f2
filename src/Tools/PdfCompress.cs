using System;
using System.IO;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Wheel.Conversion;

namespace Wheel.Tools;

/// <summary>
/// Shrinks a PDF by re-encoding its images more coarsely and dropping what nothing
/// uses. Text stays text, so the result is still searchable and selectable.
/// </summary>
public static class PdfCompress
{
    /// <summary>
    /// Quality runs from 0 to 100 on the JPEG scale.
    /// </summary>
    public const int PictureQuality = 60;

    /// <returns>The file name that was written.</returns>
    public static string Compress(string input, string outputFolder)
    {
        // The Syncfusion licence has to be registered before any PDF type is used.
        SyncfusionSetup.EnsureReady();
        var before = new FileInfo(input).Length;

        // The result is held in memory so that no output file is created unless it turns out
        // smaller.
        var compressed = new MemoryStream();
        try
        {
            using var stream = File.OpenRead(input);
            using var document = new PdfLoadedDocument(stream);
            document.Compress(new Syncfusion.Pdf.PdfCompressionOptions
            {
                CompressImages = true,
                ImageQuality = PictureQuality,
                OptimizeFont = true,
                OptimizePageContents = true,
                RemoveMetadata = false,
            });
            // Without this the original file stays inside the output as a
            // back-reference, and the "compressed" copy ends up larger.
            document.FileStructure.IncrementalUpdate = false;
            document.Save(compressed);
        }
        catch (PdfInvalidPasswordException)
        {
            throw new InvalidOperationException("it's password-protected (unlock it first)");
        }

        // Recompressing an already-compressed file can come out bigger, and
        // saving it pointlessly would just produce a copy at the wrong size.
        if (compressed.Length >= before * 0.98)
            throw new InvalidOperationException("it's already about as small as it can be, so no copy was made");

        using var output = OutputPaths.CreateUnique(input, "pdf", outputFolder,
            out var name, " compressed");
        // The stream is still at its end after the save, so it is rewound before copying.
        compressed.Position = 0;
        compressed.CopyTo(output);
        return name;
    }
}
