/*
 * Applies one colour scheme to a form and, recursively, to every control nested inside it.
 * UseTheme(Form) sets the form's font and background and then passes its control tree to the
 * private overload. That overload recolours buttons, text boxes and status strips, and it descends
 * into each control's children. The public colours are also used directly by other forms, while
 * the two private ones only feed the theme. Only controls present at the time of the call are
 * themed, so it belongs after the form's controls are added.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LANNERIO.Forms
{
    /// <summary>Colours and theme shared by all forms of the application.</summary>
    public static class ApplicationLookAndFeel
    {
        public static readonly Color Red = Color.FromArgb(240, 90, 90);
        public static readonly Color Green = Color.FromArgb(100, 200, 100);
        public static readonly Color Yellow = Color.FromArgb(255, 215, 0);
        public static readonly Color ButtonGray = Color.FromArgb(225, 225, 225);
        public static readonly Color FontRed = Color.FromArgb(255, 100, 100);
        public static readonly Color FontWhite = Color.White;
        public static readonly Color TextBoxBackGround = Color.White;

        private static readonly Color FormBackGround = Color.FromArgb(240, 240, 240);
        private static readonly Color StatusBarBackGround = Color.FromArgb(64, 64, 64);

        public static void UseTheme(Form form)
        {
            form.Font = new Font("Microsoft Sans Serif", 8.25F);
            form.BackColor = FormBackGround;
            UseTheme(form.Controls);
        }

        private static void UseTheme(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (control is Button)
                {
                    // Setting UseVisualStyleBackColor to false is what makes the button paint this
                    // BackColor instead of the system visual-style face.
                    control.BackColor = ButtonGray;
                    ((Button)control).UseVisualStyleBackColor = false;
                }
                else if (control is TextBox)
                {
                    control.BackColor = TextBoxBackGround;
                }
                else if (control is StatusStrip)
                {
                    // set through StatusStrip, ToolStrip hides Control.BackColor/ForeColor on Mono
                    StatusStrip statusStrip = (StatusStrip)control;
                    // The custom renderer replaces the professional gradient, so the strip is
                    // painted in the BackColor set on the next line.
                    statusStrip.Renderer = new PlainStatusStripRenderer();
                    statusStrip.BackColor = StatusBarBackGround;
                    statusStrip.ForeColor = FontWhite;
                }
                // The recursion runs for every control, whatever its type, so buttons inside
                // panels or group boxes are themed too.
                UseTheme(control.Controls);
            }
        }

        /// <summary>Professional renderer which paints the strip in its BackColor instead of the gradient.</summary>
        private class PlainStatusStripRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                // The brush is created and disposed on each background paint, so a later BackColor
                // change shows on the next repaint.
                using (Brush brush = new SolidBrush(e.ToolStrip.BackColor))
                {
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
                }
            }
        }
    }
}
