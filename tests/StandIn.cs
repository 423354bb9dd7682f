using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneNia.Tests
{
    /// <summary>Starts the Rhino stand-in with the plug-in on sample.3dm and types command lines into it.</summary>
    static class StandIn
    {
        public static RhinoDoc Start()
        {
            Host.Start(typeof(SolneNiaPlugin).Assembly.Location, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.3dm"));
            return RhinoDoc.ActiveDoc;
        }

        /// <summary>Runs the lines as typed at the command line and returns what was printed.</summary>
        public static string Type(params string[] lines)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Host.Run(new StringReader(string.Join("\n", lines) + "\n"));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>The one top-level object with that name, hidden or not.</summary>
        public static RhinoObject Named(this RhinoDoc doc, string name) =>
            doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).Single(o => o.Attributes.Name == name);

        /// <summary>A box as (x,y,z)-(x,y,z), rounded to 4 decimals.</summary>
        public static string Text(this BoundingBox box)
        {
            string F(double v) => (Math.Round(v, 4) + 0.0).ToString(CultureInfo.InvariantCulture);
            return $"({F(box.Min.X)},{F(box.Min.Y)},{F(box.Min.Z)})-({F(box.Max.X)},{F(box.Max.Y)},{F(box.Max.Z)})";
        }

        /// <summary>The box of a definition's first member where the instance places it.</summary>
        public static string FirstMemberBox(this InstanceObject instance) =>
            instance.InstanceDefinition.GetObjects()[0].Geometry.GetBoundingBox(instance.InstanceXform).Text();

        public static string[] SelectedNames(this RhinoDoc doc) =>
            doc.Objects.GetSelectedObjects(false, false).Select(o => o.Attributes.Name).OrderBy(n => n).ToArray();
    }
}
