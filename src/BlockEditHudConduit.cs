using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace SolneNia
{
    /// <summary>
    /// Heads-Up Display Conduit that draws visual indicators (borders and text)
    /// when Block Edit Mode is active.
    /// </summary>
    public class BlockEditHudConduit : DisplayConduit
    {
        /// <summary>
        /// Text shown in the banner; the banner is a fixed 300 pixels wide, so a longer message can
        /// run past its edges.
        /// </summary>
        private string _message = "BLOCK EDIT MODE ACTIVE";
        private Color _textColor = Color.White;
        private Color _bgColor = Color.FromArgb(49, 201, 40); // HTML 31c928

        protected override void DrawForeground(DrawEventArgs e)
        {
            // In the "Raytraced" display mode only the banner is skipped; DrawOverlay has no such
            // check and still draws the border.
            if (e.Viewport.DisplayMode.EnglishName == "Raytraced") return;

            // 1. Draw a message at the top center
            System.Drawing.Rectangle vp = e.Viewport.Bounds;
            int bannerWidth = 300;
            int bannerHeight = 25;
            // Centres the banner horizontally: a viewport 1000 pixels wide gives x = 350, and a
            // viewport narrower than 300 gives a negative x.
            int x = (vp.Width - bannerWidth) / 2;
            int y = 10; // Margin from top

            // Draw status message
            System.Drawing.Rectangle messageRect = new System.Drawing.Rectangle(x, y, bannerWidth, bannerHeight);
            e.Display.Draw2dRectangle(messageRect, _bgColor, 0, _bgColor);
            
            // Centered text using Point2d with horizontal alignment
            Point2d textPoint = new Point2d(x + (bannerWidth / 2), y + 4);
            
            // Passing true centres the text on textPoint, so the point uses the banner's midpoint,
            // not its left edge.
            e.Display.Draw2dText(_message, _textColor, textPoint, true);
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // 2. Draw a border around the entire viewport
            // Explicitly access viewport bounds to avoid ambiguity
            System.Drawing.Rectangle vp = e.Viewport.Bounds;
            // Each strip sits inside the viewport bounds, so the border covers the outer 4 pixels
            // of the view and the corners are drawn twice.
            int thickness = 4;
            
            // Top
            e.Display.Draw2dRectangle(new System.Drawing.Rectangle(0, 0, vp.Width, thickness), _bgColor, 0, _bgColor);
            // Bottom
            e.Display.Draw2dRectangle(new System.Drawing.Rectangle(0, vp.Height - thickness, vp.Width, thickness), _bgColor, 0, _bgColor);
            // Left
            e.Display.Draw2dRectangle(new System.Drawing.Rectangle(0, 0, thickness, vp.Height), _bgColor, 0, _bgColor);
            // Right
            e.Display.Draw2dRectangle(new System.Drawing.Rectangle(vp.Width - thickness, 0, thickness, vp.Height), _bgColor, 0, _bgColor);
        }
    }
}
