/*
 * Provides a label control that draws its Text turned a quarter turn counter-clockwise and centred
 * within its bounds. OnPaint moves the origin to the bottom-left corner and rotates by -90
 * degrees, so the drawing rectangle's width and height are the control's height and width swapped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LANNERIO.Forms
{
    /// <summary>Label which draws its text rotated 90 degrees, reading bottom to top.</summary>
    public class VerticalLabel : Control
    {
        public VerticalLabel()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // With UserPaint set, a text change does not repaint on its own, so the control is
            // invalidated here.
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.TranslateTransform(0, this.Height);
            e.Graphics.RotateTransform(-90);
            // For example, a 20-wide, 100-tall control gets a 100x20 rectangle in rotated space,
            // so the text runs along the control's height.
            RectangleF rect = new RectangleF(0, 0, this.Height, this.Width);
            using (StringFormat format = new StringFormat())
            using (Brush brush = new SolidBrush(this.ForeColor))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString(this.Text, this.Font, brush, rect, format);
            }
        }
    }
}
