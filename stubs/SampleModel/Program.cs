// Writes stubs/sample.3dm with Rhino3dm: the blocks Leg, Table (a top and four legs) and Chair, five
// instances of them and two rails, in millimetres.
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

static class Program
{
    static ObjectAttributes Named(string name) => new ObjectAttributes { Name = name };

    static GeometryBase Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        Brep.CreateFromBox(new BoundingBox(x0, y0, z0, x1, y1, z1));

    static void Main(string[] args)
    {
        var file = new File3dm();
        file.Settings.ModelUnitSystem = UnitSystem.Millimeters;
        var defs = file.AllInstanceDefinitions;

        int leg = defs.Add("Leg", "", Point3d.Origin, Box(-0.5, -0.5, 0, 0.5, 0.5, 7), Named("leg-post"));
        var legId = defs.First(d => d.Index == leg).Id;
        var legs = new[] { (9, 5), (-9, 5), (9, -5), (-9, -5) }.Select(p => new InstanceReferenceGeometry(legId, Transform.Translation(p.Item1, p.Item2, 0)));
        int table = defs.Add("Table", "", Point3d.Origin,
            new[] { Box(-10, -6, 7, 10, 6, 8) }.Concat(legs),
            new[] { Named("top") }.Concat(Enumerable.Repeat(0, 4).Select(_ => Named("leg"))));
        int chair = defs.Add("Chair", "", Point3d.Origin, Box(-2, -2, 0, 2, 2, 4), Named("seat"));

        file.Objects.AddInstanceObject(table, Transform.Identity, Named("table1"));
        file.Objects.AddInstanceObject(table, Transform.Translation(30, 0, 0) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin), Named("table2"));
        file.Objects.AddInstanceObject(chair, Transform.Translation(0, 20, 0), Named("chair1"));
        file.Objects.AddInstanceObject(chair, Transform.Translation(10, 20, 0) * Transform.Scale(Point3d.Origin, 2), Named("chair-scaled"));
        file.Objects.AddInstanceObject(chair, Transform.Translation(20, 20, 0) * Transform.Mirror(Plane.WorldYZ), Named("chair-mirrored"));
        file.Objects.AddLine(new Point3d(0, -20, 0), new Point3d(10, -20, 0), Named("rail1"));
        file.Objects.AddLine(new Point3d(0, -22, 0), new Point3d(10, -22, 0), Named("rail2"));

        file.Write(args.Length > 0 ? args[0] : "stubs/sample.3dm", new File3dmWriteOptions());
    }
}
