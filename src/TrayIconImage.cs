using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PatchVault.App;

/// <summary>
/// The tray icon, drawn in code so that the product carries no binary image asset. A
/// 32x32 glyph of the site's mark, gold when paired and dimmed when not.
/// </summary>
public static class TrayIconImage
{
    private const int Size = 32;

    /// <summary>
    /// Pixel rectangles as (X, Y, W, H). Three rows, 6 px tall, at y 5, 13 and 21. (12, 5, 16, 6)
    /// covers x 12 to 27, y 5 to 10, all inside 32x32.
    /// </summary>
    private static readonly (int X, int Y, int W, int H)[] Shapes =
    {
        (4, 5, 6, 6), (12, 5, 16, 6),
        (4, 13, 6, 6), (12, 13, 11, 6),
        (4, 21, 6, 6), (12, 21, 6, 6),
    };

    /// <summary>Builds the icon: dark marks on a gold field when paired, dimmed when not.</summary>
    public static WindowIcon Create(bool paired)
    {
        var field = paired ? Color.FromRgb(0xC9, 0xA2, 0x4A) : Color.FromRgb(0x7B, 0x75, 0x6C);
        var mark = Color.FromRgb(0x0D, 0x0C, 0x0B);

        var bitmap = new WriteableBitmap(new PixelSize(Size, Size), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);

        using (var buffer = bitmap.Lock())
        {
            // One BGRA row, 32 x 4 = 128 bytes, reused for every row.
            var row = new byte[Size * 4];

            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Opaque dark marks on an opaque field: a straight copy, no
                    // premultiplication, so both colors arrive exactly as written.
                    var c = InShape(x, y) ? mark : field;
                    row[x * 4] = c.B;
                    row[x * 4 + 1] = c.G;
                    row[x * 4 + 2] = c.R;
                    row[x * 4 + 3] = 0xFF;
                }

                // RowBytes is the stride and can exceed 128 bytes through padding, so each row is
                // copied to its own offset rather than the whole image in one block.
                Marshal.Copy(row, 0, buffer.Address + y * buffer.RowBytes, row.Length);
            }
        }

        return new WindowIcon(bitmap);
    }

    private static bool InShape(int x, int y)
    {
        foreach (var (sx, sy, w, h) in Shapes)
        {
            // Half-open bounds: x == sx + w is already outside the rectangle.
            if (x >= sx && x < sx + w && y >= sy && y < sy + h)
            {
                return true;
            }
        }

        return false;
    }
}
