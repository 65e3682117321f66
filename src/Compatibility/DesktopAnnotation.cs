/*
 * Holds one validated viewer mark, serializes it and parses it back. The constructor is the single
 * validation point: Parse reads eight numeric fields and passes them through it, so decoded marks
 * are checked against the same rules. Normalize and Pixel convert between a monitor's pixels and
 * the 0..Scale range.
 */
namespace SoldeLin.Compatibility;

/// <summary>
/// A mark that a viewer draws on one host monitor. Width and Height are that monitor's pixels;
/// X1..Y2 are normalized to 0..Scale over it, so both ends map them to their own pixels.
/// </summary>
public sealed class DesktopAnnotation
{
    public const int Scale = 65535;
    public AnnotationKind Kind { get; }
    public int Monitor { get; }
    public int Width { get; }
    public int Height { get; }
    public int X1 { get; }
    public int Y1 { get; }
    public int X2 { get; }
    public int Y2 { get; }
    public DesktopAnnotation(AnnotationKind kind, int monitor, int width, int height, int x1, int y1, int x2, int y2)
    {
        // Only x1/y1 are bounded below and x2/y2 above; since each kind also requires x1 ≤ x2 and
        // y1 ≤ y2, all four then lie in 0..Scale.
        bool coordinates = x1 >= 0 && y1 >= 0 && x2 <= Scale && y2 <= Scale;
        bool valid = kind switch
        {
            // Clear carries nothing else.
            AnnotationKind.Clear => monitor == 0 && width == 0 && height == 0 && x1 == 0 && y1 == 0 && x2 == 0 && y2 == 0,
            AnnotationKind.Rectangle => coordinates && x1 < x2 && y1 < y2,
            AnnotationKind.Point => coordinates && x1 == x2 && y1 == y2,
            _ => false
        };
        // Monitor indexes run from 0 to 15, and a non-Clear mark needs a size between 1 and 16384
        // pixels.
        if (!valid || monitor < 0 || monitor > 15 || (kind != AnnotationKind.Clear && (width < 1 || width > 16384 || height < 1 || height > 16384)))
            throw new InvalidDataException("Annotation shape");
        Kind = kind; Monitor = monitor; Width = width; Height = height; X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
    }
    /// <summary>
    /// Offsets are clamped to the monitor first. On a width of 1920, offset 960 gives 32767.5,
    /// which Math.Round rounds to the even value 32768; a size of zero or less gives 0.
    /// </summary>
    public static int Normalize(int pixelOffset, int size) => size <= 0 ? 0 : (int)Math.Round(Math.Clamp(pixelOffset, 0, size) * (double)Scale / size);
    /// <summary>
    /// Returns a fractional pixel: 32768 on width 1920 gives about 960.01.
    /// </summary>
    public static double Pixel(int normalized, int size) => normalized * (double)size / Scale;
    public byte[] Encode()
    {
        var writer = new Wire.Writer().Number(1, (ulong)Kind).Number(2, (uint)Monitor).Number(3, (uint)Width).Number(4, (uint)Height);
        return writer.Number(5, (uint)X1).Number(6, (uint)Y1).Number(7, (uint)X2).Number(8, (uint)Y2).ToArray();
    }
    public static DesktopAnnotation Parse(byte[] bytes)
    {
        // An eight-field mark never needs more than 96 bytes, so larger input is refused before it
        // is read.
        if (bytes == null || bytes.Length > 96) throw new InvalidDataException("Annotation size");
        var reader = new Wire.Reader(bytes);
        foreach (var field in reader.Fields) if (field.Id > 8) throw new InvalidDataException("Annotation field");
        var value = new int[8];
        for (int id = 1; id <= 8; id++)
        {
            reader.Unique(id, 0);
            // Every value is capped at Scale before the cast to int, so the cast cannot overflow;
            // kind, monitor and size are then checked by the constructor.
            if (reader.Number(id) > Scale) throw new InvalidDataException("Annotation value");
            value[id - 1] = (int)reader.Number(id);
        }
        return new DesktopAnnotation((AnnotationKind)value[0], value[1], value[2], value[3], value[4], value[5], value[6], value[7]);
    }
}
