using System.Text.Json.Serialization;

namespace PageCaptureStudio.Core.Geometry;

/// <summary>A rectangle in physical screen pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    [JsonIgnore] public int Left => X;
    [JsonIgnore] public int Top => Y;
    [JsonIgnore] public int Right => X + Width;
    [JsonIgnore] public int Bottom => Y + Height;
    [JsonIgnore] public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>The rectangle between two corners given in any order.</summary>
    public static PixelRect FromCorners(int x1, int y1, int x2, int y2)
        => new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

    /// <summary>The part of this rectangle inside bounds; empty when they do not overlap.</summary>
    public PixelRect ClampTo(PixelRect bounds)
    {
        int left = Math.Max(Left, bounds.Left), top = Math.Max(Top, bounds.Top);
        int right = Math.Min(Right, bounds.Right), bottom = Math.Min(Bottom, bounds.Bottom);
        return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
