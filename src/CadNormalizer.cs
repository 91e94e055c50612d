/*
 * Reads a DWG or DXF drawing with ACadSharp, turns its lines, lightweight polylines, arcs and
 * circles into millimetre point lists, finds walls among them, and writes cad-document.json and
 * recognition-report.json to the output directory. RunAsync runs the pipeline in order:
 * ParseArguments, the reader, ResolveScaleToMillimeters, ExtractEntities, DetectWalls and
 * BuildDiagnostics. DetectWalls pairs near-parallel segments on wall-like layers into walls, can
 * add single-line walls, and labels each wall with ResolveWallKind. The layer token arrays are
 * shared by the layer predicates. It returns 0 on success, 2 for argument, option or unit errors,
 * and 3 for any other failure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;

internal static class CadNormalizer
{
    /// <summary>
    /// Tokens match as case-insensitive substrings of a layer name. Entities on a matching layer
    /// are exported with Ignored set, and DetectWalls skips them even when the layer also looks
    /// structural.
    /// </summary>
    private static readonly string[] IgnoredLayerTokens =
    [
        "家俱", "家具", "FURN", "地面", "FLOOR", "DIM", "标注", "TEXT", "文字", "洁具", "设备"
    ];

    /// <summary>
    /// Any of these tokens also makes a layer structural. ResolveWallKind checks this list before
    /// the exterior one, so a layer that matches both counts as interior.
    /// </summary>
    private static readonly string[] InteriorWallLayerTokens =
    [
        "内墙", "隔墙", "INNER", "INTERIOR", "PARTITION"
    ];

    private static readonly string[] ExteriorWallLayerTokens =
    [
        "外墙", "OUTER", "EXTERIOR", "EXT-WALL", "EXT_WALL", "WALL-EXT", "WALL_EXT"
    ];

    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            var cli = ParseArguments(args);
            Directory.CreateDirectory(cli.OutputDirectory);
            var notifications = new List<string>();

            // The extension is lowercased, so ".DWG" and ".Dxf" are accepted as well.
            var extension = Path.GetExtension(cli.InputPath).ToLowerInvariant();
            CadDocument document;
            if (extension == ".dwg")
            {
                using var reader = new DwgReader(cli.InputPath);
                reader.OnNotification += (_, e) => notifications.Add(e.Message);
                document = reader.Read();
            }
            else if (extension == ".dxf")
            {
                using var reader = new DxfReader(cli.InputPath);
                reader.OnNotification += (_, e) => notifications.Add(e.Message);
                document = reader.Read();
            }
            else
            {
                throw new ArgumentException("仅支持DWG/DXF文件");
            }

            // The units enum's name is used as text. ResolveScaleToMillimeters falls back to it
            // when no source unit is requested or "auto" is given.
            var detectedUnits = document.Header.InsUnits.ToString();
            var (scaleToMillimeters, unitConfirmed) = ResolveScaleToMillimeters(cli.Options.SourceUnit, detectedUnits);
            // ExtractEntities is a lazy iterator, so the list is materialized once because it is
            // enumerated several times below.
            var entities = ExtractEntities(document, scaleToMillimeters).ToList();
            // Bounds cover the points of every extracted entity, including those on ignored
            // layers.
            var bounds = BoundsDto.FromPoints(entities.SelectMany(entity => entity.Points).ToList());
            var walls = DetectWalls(entities, cli.Options);
            // Only layers that hold at least one extracted entity appear, with the largest layer
            // first and a per-type entity count for each.
            var layers = entities.GroupBy(entity => entity.Layer).OrderByDescending(group => group.Count()).Select(group =>
                new LayerDto(
                    group.Key,
                    group.Count(),
                    IsIgnoredLayer(group.Key),
                    group.GroupBy(entity => entity.Type).ToDictionary(item => item.Key, item => item.Count())))
                .ToList();
            var diagnostics = BuildDiagnostics(walls, detectedUnits, unitConfirmed);

            var cadDocument = new CadDocumentDto(
                "eltevo-cad-document-v2",
                new SourceDto(
                    Path.GetFileName(cli.InputPath),
                    extension.TrimStart('.'),
                    document.Header.Version.ToString()),
                new CoordinateSystemDto("mm", detectedUnits, unitConfirmed),
                bounds,
                layers,
                entities,
                walls,
                new List<OpeningDto>(),
                diagnostics);

            // Every wall that is not "confirmed" is a "candidate", so the report's third count is
            // the difference.
            var confirmedWalls = walls.Count(wall => wall.Status == "confirmed");
            var report = new RecognitionReportDto(
                true,
                document.Header.Version.ToString(),
                detectedUnits,
                bounds,
                entities.Count,
                layers.Count,
                walls.Count,
                confirmedWalls,
                walls.Count - confirmedWalls,
                walls.Count(wall => wall.SourceMode == "paired"),
                walls.Count(wall => wall.SourceMode == "single"),
                diagnostics);

            // Property names are camelCased and null properties are left out of both output files.
            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            await File.WriteAllTextAsync(
                Path.Combine(cli.OutputDirectory, "cad-document.json"),
                JsonSerializer.Serialize(cadDocument, jsonOptions));
            await File.WriteAllTextAsync(
                Path.Combine(cli.OutputDirectory, "recognition-report.json"),
                JsonSerializer.Serialize(report, jsonOptions));

            // The summary goes to standard output only on success. Every failure path writes only
            // to standard error.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                success = true,
                documentFile = "cad-document.json",
                reportFile = "recognition-report.json"
            }));
            return 0;
        }
        catch (ArgumentException exception)
        {
            // This also catches unsupported extensions and unrecognized units raised while
            // scaling, so both exit with 2.
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
        catch (JsonException exception)
        {
            Console.Error.WriteLine("选项JSON格式错误: " + exception.Message);
            return 2;
        }
        catch (Exception exception)
        {
            // Reader failures, I/O errors and any other exception end here with exit code 3.
            Console.Error.WriteLine("CAD解析失败: " + exception.Message);
            return 3;
        }
    }

    private static CliOptions ParseArguments(string[] args)
    {
        // The verb "analyze" is matched case-insensitively, but the flags below are matched
        // exactly.
        if (args.Length == 0 || !string.Equals(args[0], "analyze", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("用法: eltevo-cad-normalizer analyze --input <dwg/dxf> --output <目录> [--options <json>]");
        }
        string? input = null;
        string? output = null;
        string? optionsJson = null;
        // Each flag takes the next argument as its value. A repeated flag keeps its last value,
        // and unknown tokens or a flag at the very end are skipped without error.
        for (var index = 1; index < args.Length; index++)
        {
            if (args[index] == "--input" && index + 1 < args.Length) input = args[++index];
            else if (args[index] == "--output" && index + 1 < args.Length) output = args[++index];
            else if (args[index] == "--options" && index + 1 < args.Length) optionsJson = args[++index];
        }
        // The input must be an existing file. The output only has to be non-blank, because
        // RunAsync creates the directory.
        if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
        {
            throw new ArgumentException("CAD输入文件不存在");
        }
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new ArgumentException("缺少输出目录");
        }

        // A JSON literal null deserializes to null and falls back to the default options.
        var options = string.IsNullOrWhiteSpace(optionsJson)
            ? new AnalyzeOptions()
            : JsonSerializer.Deserialize<AnalyzeOptions>(
                optionsJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AnalyzeOptions();
        // Values are range-checked only after parsing. Malformed JSON throws JsonException, which
        // exits with 2 like the range errors.
        if (options.SingleWallThicknessMm is < 20 or > 1000)
        {
            throw new ArgumentException("单线墙厚必须在20-1000毫米之间");
        }
        if (options.WallHeightMm is < 300 or > 20000)
        {
            throw new ArgumentException("墙高必须在300-20000毫米之间");
        }

        // Relative paths are resolved against the current working directory.
        return new CliOptions(Path.GetFullPath(input), Path.GetFullPath(output), options);
    }

    private static (double Scale, bool Confirmed) ResolveScaleToMillimeters(string requested, string detected)
    {
        // An explicit unit wins over the one read from the drawing. Example: "Feet" becomes
        // "feet", which gives a scale of 304.8, so a coordinate of 10 becomes 3048 mm.
        var normalized = string.IsNullOrWhiteSpace(requested) || requested.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? detected
            : requested;
        // Spaces are removed and the text is lowercased before matching, so "US Survey Feet" and
        // "ussurveyfeet" map to the same scale.
        return normalized.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "mm" or "millimeter" or "millimeters" => (1, true),
            "cm" or "centimeter" or "centimeters" => (10, true),
            "dm" or "decimeters" or "decimeter" => (100, true),
            "m" or "meter" or "meters" => (1000, true),
            "km" or "kilometers" or "kilometer" => (1000000, true),
            "in" or "inches" or "inch" => (25.4, true),
            "ft" or "foot" or "feet" => (304.8, true),
            "yards" or "yard" => (914.4, true),
            "miles" or "mile" => (1609344, true),
            "microinches" or "microinch" => (0.0000254, true),
            "mils" or "mil" => (0.0254, true),
            "angstroms" or "angstrom" => (0.0000001, true),
            "nanometers" or "nanometer" => (0.000001, true),
            "micron" or "microns" => (0.001, true),
            "decameters" or "decameter" => (10000, true),
            "hectometer" or "hectometers" => (100000, true),
            "ussurveyfeet" or "ussurveyfoot" => (304.8006096012192, true),
            "unitless" when !string.IsNullOrWhiteSpace(requested) && !requested.Equals("auto", StringComparison.OrdinalIgnoreCase) => (1, true),
            "unitless" => (1, false),
            _ => throw new ArgumentException("无法识别CAD单位" + normalized + "，请手动选择源单位")
        };
    }

    private static IEnumerable<PointDto> ApproximateArc(double cx, double cy, double radius, double start, double end)
    {
        // Angles are treated as radians. The end is raised by full turns until it is not below the
        // start, so the arc is always traced counterclockwise from start to end.
        while (end < start)
        {
            end += Math.PI * 2;
        }

        // One step is taken per 10 degrees, with at least 8 steps. A 90° arc gives 9 steps and 10
        // points, a 30° arc is raised to 8 steps, and a full circle gives 36 steps whose last
        // point repeats the first.
        var steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(end - start) / (Math.PI / 18)));
        for (var index = 0; index <= steps; index++)
        {
            var angle = start + (end - start) * index / steps;
            yield return new PointDto(cx + Math.Cos(angle) * radius, cy + Math.Sin(angle) * radius);
        }
    }

    private static List<WallDto> DetectWalls(List<EntityDto> entities, AnalyzeOptions options)
    {
        // Duplicate ids, compared case-insensitively, make ToDictionary throw ArgumentException,
        // which RunAsync reports with exit code 2.
        var entitiesById = entities.ToDictionary(entity => entity.Id, StringComparer.OrdinalIgnoreCase);
        // Each kept entity is split into segments between consecutive points, with ids of the form
        // "entityId:index". Segments shorter than 180 mm are dropped.
        var structural = entities
            .Where(entity => !entity.Ignored && IsStructuralLayer(entity.Layer))
            .SelectMany(entity => Enumerable.Range(1, entity.Points.Count - 1).Select(index => Segment.Create(
                $"{entity.Id}:{index - 1}",
                entity.Points[index - 1],
                entity.Points[index])))
            .Where(segment => segment.Length >= 180)
            .ToList();

        var candidates = new List<WallCandidate>();
        // Every unordered pair of segments is tested once, so the work grows with the square of
        // the segment count.
        for (var left = 0; left < structural.Count; left++)
        {
            for (var right = left + 1; right < structural.Count; right++)
            {
                var a = structural[left];
                var b = structural[right];
                // Directions may be parallel or opposite. |dot| must reach cos 1.5°, about
                // 0.99966.
                if (Math.Abs(a.Direction.Dot(b.Direction)) < Math.Cos(1.5 * Math.PI / 180))
                {
                    continue;
                }
                var bStart = a.Project(b.A);
                var bEnd = a.Project(b.B);
                // The overlap is clamped to a's extent from 0 to a.Length. It must be at least 120
                // mm and at least a quarter of the shorter segment, so a 2000 mm segment paired
                // with an 800 mm one needs 200 mm.
                var overlapStart = Math.Max(0, Math.Min(bStart, bEnd));
                var overlapEnd = Math.Min(a.Length, Math.Max(bStart, bEnd));
                if (overlapEnd - overlapStart < Math.Max(120, Math.Min(a.Length, b.Length) * 0.25))
                {
                    continue;
                }
                var d1 = Math.Abs(a.SignedDistance(b.A));
                var d2 = Math.Abs(a.SignedDistance(b.B));
                // Thickness is the mean distance of b's endpoints from a's line. Example: d1 = 200
                // and d2 = 210 give 205, which passes because the difference of 10 is within
                // max(20, 30.75).
                var thickness = (d1 + d2) / 2;
                if (thickness is < 50 or > 600 || Math.Abs(d1 - d2) > Math.Max(20, thickness * 0.15))
                {
                    continue;
                }
                // If b.A lies exactly on a's line, the side is zero and the pair is skipped.
                // Otherwise the centerline is shifted half the thickness from a toward b.
                var side = Math.Sign(a.SignedDistance(b.A));
                if (side == 0) continue;
                var start = a.PointAt(overlapStart).Offset(a.Normal, side * thickness / 2);
                var end = a.PointAt(overlapEnd).Offset(a.Normal, side * thickness / 2);
                // Confidence drops with the endpoint distance mismatch. In the example above, 0.99
                // − 10/205 ≈ 0.941, and the result is clamped to the range 0.7–0.99.
                var confidence = Math.Clamp(0.99 - Math.Abs(d1 - d2) / Math.Max(10, thickness), 0.7, 0.99);
                var candidate = new WallCandidate(start, end, thickness, confidence, [a.SourceId, b.SourceId], "paired");
                if (LooksLikeArchitecturalWall(candidate)) candidates.Add(candidate);
            }
        }

        var merged = new List<WallCandidate>();
        // Merging is greedy, so higher confidence and then longer length wins. A candidate is
        // dropped when a kept one is within about 2.6° of its direction (|cos| > 0.999), its
        // midpoint lies within max(35, a quarter of the thinner thickness) of the kept line, and
        // more than 72% of the shorter one overlaps.
        foreach (var candidate in candidates.OrderByDescending(item => item.Confidence).ThenByDescending(item => item.Length))
        {
            if (!merged.Any(existing =>
                    DirectionSimilarity(existing, candidate) > 0.999 &&
                    CenterlineDistance(existing, candidate) < Math.Max(35, Math.Min(existing.Thickness, candidate.Thickness) * 0.25) &&
                    EndpointOverlap(existing, candidate) > 0.72))
            {
                merged.Add(candidate);
            }
        }

        if (options.IncludeSingleLineWalls)
        {
            // Segments of every accepted pair, kept or merged away, are marked as used. Segments
            // from rejected pairs can still become single-line walls.
            var used = candidates.SelectMany(item => item.SourceIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Single-line walls use the configured thickness and a fixed confidence of 0.58, and
            // they are not merged with each other. LooksLikeArchitecturalWall then applies its own
            // limits, so a configured thickness outside 50–450 produces no single-line walls, and
            // a 240 mm thickness needs segments of at least 840 mm.
            foreach (var segment in structural.Where(item => item.Length >= 500 && !used.Contains(item.SourceId)))
            {
                var candidate = new WallCandidate(segment.A, segment.B, options.SingleWallThicknessMm, 0.58, [segment.SourceId], "single");
                if (LooksLikeArchitecturalWall(candidate)) merged.Add(candidate);
            }
        }

        // Walls are numbered after sorting by start X and then start Y, giving ids such as
        // wall-001. The numbering changes whenever the sort order does.
        return merged.OrderBy(item => item.Start.X).ThenBy(item => item.Start.Y).Select((item, index) =>
        {
            var (kind, reason) = ResolveWallKind(item, entitiesById);
            // Single-line walls (confidence 0.58) and paired walls below 0.9 confidence always
            // stay "candidate".
            var confirmed = item.SourceMode == "paired" && item.Confidence >= 0.9 && item.Length >= 500;
            return new WallDto(
                $"wall-{index + 1:000}",
                item.Start,
                item.End,
                item.Thickness,
                options.WallHeightMm,
                kind,
                reason,
                confirmed ? "confirmed" : "candidate",
                Math.Round(item.Confidence, 3),
                item.SourceIds.Distinct().ToList(),
                item.SourceMode,
                false,
                true);
        }).ToList();
    }

    private static (string Kind, string Reason) ResolveWallKind(
        WallCandidate candidate,
        IReadOnlyDictionary<string, EntityDto> entitiesById)
    {
        // The ":index" suffix is stripped from each segment id to find the source entity's layer.
        // Ids without a known entity contribute no layer.
        var layers = candidate.SourceIds
            .Select(GetSourceEntityId)
            .Select(id => entitiesById.TryGetValue(id, out var entity) ? entity.Layer : "")
            .Where(layer => !string.IsNullOrWhiteSpace(layer))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (layers.Any(IsInteriorWallLayer))
        {
            return ("interior", "layer-inner");
        }
        if (layers.Any(IsExteriorWallLayer))
        {
            return ("exterior", "layer-exterior");
        }
        // If no source layer carries an interior or exterior token, the wall is reported as
        // exterior, with a reason that marks this as a default.
        return ("exterior", "default-exterior");
    }

    private static string GetSourceEntityId(string sourceId)
    {
        // Only the last colon splits the id. An id with no colon, or whose only colon is the first
        // character, is returned whole.
        var separator = sourceId.LastIndexOf(':');
        return separator <= 0 ? sourceId : sourceId[..separator];
    }

    private static bool LooksLikeArchitecturalWall(WallCandidate candidate)
    {
        // The thickness limit here (450) is tighter than the 600 used when pairing, so paired
        // walls 450–600 mm thick are dropped.
        if (candidate.Thickness is < 50 or > 450)
        {
            return false;
        }
        if (candidate.Length < 650)
        {
            return false;
        }
        // The length must be at least 3.5 times the thickness. Example: a 200 mm thick wall needs
        // at least 700 mm, which is above the 650 floor.
        if (candidate.Length / Math.Max(1, candidate.Thickness) < 3.5)
        {
            return false;
        }
        return true;
    }

    private static double DirectionSimilarity(WallCandidate a, WallCandidate b)
    {
        // The absolute cosine of the angle between the two centerlines is returned, so walls
        // pointing in opposite directions still count as parallel.
        var ad = a.End.Subtract(a.Start).Normalize();
        var bd = b.End.Subtract(b.Start).Normalize();
        return Math.Abs(ad.Dot(bd));
    }

    private static double CenterlineDistance(WallCandidate a, WallCandidate b)
    {
        var ad = a.End.Subtract(a.Start).Normalize();
        // (-y, x) is the left normal of a's unit direction, so the dot product is the
        // perpendicular distance of b's midpoint from a's line.
        var an = new PointDto(-ad.Y, ad.X);
        return Math.Abs(b.Start.Midpoint(b.End).Subtract(a.Start).Dot(an));
    }

    private static double EndpointOverlap(WallCandidate a, WallCandidate b)
    {
        var ad = a.End.Subtract(a.Start).Normalize();
        var start = b.Start.Subtract(a.Start).Dot(ad);
        var end = b.End.Subtract(a.Start).Dot(ad);
        // b's endpoints are projected onto a's axis and clamped to a's length. The overlap is
        // divided by the shorter length, with a floor of 1 so a zero length cannot divide by zero.
        var overlap = Math.Max(0, Math.Min(a.Length, Math.Max(start, end)) - Math.Max(0, Math.Min(start, end)));
        return overlap / Math.Max(1, Math.Min(a.Length, b.Length));
    }

    private static bool IsIgnoredLayer(string layer) =>
        IgnoredLayerTokens.Any(token => layer.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static bool IsStructuralLayer(string layer) =>
        layer == "0"
        || layer.Contains("墙", StringComparison.OrdinalIgnoreCase)
        || layer.Contains("WALL", StringComparison.OrdinalIgnoreCase)
        || IsInteriorWallLayer(layer)
        || IsExteriorWallLayer(layer);

    private static bool IsInteriorWallLayer(string layer) =>
        InteriorWallLayerTokens.Any(token => layer.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static bool IsExteriorWallLayer(string layer) =>
        ExteriorWallLayerTokens.Any(token => layer.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static List<DiagnosticDto> BuildDiagnostics(List<WallDto> walls, string sourceUnits, bool unitConfirmed)
    {
        var diagnostics = new List<DiagnosticDto>();
        if (!unitConfirmed)
        {
            // This warning is added only for an unconfirmed unitless drawing, which is parsed as
            // millimetres.
            diagnostics.Add(new DiagnosticDto("warning", "unit", "CAD单位为" + sourceUnits + "且未声明，当前按毫米解析；请核对总尺寸"));
        }
        if (walls.Count == 0)
        {
            // Having no walls is reported as blocking, but the files are still written and the
            // exit code is still 0.
            diagnostics.Add(new DiagnosticDto("blocking", "walls", "未识别到可用墙体线段"));
        }
        var singleWallCount = walls.Count(wall => wall.SourceMode == "single");
        if (singleWallCount > 0)
        {
            diagnostics.Add(new DiagnosticDto("warning", "single-wall", $"{singleWallCount}面墙由单线生成，使用设置的默认墙厚"));
        }
        return diagnostics;
    }

    private static IEnumerable<EntityDto> ExtractEntities(CadDocument document, double scale)
    {
        // Only Line, LwPolyline, Arc and Circle produce points. Any other entity type, or any
        // polyline with fewer than two vertices, is skipped by the count check below. Only X and Y
        // are kept.
        foreach (var entity in document.Entities)
        {
            var points = new List<PointDto>();
            var closed = false;
            switch (entity)
            {
                case Line line:
                    points.Add(new PointDto(line.StartPoint.X * scale, line.StartPoint.Y * scale));
                    points.Add(new PointDto(line.EndPoint.X * scale, line.EndPoint.Y * scale));
                    break;
                case LwPolyline polyline:
                    points.AddRange(polyline.Vertices.Select(vertex => new PointDto(vertex.Location.X * scale, vertex.Location.Y * scale)));
                    closed = polyline.IsClosed;
                    // Closing a polyline repeats its first vertex, so the closing edge becomes a
                    // real segment for DetectWalls. This is done only when there are more than two
                    // vertices.
                    if (closed && points.Count > 2)
                    {
                        points.Add(points[0]);
                    }
                    break;
                case Arc arc:
                    points.AddRange(ApproximateArc(arc.Center.X * scale, arc.Center.Y * scale, arc.Radius * scale, arc.StartAngle, arc.EndAngle));
                    break;
                case Circle circle:
                    points.AddRange(ApproximateArc(circle.Center.X * scale, circle.Center.Y * scale, circle.Radius * scale, 0, Math.PI * 2));
                    closed = true;
                    break;
            }
            if (points.Count < 2)
            {
                continue;
            }
            var layer = entity.Layer?.Name ?? "0";
            // A by-layer color takes the layer's color index, and falls back to 7 when the entity
            // has no layer.
            var color = entity.Color.IsByLayer ? entity.Layer?.Color.Index ?? 7 : entity.Color.Index;
            // The id is the entity handle in uppercase hexadecimal, which DetectWalls uses as the
            // prefix of each segment id.
            yield return new EntityDto(entity.Handle.ToString("X"), entity.ObjectName, layer, color, closed, IsIgnoredLayer(layer), points);
        }
    }
}
