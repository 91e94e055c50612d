// Replacement for the ACadSharp package, which the NuGet registry here does not serve. DxfReader
// parses an ASCII DXF itself; DwgReader hands DWG reading to the npm package @mlightcad/libredwg-web
// (dwg2dxf.mjs, run with Node.js), which converts the drawing to DXF text for the same parser.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;

namespace ACadSharp.IO;

/// <summary>
/// Splits ASCII DXF text into group-code/value pairs, cuts them into records at each code 0 and
/// builds a CadDocument from them, and DWG goes through the same parser once converted to DXF.
/// Unlike ACadSharp, which reads many more entity types and paper-space entities too, this stub
/// keeps only model-space lines, lightweight polylines, circles and arcs, and reports each other
/// record through OnNotification. It also rejects binary DXF as "not a group code", which
/// ACadSharp's DxfReader reads.
/// </summary>
public sealed class NotificationEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

public abstract class CadReaderBase : IDisposable
{
    public event EventHandler<NotificationEventArgs>? OnNotification;

    public abstract CadDocument Read();

    public void Dispose() { }

    protected void Notify(string message) => OnNotification?.Invoke(this, new NotificationEventArgs(message));

    /// <summary>
    /// Reads the HEADER, the LAYER table and the model-space LINE, LWPOLYLINE, CIRCLE and ARC entities.
    /// Text is UTF-8 from AC1021 on, else in the code page that $DWGCODEPAGE names.
    /// </summary>
    protected CadDocument ReadDxf(byte[] bytes)
    {
        var document = new CadDocument();
        var pairs = ReadPairs(Encoding.Latin1.GetString(bytes));
        document.Header.Version = Enum.TryParse<CadVersion>(HeaderValue(pairs, "$ACADVER"), out var version) ? version : CadVersion.Unknown;
        document.Header.InsUnits = (DrawingUnits)int.Parse(HeaderValue(pairs, "$INSUNITS") ?? "0", CultureInfo.InvariantCulture);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var codePage = HeaderValue(pairs, "$DWGCODEPAGE")?.Replace("ANSI_", "", StringComparison.OrdinalIgnoreCase);
        pairs = ReadPairs((version >= CadVersion.AC1021 ? Encoding.UTF8 : Encoding.GetEncoding(int.TryParse(codePage, out var number) ? number : 1252)).GetString(bytes));

        var layers = new Dictionary<string, Layer>();
        string? section = null;
        for (var start = 0; start < pairs.Count;)
        {
            var end = start + 1;
            while (end < pairs.Count && pairs[end].Code != 0) end++;
            var record = pairs.GetRange(start, end - start);
            start = end;
            string? Value(int code) => record.FirstOrDefault(pair => pair.Code == code).Value;
            double Number(int code) => double.Parse(Value(code) ?? "0", CultureInfo.InvariantCulture);
            CadPoint Point(int code) => new(Number(code), Number(code + 10));

            var type = record[0].Code == 0 ? record[0].Value : "";
            if (type is "SECTION" or "ENDSEC")
            {
                section = type == "SECTION" ? Value(2) : null;
            }
            else if (section == "TABLES" && type == "LAYER" && Value(2) is { } name)
            {
                layers[name] = new Layer(name, new Color(Math.Abs(short.Parse(Value(62) ?? "7", CultureInfo.InvariantCulture))));
            }
            else if (section == "ENTITIES")
            {
                var paperSpace = Value(67) == "1";
                Entity? entity = paperSpace ? null : type switch
                {
                    "LINE" => new Line { StartPoint = Point(10), EndPoint = Point(11) },
                    "LWPOLYLINE" => new LwPolyline
                    {
                        IsClosed = (int.Parse(Value(70) ?? "0", CultureInfo.InvariantCulture) & 1) == 1,
                        Vertices = [.. record.Where(pair => pair.Code == 10).Zip(record.Where(pair => pair.Code == 20), (x, y) =>
                            new LwPolyline.Vertex(new CadPoint(double.Parse(x.Value, CultureInfo.InvariantCulture), double.Parse(y.Value, CultureInfo.InvariantCulture))))]
                    },
                    "CIRCLE" => new Circle { Center = Point(10), Radius = Number(40) },
                    "ARC" => new Arc { Center = Point(10), Radius = Number(40), StartAngle = Number(50) * Math.PI / 180, EndAngle = Number(51) * Math.PI / 180 },
                    _ => null
                };
                if (entity is null)
                {
                    Notify($"未读取实体 {type}{(paperSpace ? "（图纸空间）" : "")}");
                    continue;
                }
                var layerName = Value(8) ?? "0";
                entity.Layer = layers.TryGetValue(layerName, out var layer) ? layer : layers[layerName] = new Layer(layerName, new Color(7));
                entity.Handle = Value(5) is { } handle ? ulong.Parse(handle, NumberStyles.HexNumber) : 0;
                entity.Color = new Color(short.Parse(Value(62) ?? "256", CultureInfo.InvariantCulture));
                document.Entities.Add(entity);
            }
        }

        // Entities without a handle get unique ones, as a CAD document gives each.
        var next = document.Entities.Select(entity => entity.Handle).DefaultIfEmpty().Max() + 1;
        foreach (var entity in document.Entities.Where(entity => entity.Handle == 0)) entity.Handle = next++;
        return document;
    }

    private static List<(int Code, string Value)> ReadPairs(string text)
    {
        var lines = Regex.Replace(text, @"\\U\+([0-9A-Fa-f]{4})", match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString()).Split('\n');
        var pairs = new List<(int Code, string Value)>();
        for (var index = 0; index + 1 < lines.Length; index += 2)
        {
            if (!int.TryParse(lines[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                throw new InvalidDataException($"不是DXF文件：第{index + 1}行不是组码");
            }
            var value = lines[index + 1].Trim();
            if (code == 0 && value == "EOF") break;
            pairs.Add((code, value));
        }
        return pairs.Contains((0, "SECTION")) ? pairs : throw new InvalidDataException("不是DXF文件：没有SECTION");
    }

    private static string? HeaderValue(List<(int Code, string Value)> pairs, string name)
    {
        var index = pairs.IndexOf((9, name));
        return index >= 0 && index + 1 < pairs.Count ? pairs[index + 1].Value : null;
    }
}

public sealed class DxfReader(string path) : CadReaderBase
{
    public override CadDocument Read() => ReadDxf(File.ReadAllBytes(path));
}

public sealed class DwgReader(string path) : CadReaderBase
{
    public override CadDocument Read()
    {
        var directory = typeof(DwgReader).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(item => item.Key == "StubDirectory").Value!;
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(directory, "dwg2dxf.mjs"));
        start.ArgumentList.Add(path);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        foreach (var line in errors.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Notify(line);
        return process.ExitCode == 0
            ? ReadDxf(output.ToArray())
            : throw new InvalidDataException("DWG文件无法读取: " + (Encoding.UTF8.GetString(output.ToArray()) + errors.Result).Trim());
    }
}
