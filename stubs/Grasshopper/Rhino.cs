// Stand-in for the CAD host's application object and geometry types (RhinoCommon), as the plug-in uses them.
using System;

namespace Rhino
{
    /// <summary>
    /// The host application: its version and its command line (standard output here).
    /// </summary>
    public static class RhinoApp
    {
        /// <summary>
        /// Always 8.0 here, not the version of a running host.
        /// </summary>
        public static Version Version => new Version(8, 0);

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            // Axes are stored as given; RhinoCommon's constructor unitizes them and makes Y
            // perpendicular to X.
            Origin = origin; XAxis = xDirection; YAxis = yDirection;
        }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public override string ToString() => $"O({Origin}) X({XAxis}) Y({YAxis})";
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public override string ToString() => FormattableString.Invariant($"{T0} To {T1}");
    }
}
