/*
 * Draws a round LED control that is either steadily lit or blinking. While Flash is true, a 500 ms
 * timer flips ledOn, and each flip repaints the LED in either full Color or a darkened shade.
 * Changing Flash starts or stops the timer and resets the LED to lit. As a result, a stopped LED
 * always shows the full colour. The timer is disposed together with the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LANNERIO.Forms
{
    /// <summary>Round LED which blinks while Flash is true and is steady on otherwise.</summary>
    public class FlashLed : Control
    {
        private readonly Timer timer = new Timer();
        private bool flash;
        private bool ledOn = true;

        public FlashLed()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
            this.Size = new Size(16, 16);
            this.Color = Color.Red;
            timer.Interval = 500;
            timer.Tick += TimerTick;
        }

        /// <summary>
        /// The Color setter does not invalidate, so a new colour appears only on the next repaint.
        /// </summary>
        public Color Color { get; set; }

        public bool Flash
        {
            get { return flash; }
            set
            {
                // Returning early on an unchanged value avoids restarting the blink phase when the
                // same state is assigned again.
                if (flash == value)
                {
                    return;
                }
                flash = value;
                // Resetting to lit means turning flashing off always leaves the LED on, and
                // turning it on starts from the lit phase.
                ledOn = true;
                timer.Enabled = value;
                this.Invalidate();
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            ledOn = !ledOn;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The shorter side keeps the shape a circle. For the default 16x16 control, the
            // rectangle is at (1,1) with size 13, leaving room for the 1-pixel outline and
            // antialiasing.
            Rectangle rect = new Rectangle(1, 1, Math.Min(this.Width, this.Height) - 3, Math.Min(this.Width, this.Height) - 3);
            Color fill = ledOn ? this.Color : ControlPaint.Dark(this.Color, 0.5F);
            using (Brush brush = new SolidBrush(fill))
            {
                e.Graphics.FillEllipse(brush, rect);
            }
            e.Graphics.DrawEllipse(Pens.DimGray, rect);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
