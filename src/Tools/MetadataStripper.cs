using System;
using System.IO;

namespace Wheel.Tools;

/// <summary>
/// Removes embedded metadata - who took it, where, what camera - without touching
/// the picture itself. Done on the bytes rather than by re-encoding, so the image is
/// bit-for-bit what was captured.
/// </summary>
public static class MetadataStripper
{
    /// <summary>Copies a JPEG without the segments that carry metadata rather than the picture.</summary>
    public static byte[] Jpeg(byte[] data)
    {
        // A JPEG starts with the SOI marker FF D8. Four bytes are the smallest input that gets any
        // further.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            throw new InvalidDataException("Not a JPG file");

        using var output = new MemoryStream(data.Length);
        // The SOI marker is copied as it is, and walking starts at the first segment.
        output.Write(data, 0, 2);
        var position = 2;
        // Every segment header is a marker pair plus a two-byte big-endian length that counts
        // itself, but not the marker.
        while (position + 4 <= data.Length)
        {
            if (data[position] != 0xFF) throw new InvalidDataException("Damaged JPG file");
            var marker = data[position + 1];
            if (marker == 0xFF) { position++; continue; } // fill byte
            if (marker == 0xDA) // start of image data - everything after is the picture
            {
                // Entropy-coded data has no length field, so everything from SOS onward is copied
                // whole and not parsed.
                output.Write(data, position, data.Length - position);
                break;
            }

            var length = (data[position + 2] << 8) | data[position + 3];
            // A length below 2 or one that runs past the end rejects the file instead of reading
            // out of range.
            if (length < 2 || position + 2 + length > data.Length)
                throw new InvalidDataException("Damaged JPG file");

            // APP1 holds EXIF and XMP, APP13 the photo metadata block, COM comments.
            if (!IsJpegMetadata(marker, data, position + 4, length - 2))
                output.Write(data, position, 2 + length);

            position += 2 + length;
        }
        return output.ToArray();
    }

    private static bool IsJpegMetadata(byte marker, byte[] data, int start, int length) =>
        marker is 0xFE or 0xE1 or 0xED or 0xE3
        || marker is >= 0xE4 and <= 0xEF and not 0xEE
        // Colour profiles are kept, since dropping them shifts colour.
        || (marker == 0xE2 && !StartsWith(data, start, length, "ICC_PROFILE"));

    /// <summary>Copies a PNG without the chunks that carry metadata rather than the picture.</summary>
    public static byte[] Png(byte[] data)
    {
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // The fixed eight-byte PNG signature.
        if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(signature))
            throw new InvalidDataException("Not a PNG file");

        using var output = new MemoryStream(data.Length);
        output.Write(data, 0, 8);
        var position = 8;
        // Every chunk is a 4-byte length, a 4-byte type, the data, and a 4-byte CRC, so it takes
        // 12 + length bytes.
        while (position + 12 <= data.Length)
        {
            var length = (data[position] << 24) | (data[position + 1] << 16)
                       | (data[position + 2] << 8) | data[position + 3];
            // A length with the high bit set comes out negative once shifted into an int, and it
            // is rejected along with lengths that run past the end.
            if (length < 0 || position + 12 + length > data.Length)
                throw new InvalidDataException("Damaged PNG file");
            var type = System.Text.Encoding.ASCII.GetString(data, position + 4, 4);
            // Only text, EXIF and timestamp chunks are dropped. Each chunk kept is copied with its
            // CRC unchanged.
            if (type is not ("tEXt" or "zTXt" or "iTXt" or "eXIf" or "tIME"))
                output.Write(data, position, 12 + length);
            position += 12 + length;
            // Anything after IEND is dropped.
            if (type == "IEND") break;
        }
        return output.ToArray();
    }

    private static bool StartsWith(byte[] data, int start, int length, string text) =>
        length >= text.Length && System.Text.Encoding.ASCII.GetString(data, start, text.Length) == text;
}
