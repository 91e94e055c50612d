/*
 * Groups command-line paths with analysis settings that default to automatic unit detection and
 * exclude single-line walls.
 */
namespace Eltevo.CadNormalizer;

internal sealed record CliOptions(string InputPath, string OutputDirectory, AnalyzeOptions Options);

internal sealed record AnalyzeOptions(
    string SourceUnit = "auto",
    double SingleWallThicknessMm = 120,
    double WallHeightMm = 2800,
    bool IncludeSingleLineWalls = false);
