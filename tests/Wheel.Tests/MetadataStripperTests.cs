using System.Text;
using Wheel.Tools;

namespace Wheel.Tests;

public class MetadataStripperTests
{
    static byte[] Bytes(params object[] parts) => parts.SelectMany(p => p switch
    {
        string text => Encoding.ASCII.GetBytes(text),
        byte[] bytes => bytes,
        int b => [(byte)b],
        _ => throw new ArgumentException(),
    }).ToArray();

    /// <summary>A PNG chunk: big-endian length, type, data and a CRC (its value is not checked).</summary>
    static byte[] Chunk(string type, string data) =>
        Bytes(0, 0, data.Length >> 8, data.Length & 0xFF, type, data, 0x12, 0x34, 0x56, 0x78);

    /// <summary>A JPEG segment: marker, big-endian length that counts itself, and data.</summary>
    static byte[] Segment(int marker, string data) =>
        Bytes(0xFF, marker, (data.Length + 2) >> 8, (data.Length + 2) & 0xFF, data);

    static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    [Fact]
    public void APngLosesItsTextAndTimeButKeepsThePictureByteForByte()
    {
        byte[] header = Chunk("IHDR", "\0\0\0\x01\0\0\0\x01\x08\x06\0\0\0"), picture = Chunk("IDAT", "x-pixels"),
            profile = Chunk("iCCP", "icc"), end = Chunk("IEND", "");
        var tagged = Bytes(PngSignature, header, Chunk("tEXt", "Author\0Someone"), profile, Chunk("eXIf", "MM"),
            picture, Chunk("tIME", "1234567"), Chunk("iTXt", "GPS"), end, "trailing");

        Assert.Equal(Bytes(PngSignature, header, profile, picture, end), MetadataStripper.Png(tagged));
    }

    [Fact]
    public void AJpegLosesExifCommentsAndFlashPixButKeepsItsProfileAndPicture()
    {
        byte[] jfif = Segment(0xE0, "JFIF\0"), icc = Segment(0xE2, "ICC_PROFILE\0"), adobe = Segment(0xEE, "Adobe"),
            tables = Segment(0xDB, "quant"), scan = Bytes(Segment(0xDA, "scan"), "entropy\xFF\xD9");
        var tagged = Bytes(0xFF, 0xD8, jfif, Segment(0xE1, "Exif\0\0camera"), icc, Segment(0xE2, "FPXR"),
            Segment(0xFE, "comment"), adobe, Segment(0xED, "Photoshop"), tables, scan);

        Assert.Equal(Bytes(0xFF, 0xD8, jfif, icc, adobe, tables, scan), MetadataStripper.Jpeg(tagged));
    }

    [Fact]
    public void DamagedOrForeignFilesAreRefused()
    {
        // A segment whose length runs past the end of the file.
        Assert.Throws<InvalidDataException>(() => MetadataStripper.Jpeg(Bytes(0xFF, 0xD8, 0xFF, 0xE1, 0x40, 0x00, "short")));
        // A byte where a marker should start.
        Assert.Throws<InvalidDataException>(() => MetadataStripper.Jpeg(Bytes(0xFF, 0xD8, 0x00, 0xE1, 0x00, 0x02)));
        Assert.Throws<InvalidDataException>(() => MetadataStripper.Jpeg(Bytes(PngSignature)));
        // A chunk whose length runs past the end, and one whose length has the high bit set.
        Assert.Throws<InvalidDataException>(() => MetadataStripper.Png(Bytes(PngSignature, 0, 0, 1, 0, "IDAT", "12345678")));
        Assert.Throws<InvalidDataException>(() => MetadataStripper.Png(Bytes(PngSignature, 0x80, 0, 0, 0, "IDAT", "12345678")));
        Assert.Throws<InvalidDataException>(() => MetadataStripper.Png(Bytes(0xFF, 0xD8, 0xFF, 0xE0)));
    }
}
