// Stand-in for the reSlate runtime's VRAM rectangle: a rectangle in the console's 1024x512 VRAM.
namespace reStation.Core.Gpu;

public readonly struct VramRect
{
    public VramRect(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>True when the rectangle is not empty and lies wholly inside the 1024x512 VRAM.</summary>
    public bool IsWithinPsxVram =>
        X >= 0 && Y >= 0 && Width > 0 && Height > 0
        && (long)X + Width <= PsxGpu.VramWidth
        && (long)Y + Height <= PsxGpu.VramHeight;

    /// <summary>True when the two rectangles share at least one pixel; empty rectangles share none.</summary>
    public bool Intersects(VramRect other) =>
        Width > 0 && Height > 0 && other.Width > 0 && other.Height > 0
        && X < (long)other.X + other.Width && other.X < (long)X + Width
        && Y < (long)other.Y + other.Height && other.Y < (long)Y + Height;
}
