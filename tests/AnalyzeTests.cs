/*
 * Tests write small ASCII DXF plans into a per-instance temporary folder, run the analyze command
 * through CadNormalizer.RunAsync with standard error captured, and check cad-document.json from
 * the output folder. Dxf always writes plan.dxf and Analyze always writes to "out", so a later
 * call in the same test replaces the earlier files. Dispose deletes the whole folder recursively.
 */
using System.Text.Json;

namespace Eltevo.CadNormalizer.Tests;

/// <summary>Runs the program as a user does: CadNormalizer.RunAsync with command-line arguments.</summary>
public sealed class AnalyzeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("cad-normalizer-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Emits one LINE record: code 8 is the layer, 10/20 the start point, and 11/21 the end point.
    /// </summary>
    private static string Line(string layer, double x1, double y1, double x2, double y2) =>
        $"0\nLINE\n8\n{layer}\n10\n{x1}\n20\n{y1}\n11\n{x2}\n21\n{y2}\n";

    /// <summary>
    /// Emits a closed LWPOLYLINE (code 70 = 1) whose four vertices run from (x1,y1) through (x2,y1)
    /// and (x2,y2) to (x1,y2).
    /// </summary>
    private static string Rectangle(string layer, double x1, double y1, double x2, double y2) =>
        $"0\nLWPOLYLINE\n8\n{layer}\n90\n4\n70\n1\n10\n{x1}\n20\n{y1}\n10\n{x2}\n20\n{y1}\n10\n{x2}\n20\n{y2}\n10\n{x1}\n20\n{y2}\n";

    /// <summary>
    /// $ACADVER AC1027 is at least AC1021, so the reader decodes the file as UTF-8 and the Chinese
    /// layer names survive; a null unit leaves out $INSUNITS entirely.
    /// </summary>
    private string Dxf(int? units, params string[] entities)
    {
        var path = Path.Combine(folder, "plan.dxf");
        var header = units is null ? "" : $"9\n$INSUNITS\n70\n{units}\n";
        File.WriteAllText(path, $"0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1027\n{header}0\nENDSEC\n0\nSECTION\n2\nENTITIES\n{string.Concat(entities)}0\nENDSEC\n0\nEOF\n");
        return path;
    }

    /// <summary>
    /// Console.Error is swapped for a StringWriter so the test can inspect messages, and the
    /// finally block restores it even when RunAsync throws.
    /// </summary>
    private static async Task<(int Exit, string Errors)> Run(params string[] args)
    {
        var errors = new StringWriter();
        var previous = Console.Error;
        Console.SetError(errors);
        try
        {
            return (await global::CadNormalizer.RunAsync(args), errors.ToString());
        }
        finally
        {
            Console.SetError(previous);
        }
    }

    /// <summary>
    /// The document is parsed only on exit code 0; otherwise it is the default JsonElement, and
    /// reading any property from it would throw.
    /// </summary>
    private async Task<(int Exit, JsonElement Document, string Errors)> Analyze(string input, string? options = null)
    {
        var output = Path.Combine(folder, "out");
        var (exit, errors) = await Run(["analyze", "--input", input, "--output", output, .. options is null ? Array.Empty<string>() : ["--options", options]]);
        var document = exit == 0 ? JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "cad-document.json"))).RootElement : default;
        return (exit, document, errors);
    }

    /// <summary>
    /// Returns (startX, startY, endX, endY) in millimetres.
    /// </summary>
    private static (double, double, double, double) Ends(JsonElement wall) =>
        (wall.GetProperty("startMm").GetProperty("x").GetDouble(), wall.GetProperty("startMm").GetProperty("y").GetDouble(),
            wall.GetProperty("endMm").GetProperty("x").GetDouble(), wall.GetProperty("endMm").GetProperty("y").GetDouble());

    [Fact]
    public async Task AnalyzesDxfPlan()
    {
        // Two rectangles 240 apart form the exterior wall pairs, two lines at x = 3000 and 3120
        // form a partition, and the furniture line is expected to lie on an ignored layer.
        var input = Dxf(4,
            Rectangle("外墙", 0, 0, 6000, 4000), Rectangle("外墙", 240, 240, 5760, 3760),
            Line("内墙", 3000, 240, 3000, 3760), Line("内墙", 3120, 240, 3120, 3760), Line("家具", 500, 500, 1500, 500));

        var (exit, document, _) = await Analyze(input, """{"wallHeightMm":3000}""");

        Assert.Equal(0, exit);
        Assert.True(File.Exists(Path.Combine(folder, "out", "recognition-report.json")));
        // Five entities: two polylines and three lines, the furniture line included.
        Assert.Equal(5, document.GetProperty("entities").GetArrayLength());
        // Spaces and newlines are stripped so that only the numbers and keys are compared, not the
        // JSON formatting.
        Assert.Equal("""{"minX":0,"minY":0,"maxX":6000,"maxY":4000,"width":6000,"height":4000}""", document.GetProperty("bounds").GetRawText().Replace(" ", "").Replace("\n", ""));
        var layers = document.GetProperty("layers").EnumerateArray().ToDictionary(layer => layer.GetProperty("name").GetString()!, layer => layer.GetProperty("ignored").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["外墙"] = false, ["内墙"] = false, ["家具"] = true }, layers);
        var walls = document.GetProperty("walls").EnumerateArray().ToList();
        Assert.Equal(5, walls.Count);
        Assert.All(walls, wall =>
        {
            Assert.Equal(3000, wall.GetProperty("heightMm").GetDouble());
            Assert.Equal("confirmed", wall.GetProperty("status").GetString());
        });
        var partition = Assert.Single(walls, wall => wall.GetProperty("kind").GetString() == "interior");
        Assert.Equal(120, partition.GetProperty("thicknessMm").GetDouble());
        // The partition runs along the midline of its two faces: (3000 + 3120) / 2 = 3060, with
        // thickness 3120 − 3000 = 120.
        Assert.Equal((3060, 240, 3060, 3760), Ends(partition));
        var exterior = walls.Where(wall => wall.GetProperty("kind").GetString() == "exterior").ToList();
        Assert.All(exterior, wall => Assert.Equal(240, wall.GetProperty("thicknessMm").GetDouble()));
        // Each exterior wall lies on the midline between its outer and inner faces, for example x
        // = (0 + 240) / 2 = 120 and x = (5760 + 6000) / 2 = 5880.
        Assert.Equal([(120, 240, 120, 3760), (240, 120, 5760, 120), (240, 3880, 5760, 3880), (5880, 240, 5880, 3760)], exterior.Select(Ends));

        // The first line leans 0.001 to the left while rising, and the test expects the resulting
        // wall to be oriented bottom to top.
        var (_, upright, _) = await Analyze(Dxf(4, Line("WALL", 0, 0, -0.001, 3000), Line("WALL", 240, 0, 240, 3000)));
        var (_, startY, _, endY) = Ends(Assert.Single(upright.GetProperty("walls").EnumerateArray()));
        Assert.True(startY < endY, "近乎竖直的墙应自下而上");
    }

    [Fact]
    public async Task AnalyzesDwgPlan()
    {
        // The path climbs five folders from the test output directory to reach the shared DWG
        // sample.
        var (exit, document, errors) = await Analyze(Path.Combine(AppContext.BaseDirectory, "../../../../../shared/dwg/sample_2000.dwg"));

        Assert.True(exit == 0, errors);
        Assert.Equal("dwg", document.GetProperty("source").GetProperty("format").GetString());
        // AC1015 is the DWG 2000 format, which matches the sample's file name.
        Assert.Equal("AC1015", document.GetProperty("source").GetProperty("cadVersion").GetString());
        Assert.Equal("Millimeters", document.GetProperty("coordinateSystem").GetProperty("sourceUnit").GetString());
        Assert.Equal(
            ["CIRCLE Tavolo 1", "LWPOLYLINE Tavolo 1", "LINE Tavolo 1", "LINE 0", "LINE 0"],
            document.GetProperty("entities").EnumerateArray().Select(entity => $"{entity.GetProperty("type")} {entity.GetProperty("layer")}"));
    }

    [Fact]
    public async Task SingleLineWallsSkipLinesOfWallPairs()
    {
        // The duplicated line at y = 0 and the line at y = 240 should yield a single paired wall
        // centred at y = 120, so the duplicate adds no wall. The line at y = 2000 has no partner.
        var input = Dxf(4, Line("WALL", 0, 0, 3000, 0), Line("WALL", 0, 0, 3000, 0), Line("WALL", 0, 240, 3000, 240), Line("WALL", 0, 2000, 2000, 2000));

        var (_, document, _) = await Analyze(input, """{"includeSingleLineWalls":true,"singleWallThicknessMm":200}""");

        var walls = document.GetProperty("walls").EnumerateArray().ToList();
        Assert.Equal(2, walls.Count);
        Assert.Equal((0, 120, 3000, 120), Ends(Assert.Single(walls, wall => wall.GetProperty("sourceMode").GetString() == "paired")));
        var single = Assert.Single(walls, wall => wall.GetProperty("sourceMode").GetString() == "single");
        Assert.Equal((0, 2000, 2000, 2000), Ends(single));
        // An unpaired line becomes a single-line wall that takes singleWallThicknessMm and remains
        // only a candidate.
        Assert.Equal((200, "candidate"), (single.GetProperty("thicknessMm").GetDouble(), single.GetProperty("status").GetString()));
        Assert.Contains(document.GetProperty("diagnostics").EnumerateArray(), item => item.GetProperty("code").GetString() == "single-wall");
    }

    [Fact]
    public async Task UnitsScalePointsToMillimetres()
    {
        static double MaxX(JsonElement document) => document.GetProperty("bounds").GetProperty("maxX").GetDouble();
        static IEnumerable<string?> Codes(JsonElement document) => document.GetProperty("diagnostics").EnumerateArray().Select(item => item.GetProperty("code").GetString());

        // $INSUNITS 6 is metres in the DXF standard, so x = 3 becomes 3000 mm without a unit
        // warning.
        var (_, metres, _) = await Analyze(Dxf(6, Line("WALL", 0, 0, 3, 0)));
        Assert.Equal(3000, MaxX(metres));
        Assert.DoesNotContain("unit", Codes(metres));

        // An explicit sourceUnit overrides the header: 3 cm becomes 30 mm.
        var (_, requested, _) = await Analyze(Dxf(6, Line("WALL", 0, 0, 3, 0)), """{"sourceUnit":"cm"}""");
        Assert.Equal(30, MaxX(requested));

        // When no unit is given, coordinates are kept as they are and a "unit" diagnostic is
        // raised.
        var (_, unitless, _) = await Analyze(Dxf(null, Line("WALL", 0, 0, 3, 0)));
        Assert.Equal(3, MaxX(unitless));
        Assert.Contains("unit", Codes(unitless));
    }

    [Fact]
    public async Task BadArgumentsExitTwoAndUnreadableFilesExitThree()
    {
        var plan = Dxf(4, Line("WALL", 0, 0, 3000, 0));
        var (exit, message) = await Run();
        Assert.Equal((2, true), (exit, message.Contains("用法")));
        Assert.Equal(2, (await Analyze(Path.Combine(folder, "none.dxf"))).Exit);
        Assert.Equal(2, (await Run("analyze", "--input", plan)).Exit);
        var text = Path.Combine(folder, "plan.txt");
        File.WriteAllText(text, "");
        Assert.Equal(2, (await Analyze(text)).Exit);
        Assert.Equal(2, (await Analyze(plan, """{"singleWallThicknessMm":10}""")).Exit);
        Assert.Equal(2, (await Analyze(plan, """{"wallHeightMm":30000}""")).Exit);
        Assert.Equal(2, (await Analyze(plan, "{bad")).Exit);
        (exit, _, message) = await Analyze(plan, """{"sourceUnit":"furlong"}""");
        Assert.Equal((2, true), (exit, message.Contains("furlong")));

        var broken = Path.Combine(folder, "broken.dwg");
        File.WriteAllText(broken, "not a drawing");
        Assert.Equal(3, (await Analyze(broken)).Exit);
    }
}
