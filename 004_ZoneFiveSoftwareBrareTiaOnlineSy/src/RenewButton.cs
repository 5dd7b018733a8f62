/*
 * Draws a button with white, wrapping text whose background is a fixed fill colour with a border
 * on all but the bottom edge, and whose outline changes between selected, hover and resting
 * states.
 */
using System.Drawing;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    class RenewButton : Button
    {
        public RenewButton()
            : base()
        {
            ForeColor = Color.White;
            this.WrapText = true;
        }

        protected override void DrawBackground(System.Drawing.Graphics graphics, System.Drawing.Rectangle drawRect)
        {
            ControlBorder.DrawBorder(graphics, drawRect, ControlBorder.Style.AllButBottom, BorderColor, Color.FromArgb(81, 195, 81));
            // Pushed takes precedence, then selected without hover, then hover, then focus; e.g.
            // selected and hovering but not pushed draws the hover background. With none of hover,
            // focus or selection, only the base fill is drawn.
            if (IsHovering || Focused || Selected)
            {
                if (DrawPushed)
                {
                    OnDrawBackgroundPushed(graphics, drawRect);
                }
                else if (Selected && !IsHovering)
                {
                    OnDrawBackgroundSelected(graphics, drawRect);
                }
                else
                {
                    if (IsHovering)
                    {
                        OnDrawBackgroundHover(graphics, drawRect);
                    }
                    else
                    {
                        OnDrawBackgroundFocused(graphics, drawRect);
                    }
                }
            }
        }

        protected override void DrawBorder(System.Drawing.Graphics graphics, System.Drawing.Rectangle drawRect)
        {
            if (Selected)
            {
                // Paint over the bottom edge of the control visual
                Rectangle r = new Rectangle(drawRect.Location, new Size(drawRect.Width - 1, drawRect.Height - 1));
                ControlBorder.DrawBorder(graphics, r, ControlBorder.Style.FullBorderTrueColor, BorderColor, Color.Transparent);
            }
            else if (IsHovering)
            {
                // Hover keeps the bottom edge open, matching the border drawn with the background.
                ControlBorder.DrawBorder(graphics, drawRect, ControlBorder.Style.AllButBottom, BorderColor, Color.Transparent);
            }
            else
            {
                // The rectangle is shrunk by one pixel so the full border's right and bottom lines
                // fall inside drawRect.
                Rectangle r = new Rectangle(drawRect.Location, new Size(drawRect.Width - 1, drawRect.Height - 1));
                // The resting state uses the border colour at alpha 50 of 255, giving a faint
                // outline.
                ControlBorder.DrawBorder(graphics, r, ControlBorder.Style.FullBorderTrueColor, Color.FromArgb(50, this.BorderColor), Color.Transparent);
            }
        }
    }
}
