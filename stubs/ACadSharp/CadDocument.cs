// Replacement for the ACadSharp package, which the NuGet registry here does not serve: the drawing
// model that DxfReader and DwgReader fill, with only the members that the program uses.
namespace ACadSharp
{
    public sealed class CadDocument
    {
        public CadHeader Header { get; } = new();
        /// <summary>The drawing's model-space entities.</summary>
        public List<Entities.Entity> Entities { get; } = [];
    }

    public sealed class CadHeader
    {
        public CadVersion Version { get; set; }
        public DrawingUnits InsUnits { get; set; }
    }

    /// <summary>The $ACADVER strings; Unknown where the header has none that is listed.</summary>
    public enum CadVersion { Unknown, AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }

    /// <summary>Valued by the DXF $INSUNITS codes.</summary>
    public enum DrawingUnits
    {
        Unitless, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Yards,
        Angstroms, Nanometers, Microns, Decimeters, Decameters, Hectometers, Gigameters, AstronomicalUnits,
        LightYears, Parsecs, USSurveyFeet, USSurveyInch, USSurveyYard, USSurveyMile
    }

    /// <summary>A colour index: 256 is by layer.</summary>
    public readonly record struct Color(short Index)
    {
        public bool IsByLayer => Index == 256;
    }

    public sealed record Layer(string Name, Color Color);

    public readonly record struct CadPoint(double X, double Y);
}

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        public ulong Handle { get; set; }
        public abstract string ObjectName { get; }
        public Layer? Layer { get; set; }
        public Color Color { get; set; } = new(256);
    }

    public sealed class Line : Entity
    {
        public override string ObjectName => "LINE";
        public CadPoint StartPoint { get; set; }
        public CadPoint EndPoint { get; set; }
    }

    public sealed class LwPolyline : Entity
    {
        public sealed record Vertex(CadPoint Location);

        public override string ObjectName => "LWPOLYLINE";
        public List<Vertex> Vertices { get; init; } = [];
        public bool IsClosed { get; set; }
    }

    public class Circle : Entity
    {
        public override string ObjectName => "CIRCLE";
        public CadPoint Center { get; set; }
        public double Radius { get; set; }
    }

    /// <summary>Angles in radians, counter-clockwise from StartAngle to EndAngle.</summary>
    public sealed class Arc : Circle
    {
        public override string ObjectName => "ARC";
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }
}
