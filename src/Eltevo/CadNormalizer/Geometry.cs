/*
 * Defines 2D point arithmetic plus the records describing a drawing's source, units, extents and
 * layers. PointDto operations return new points instead of changing the receiver, so calls chain.
 */
using System.Text.Json.Serialization;

namespace Eltevo.CadNormalizer;

internal sealed record PointDto(double X, double Y)
{
    public PointDto Add(PointDto other) => new(X + other.X, Y + other.Y);
    public PointDto Subtract(PointDto other) => new(X - other.X, Y - other.Y);
    public PointDto Scale(double factor) => new(X * factor, Y * factor);
    /// <summary>
    /// The direction is not normalized here: (2,3) offset by (0,1) over 5 gives (2,8), while a
    /// longer direction scales the step.
    /// </summary>
    public PointDto Offset(PointDto direction, double distance) => Add(direction.Scale(distance));
    public double Dot(PointDto other) => X * other.X + Y * other.Y;
    public double Length => Math.Sqrt(X * X + Y * Y);

    public PointDto Normalize()
    {
        // A zero-length vector returns (0,0) instead of dividing by zero, so callers never receive
        // NaN components.
        return Length == 0 ? new PointDto(0, 0) : Scale(1d / Length);
    }

    public PointDto Midpoint(PointDto other) => new((X + other.X) / 2d, (Y + other.Y) / 2d);
    public double DistanceTo(PointDto other) => Subtract(other).Length;
}

internal sealed record SourceDto(string FileName, string Format, string CadVersion);

internal sealed record CoordinateSystemDto(string Unit, string SourceUnit, bool Confirmed);

internal sealed record BoundsDto(double MinX, double MinY, double MaxX, double MaxY, double Width, double Height)
{
    public static BoundsDto FromPoints(List<PointDto> points)
    {
        // An empty list yields all-zero bounds, because Min and Max throw on empty sequences.
        if (points.Count == 0)
        {
            return new BoundsDto(0, 0, 0, 0, 0, 0);
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new BoundsDto(minX, minY, maxX, maxY, maxX - minX, maxY - minY);
    }
}

internal sealed record LayerDto(string Name, int EntityCount, bool Ignored, Dictionary<string, int> Types);
