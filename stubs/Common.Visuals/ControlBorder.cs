// Stand-in of the host program's control border drawing: only the members the plug-ins call.
using System.Drawing;

namespace ZoneFiveSoftware.Common.Visuals
{
    public static class ControlBorder
    {
        public enum Style
        {
            /// <summary>Left, top and right edges, the last pixel row and column of the rectangle inside.</summary>
            AllButBottom,
            /// <summary>All four edges in the given colour, as Graphics.DrawRectangle draws them.</summary>
            FullBorderTrueColor
        }

        /// <summary>
        /// Fills the rectangle with fill (nothing for a transparent colour), then draws its border.
        /// </summary>
        public static void DrawBorder(Graphics graphics, Rectangle rect, Style style, Color border, Color fill)
        {
            if (fill.A > 0)
                using (Brush brush = new SolidBrush(fill))
                    graphics.FillRectangle(brush, rect);

            using (Pen pen = new Pen(border))
            {
                switch (style)
                {
                    case Style.AllButBottom:
                        graphics.DrawLine(pen, rect.Left, rect.Bottom - 1, rect.Left, rect.Top);
                        graphics.DrawLine(pen, rect.Left, rect.Top, rect.Right - 1, rect.Top);
                        graphics.DrawLine(pen, rect.Right - 1, rect.Top, rect.Right - 1, rect.Bottom - 1);
                        break;
                    case Style.FullBorderTrueColor:
                        graphics.DrawRectangle(pen, rect);
                        break;
                }
            }
        }
    }
}
