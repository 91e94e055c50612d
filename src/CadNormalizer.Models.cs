/*
 * Records that carry CAD normalization data: a document DTO, a recognition report of wall counts,
 * an oriented line segment with projection helpers and a wall candidate. Segment.Create orients
 * every segment the same way, so projections and signed distances from different segments use
 * comparable axes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record CadDocumentDto(
    string Version,
    SourceDto Source,
    CoordinateSystemDto CoordinateSystem,
    BoundsDto Bounds,
    List<LayerDto> Layers,
    List<EntityDto> Entities,
    List<WallDto> Walls,
    List<OpeningDto> Openings,
    List<DiagnosticDto> Diagnostics);

internal sealed record RecognitionReportDto(
    bool Success,
    string CadVersion,
    string Units,
    BoundsDto Bounds,
    int EntityCount,
    int LayerCount,
    int WallCount,
    int ConfirmedWallCount,
    int CandidateWallCount,
    int PairedWallCount,
    int SingleWallCount,
    List<DiagnosticDto> Diagnostics);

internal sealed record Segment(
    string SourceId,
    PointDto A,
    PointDto B,
    PointDto Direction,
    PointDto Normal,
    double Length)
{
    public static Segment Create(string id, PointDto a, PointDto b)
    {
        var raw = b.Subtract(a);
        var direction = raw.Normalize();
        // Endpoints swap when the direction points toward negative X, or is near-vertical and
        // points down; e.g. (3,4)→(0,0) gives (-0.6,-0.8), flipped to (0.6,0.8) with normal
        // (-0.8,0.6).
        if (direction.X < -0.000001 || (Math.Abs(direction.X) < 0.000001 && direction.Y < 0))
        {
            (a, b) = (b, a);
            direction = direction.Scale(-1);
        }

        return new Segment(id, a, b, direction, new PointDto(-direction.Y, direction.X), raw.Length);
    }

    /// <summary>
    /// Position along the line measured from A: 0 at A, Length at B.
    /// </summary>
    public double Project(PointDto point) => point.Subtract(A).Dot(Direction);

    /// <summary>
    /// Positive on the normal's side, left of Direction.
    /// </summary>
    public double SignedDistance(PointDto point) => point.Subtract(A).Dot(Normal);

    public PointDto PointAt(double distance) => A.Add(Direction.Scale(distance));
}

internal sealed record WallCandidate(
    PointDto Start,
    PointDto End,
    double Thickness,
    double Confidence,
    List<string> SourceIds,
    string SourceMode)
{
    public double Length => Start.DistanceTo(End);
}
