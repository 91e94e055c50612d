/*
 * Immutable positional records describing drawing entities, walls, wall openings and diagnostics,
 * with no behaviour of their own.
 */
namespace Eltevo.CadNormalizer;

/// <summary>
/// Record equality compares Points by list reference, not contents, and that list stays mutable.
/// </summary>
sealed record EntityDto(
    string Id,
    string Type,
    string Layer,
    short ColorIndex,
    bool Closed,
    bool Ignored,
    List<PointDto> Points);

sealed record WallDto(
    string Id,
    PointDto StartMm,
    PointDto EndMm,
    double ThicknessMm,
    double HeightMm,
    string Kind,
    string KindSource,
    string Status,
    double Confidence,
    List<string> SourceEntityIds,
    string SourceMode,
    bool Locked,
    bool Visible);

/// <summary>
/// WallId is a plain string, and nothing here checks that it matches a WallDto.
/// </summary>
sealed record OpeningDto(
    string Id,
    string Type,
    string WallId,
    double OffsetMm,
    double WidthMm,
    double HeightMm,
    double SillHeightMm);

sealed record DiagnosticDto(
    string Severity,
    string Code,
    string Message);
