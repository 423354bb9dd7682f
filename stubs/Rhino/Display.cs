// Stand-in for Rhino 8 (RhinoCommon's Rhino.Display and ViewTable): one view, a 1000 x 600 pixel
// viewport in Wireframe on World XY, that renders nothing. A redraw calls each enabled conduit, and
// the pipeline prints one line for each thing a conduit draws.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();

        public bool Enabled
        {
            get => EnabledConduits.Contains(this);
            set
            {
                EnabledConduits.Remove(this);
                if (value) EnabledConduits.Add(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>One frame, in the order of Rhino's pipeline.</summary>
        internal void Draw(RhinoViewport viewport)
        {
            // The box that the conduits include is not used here; Rhino uses the scene's extents
            // to set the view's clipping.
            CalculateBoundingBox(new CalculateBoundingBoxEventArgs(viewport));
            var e = new DrawEventArgs(viewport);
            PostDrawObjects(e);
            DrawForeground(e);
            DrawOverlay(e);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport) => Viewport = viewport;
        public RhinoViewport Viewport { get; }
        /// <summary>
        /// Each event-args object gets its own new pipeline in this stub; in Rhino, the args give
        /// the view's pipeline for the frame being drawn.
        /// </summary>
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport) : base(viewport) { }

        /// <summary>The scene's extents, which grow by each box a conduit includes.</summary>
        internal BoundingBox BoundingBox = BoundingBox.Unset;

        public void IncludeBoundingBox(BoundingBox box) => BoundingBox.Union(box);
    }

    public class DisplayModeDescription
    {
        internal DisplayModeDescription(string englishName) => EnglishName = englishName;
        public string EnglishName { get; }
    }

    public class RhinoViewport
    {
        public Rectangle Bounds { get; } = new Rectangle(0, 0, 1000, 600);
        public DisplayModeDescription DisplayMode { get; } = new DisplayModeDescription("Wireframe");
        public Plane ConstructionPlane() => Plane.WorldXY;
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }

    public class DisplayPipeline
    {
        static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        static string Format(Point3d p) => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", p.X, p.Y, p.Z);

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
            RhinoApp.WriteLine($"Draw2dRectangle {rectangle.Width}x{rectangle.Height} at ({rectangle.X},{rectangle.Y}) stroke {Hex(strokeColor)} {thickness}px fill {Hex(fillColor)}");

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified) =>
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "Draw2dText \"{0}\" {1} at ({2},{3}){4}", text, Hex(color), screenCoordinate.X, screenCoordinate.Y, middleJustified ? " centred" : ""));

        public void DrawBox(BoundingBox box, Color color, int thickness) =>
            RhinoApp.WriteLine($"DrawBox {Format(box.Min)}-{Format(box.Max)} {Hex(color)} {thickness}px");
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();

        public void Redraw()
        {
            // Only the one view is drawn; Rhino's Redraw redraws every open view.
            foreach (var conduit in DisplayConduit.EnabledConduits.ToList()) conduit.Draw(ActiveView.ActiveViewport);
        }
    }
}
