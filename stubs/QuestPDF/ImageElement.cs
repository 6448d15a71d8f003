/*
 * Stand-in for QuestPDF's image element: a PNG, JPEG or BMP scaled to the available width, or
 * with FitArea to the largest size that fits the area, keeping its aspect ratio. PDFsharp reads
 * only 8-bit PNGs, so PNGs of 1, 2 or 4 bits per sample (QRCoder writes 1-bit ones) are first
 * rewritten with 8 bits per sample.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using PdfSharp.Drawing;

namespace QuestPDF.Elements;

internal sealed class ImageElement : Element
{
    private readonly XImage _image;

    public ImageElement(byte[] data)
    {
        _image = XImage.FromStream(new MemoryStream(PngTo8Bit(data) ?? data));
    }

    public bool FitArea { get; set; }

    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        var size = Scaled(available);
        return size.Height > available.Height + Epsilon ? SpacePlan.Wrap : new SpacePlan(Fit.Full, size.Width, size.Height);
    }

    public override void Draw(LayoutContext context, XRect area)
    {
        var size = Scaled(area.Size);
        context.Graphics.DrawImage(_image, area.X, area.Y, size.Width, size.Height);
    }

    private XSize Scaled(XSize available)
    {
        var aspect = (double)_image.PixelHeight / _image.PixelWidth;
        var width = FitArea ? Math.Min(available.Width, available.Height / aspect) : available.Width;
        return new XSize(width, width * aspect);
    }

    /// <summary>
    /// Returns the PNG with 8 bits per sample, or null when it is no PNG or needs no change.
    /// Grey levels are stretched to 0-255; palette indexes stay as they are. Interlaced files are
    /// left to PDFsharp.
    /// </summary>
    private static byte[]? PngTo8Bit(byte[] data)
    {
        if (data.Length < 33 || BinaryPrimitives.ReadUInt64BigEndian(data) != 0x89504E470D0A1A0A)
            return null;

        int width = 0, height = 0, depth = 0, colorType = 0, interlace = 0;
        var kept = new List<(string Type, byte[] Data)>();
        var compressed = new MemoryStream();
        for (var pos = 8; pos + 8 <= data.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
            var type = Encoding.ASCII.GetString(data, pos + 4, 4);
            var body = data.AsSpan(pos + 8, length);
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(body);
                height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                (depth, colorType, interlace) = (body[8], body[9], body[12]);
            }
            else if (type == "IDAT")
                compressed.Write(body);
            else if (type is "PLTE" or "tRNS")
                kept.Add((type, body.ToArray()));
            pos += length + 12;
        }

        if (depth >= 8 || interlace != 0 || colorType is not (0 or 3))
            return null;

        compressed.Position = 0;
        var raw = new MemoryStream();
        using (var inflater = new ZLibStream(compressed, CompressionMode.Decompress))
            inflater.CopyTo(raw);

        var packed = raw.ToArray();
        var stride = (width * depth + 7) / 8;
        var previous = new byte[stride];
        var output = new byte[height * (width + 1)];
        var maxSample = (1 << depth) - 1;
        for (var y = 0; y < height; y++)
        {
            var filter = packed[y * (stride + 1)];
            var row = packed.AsSpan(y * (stride + 1) + 1, stride);
            for (var i = 0; i < stride; i++)
            {
                int left = i > 0 ? row[i - 1] : 0, up = previous[i], upLeft = i > 0 ? previous[i - 1] : 0;
                row[i] += (byte)(filter switch
                {
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => 0
                });
            }

            row.CopyTo(previous);
            for (var x = 0; x < width; x++)
            {
                var sample = (row[x * depth / 8] >> (8 - depth - x * depth % 8)) & maxSample;
                output[y * (width + 1) + 1 + x] = (byte)(colorType == 0 ? sample * 255 / maxSample : sample);
            }
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        (header[8], header[9]) = (8, (byte)colorType);

        var deflated = new MemoryStream();
        using (var deflater = new ZLibStream(deflated, CompressionLevel.Fastest, leaveOpen: true))
            deflater.Write(output);

        var png = new MemoryStream();
        png.Write(data, 0, 8);
        WriteChunk(png, "IHDR", header);
        // Grey PNGs of 1, 2 or 4 bits lose their tRNS chunk here, because its grey level is
        // written at the old depth. The colour it marks then draws opaque in this stub, unlike
        // QuestPDF, which keeps that transparency. Palette tRNS holds alpha per index, so it is
        // kept.
        foreach (var (type, body) in kept.Where(chunk => colorType == 3 || chunk.Type != "tRNS"))
            WriteChunk(png, type, body);
        WriteChunk(png, "IDAT", deflated.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void WriteChunk(Stream stream, string type, byte[] body)
    {
        var buffer = new byte[body.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(buffer, body.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
        body.CopyTo(buffer, 8);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(body.Length + 8), Crc32(buffer.AsSpan(4, body.Length + 4)));
        stream.Write(buffer);
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }
}
