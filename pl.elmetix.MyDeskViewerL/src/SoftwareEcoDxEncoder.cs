/*
 * Turns a new screen frame into a compact difference against a previously committed base frame.
 * Commit stores a private copy of a frame and its geometry. BuildDelta then scans the current
 * frame in 32-pixel tiles, joins changed tiles into rectangles and writes one packet: a 52-byte
 * header, a 28-byte record per rectangle, then each rectangle's pixels packed at 3 bytes per
 * pixel. BuildDelta only reads the base, so the base changes only when Commit runs again, and
 * until the first Commit it reports NoBase. TryCompressBrotli is a separate, optional pass over a
 * finished packet.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace pl.elmetix.MyDeskViewerL;

internal sealed class SoftwareEcoDxEncoder
{
    private const uint Magic = 0x5844_4345u; // ECDX
    private const ushort Version = 1;
    private const ushort PacketType = 2;
    private const int HeaderSize = 52;
    private const int DirtyRecordSize = 28;
    private const int TileSize = 32;
    /// <summary>
    /// Above this count the table collapses to a single bounding rectangle.
    /// </summary>
    private const int MaxDirtyRects = 128;

    /// <summary>
    /// Private copy made by Commit, null before that and after Reset; it is indexed with the same
    /// stride as the current frame, which HasBase checks first.
    /// </summary>
    private byte[]? baseFrame;
    private int baseWidth;
    private int baseHeight;
    private int baseStride;
    private SoftwareEcoDxPixelFormat baseFormat;
    /// <summary>
    /// Sequence given to Commit, with negatives stored as 0; returned in every build result and
    /// written at header offset 48.
    /// </summary>
    private int baseSequence;
    /// <summary>
    /// Packet counter, raised once per Delta result and kept across Commit calls; only Reset sets
    /// it back.
    /// </summary>
    private uint dxSequence;

    public int BaseSequence => baseSequence;

    /// <summary>
    /// True only for an existing base with exactly this width, height, stride and format, and sane
    /// geometry; after a resize or format change BuildDelta returns NoBase until a new Commit.
    /// </summary>
    public bool HasBase(int width, int height, int stride, SoftwareEcoDxPixelFormat format)
    {
        int bpp = BytesPerPixel(format);
        return baseFrame is not null
            && baseWidth == width
            && baseHeight == height
            && baseStride == stride
            && baseFormat == format
            && width > 0
            && height > 0
            && stride >= checked(width * bpp)
            && baseFrame.Length >= checked(stride * height);
    }

    /// <summary>
    /// baseFormat keeps its old value, but HasBase fails first on the null base.
    /// </summary>
    public void Reset()
    {
        baseFrame = null;
        baseWidth = baseHeight = baseStride = 0;
        baseSequence = 0;
        dxSequence = 0;
    }

    /// <summary>
    /// Copies exactly stride*height bytes, so later writes to the caller's buffer do not change the
    /// base and extra trailing bytes are ignored; dxSequence is left untouched.
    /// </summary>
    public void Commit(ReadOnlySpan<byte> frame, int width, int height, int stride, SoftwareEcoDxPixelFormat format, int outerSequence)
    {
        ValidateFrame(frame, width, height, stride, format);
        var snapshot = new byte[checked(stride * height)];
        frame[..snapshot.Length].CopyTo(snapshot);
        baseFrame = snapshot;
        baseWidth = width;
        baseHeight = height;
        baseStride = stride;
        baseFormat = format;
        baseSequence = Math.Max(0, outerSequence);
    }

    /// <summary>
    /// Returns NoBase on geometry mismatch, NoChange when no tile differs, otherwise Delta with the
    /// packet, rectangle count and changed-tile count.
    /// </summary>
    public SoftwareEcoDxBuildResult BuildDelta(ReadOnlySpan<byte> current, int width, int height, int stride, SoftwareEcoDxPixelFormat format)
    {
        ValidateFrame(current, width, height, stride, format);
        if (!HasBase(width, height, stride, format) || baseFrame is null)
            return new SoftwareEcoDxBuildResult(SoftwareEcoDxBuildKind.NoBase, [], 0, 0, baseSequence);

        // Ceiling division: width 100 gives (100+31)/32 = 4 columns, the last one 4 pixels wide.
        int tilesX = (width + TileSize - 1) / TileSize;
        int tilesY = (height + TileSize - 1) / TileSize;
        var rects = new List<DirtyRect>();
        // Maps a span shape to its index in rects for the tile row just above only; it is replaced
        // by rowShapes after each row, so a rectangle grows downward only through consecutive rows
        // with the same span.
        var previousRowByShape = new Dictionary<long, int>();
        int changedTiles = 0;
        int minX = width, minY = height, maxX = 0, maxY = 0;

        for (int ty = 0; ty < tilesY; ty++)
        {
            int tileY = ty * TileSize;
            int tileH = Math.Min(TileSize, height - tileY);
            var rowShapes = new Dictionary<long, int>();
            for (int tx = 0; tx < tilesX;)
            {
                int tileX = tx * TileSize;
                int tileW = Math.Min(TileSize, width - tileX);
                if (!TileChanged(current, baseFrame, stride, format, tileX, tileY, tileW, tileH))
                {
                    tx++;
                    continue;
                }

                // A run of adjacent changed tiles in a row becomes one rectangle.
                int firstTile = tx++;
                int lastTile = firstTile;
                changedTiles++;
                while (tx < tilesX)
                {
                    int nextX = tx * TileSize;
                    int nextW = Math.Min(TileSize, width - nextX);
                    if (!TileChanged(current, baseFrame, stride, format, nextX, tileY, nextW, tileH)) break;
                    lastTile = tx++;
                    changedTiles++;
                }

                int rectX = firstTile * TileSize;
                // Clipped to the frame: with width 100, tiles 1 to 3 give rectX 32, rectEnd
                // min(100,128) = 100, rectW 68.
                int rectEnd = Math.Min(width, (lastTile + 1) * TileSize);
                int rectW = rectEnd - rectX;
                // x in the high 32 bits, width in the low 32, so each horizontal span has one key.
                long shapeKey = ((long)rectX << 32) | (uint)rectW;
                if (previousRowByShape.TryGetValue(shapeKey, out int previousIndex))
                {
                    var previous = rects[previousIndex];
                    // Extend only when the earlier rectangle ends exactly where this row starts;
                    // otherwise a new rectangle with the same span is started.
                    if (previous.Y + previous.Height == tileY)
                    {
                        rects[previousIndex] = previous with { Height = previous.Height + tileH };
                        rowShapes[shapeKey] = previousIndex;
                    }
                    else
                    {
                        int index = rects.Count;
                        rects.Add(new DirtyRect(rectX, tileY, rectW, tileH));
                        rowShapes[shapeKey] = index;
                    }
                }
                else
                {
                    int index = rects.Count;
                    rects.Add(new DirtyRect(rectX, tileY, rectW, tileH));
                    rowShapes[shapeKey] = index;
                }

                minX = Math.Min(minX, rectX);
                minY = Math.Min(minY, tileY);
                maxX = Math.Max(maxX, rectEnd);
                maxY = Math.Max(maxY, tileY + tileH);
            }
            previousRowByShape = rowShapes;
        }

        if (changedTiles == 0) return new SoftwareEcoDxBuildResult(SoftwareEcoDxBuildKind.NoChange, [], 0, 0, baseSequence);
        // The replacement covers every changed tile and may include unchanged pixels; Math.Max(1,
        // …) keeps both sides positive.
        if (rects.Count > MaxDirtyRects)
        {
            rects.Clear();
            rects.Add(new DirtyRect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY)));
        }

        int dirtyTableSize = checked(rects.Count * DirtyRecordSize);
        int payloadOffset = checked(HeaderSize + dirtyTableSize);
        // Header, table, then 3 bytes per pixel: rects 68x32 and 32x64 give 52 + 56 + 6528 + 6144
        // = 12780; totals outside int range throw IOException.
        long capacity = payloadOffset;
        foreach (var rect in rects) capacity += checked((long)rect.Width * rect.Height * 3L);
        if (capacity <= 0 || capacity > int.MaxValue) throw new IOException("EcoDX delta is too large.");

        var output = new byte[(int)capacity];
        // Zero is skipped when the counter wraps, so no packet carries sequence 0.
        uint sequence = unchecked(++dxSequence);
        if (sequence == 0)
            sequence = unchecked(++dxSequence);
        // Little-endian header: magic, version, type, header size, width, height, sequence, zero
        // at 24, then rectangle count, table offset, payload offset, total size and base sequence;
        // bytes 28 to 31 stay zero from allocation.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(0, 4), Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(4, 2), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(6, 2), PacketType);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8, 4), HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(12, 4), (uint)width);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(16, 4), (uint)height);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(20, 4), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(24, 4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(32, 4), (uint)rects.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(36, 4), HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(40, 4), (uint)payloadOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(44, 4), (uint)capacity);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(48, 4), (uint)Math.Max(0, baseSequence));

        // Payloads follow in table order; each record holds its own offset, length and row length.
        int destination = payloadOffset;
        for (int i = 0; i < rects.Count; i++)
        {
            var rect = rects[i];
            int recordOffset = HeaderSize + i * DirtyRecordSize;
            int rowBytes = checked(rect.Width * 3);
            int rectBytes = checked(rowBytes * rect.Height);
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset, 4), rect.X);
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset + 4, 4), rect.Y);
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset + 8, 4), rect.Width);
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset + 12, 4), rect.Height);
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(recordOffset + 16, 4), (uint)destination);
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(recordOffset + 20, 4), (uint)rectBytes);
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(recordOffset + 24, 4), (uint)rowBytes);
            CopyRectAsBgr24(current, stride, format, rect, output.AsSpan(destination, rectBytes));
            destination += rectBytes;
        }

        return new SoftwareEcoDxBuildResult(SoftwareEcoDxBuildKind.Delta, output, rects.Count, changedTiles, baseSequence);
    }

    /// <summary>
    /// Keeps the result only if it saves at least minimumSavingPercent, raised to 1 when lower;
    /// integer math makes 1000 bytes compressed to 850 a saving of 100 - 85 = 15. Empty input, no
    /// gain or any exception gives false and an empty array.
    /// </summary>
    public static bool TryCompressBrotli(byte[] input, int minimumSavingPercent, out byte[] compressed)
    {
        compressed = [];
        if (input is null || input.Length == 0) return false;
        try
        {
            using var temp = new MemoryStream();
            // Disposing the Brotli stream before ToArray flushes its final block; leaveOpen keeps
            // temp readable.
            using (var brotli = new BrotliStream(temp, CompressionLevel.Fastest, leaveOpen: true))
                brotli.Write(input, 0, input.Length);
            var data = temp.ToArray();
            if (data.Length == 0 || data.Length >= input.Length) return false;
            int savings = 100 - (data.Length * 100) / Math.Max(1, input.Length);
            if (savings < Math.Max(1, minimumSavingPercent)) return false;
            compressed = data;
            return true;
        }
        catch
        {
            compressed = [];
            return false;
        }
    }

    /// <summary>
    /// For 4-byte pixels only the first three bytes are compared, so a change in the fourth byte
    /// alone never marks a tile; 3-byte rows are compared as whole spans. Returns at the first
    /// difference.
    /// </summary>
    private static bool TileChanged(
        ReadOnlySpan<byte> current,
        byte[] previous,
        int stride,
        SoftwareEcoDxPixelFormat format,
        int x,
        int y,
        int width,
        int height)
    {
        int bpp = BytesPerPixel(format);
        for (int row = 0; row < height; row++)
        {
            int offset = checked((y + row) * stride + x * bpp);
            if (format == SoftwareEcoDxPixelFormat.Bgra32)
            {
                for (int column = 0; column < width; column++)
                {
                    int pixel = offset + column * 4;
                    if (current[pixel] != previous[pixel] ||
                        current[pixel + 1] != previous[pixel + 1] ||
                        current[pixel + 2] != previous[pixel + 2])
                        return true;
                }
            }
            else if (!current.Slice(offset, width * 3).SequenceEqual(previous.AsSpan(offset, width * 3)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Rows are packed without padding at width*3 bytes. 4-byte pixels keep their first three bytes
    /// in order, while 3-byte pixels have their first and third bytes swapped.
    /// </summary>
    private static void CopyRectAsBgr24(ReadOnlySpan<byte> current, int stride, SoftwareEcoDxPixelFormat format, DirtyRect rect, Span<byte> destination)
    {
        int rowBytes = checked(rect.Width * 3);
        int bpp = BytesPerPixel(format);
        for (int row = 0; row < rect.Height; row++)
        {
            int source = checked((rect.Y + row) * stride + rect.X * bpp);
            int target = row * rowBytes;
            if (format == SoftwareEcoDxPixelFormat.Bgra32)
            {
                for (int column = 0; column < rect.Width; column++)
                {
                    int s = source + column * 4;
                    int d = target + column * 3;
                    destination[d] = current[s];
                    destination[d + 1] = current[s + 1];
                    destination[d + 2] = current[s + 2];
                }
            }
            else
            {
                for (int column = 0; column < rect.Width; column++)
                {
                    int s = source + column * 3;
                    int d = target + column * 3;
                    destination[d] = current[s + 2];
                    destination[d + 1] = current[s + 1];
                    destination[d + 2] = current[s];
                }
            }
        }
    }

    /// <summary>
    /// Every format other than Bgra32 counts as 3 bytes per pixel.
    /// </summary>
    private static int BytesPerPixel(SoftwareEcoDxPixelFormat format)
        => format == SoftwareEcoDxPixelFormat.Bgra32 ? 4 : 3;

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a non-positive size or a stride shorter than one row,
    /// and ArgumentException for a short buffer; the checked products throw OverflowException on
    /// huge geometry.
    /// </summary>
    private static void ValidateFrame(ReadOnlySpan<byte> frame, int width, int height, int stride, SoftwareEcoDxPixelFormat format)
    {
        int bpp = BytesPerPixel(format);
        if (width <= 0 || height <= 0 || stride < checked(width * bpp))
            throw new ArgumentOutOfRangeException(nameof(width), "Invalid EcoDX frame geometry.");
        if (frame.Length < checked(stride * height))
            throw new ArgumentException("EcoDX frame buffer is smaller than its geometry.", nameof(frame));
    }

    private readonly record struct DirtyRect(int X, int Y, int Width, int Height);
}
