/*
 * Provides a modal dialog that lists power-size entries and returns the one the user picks. The
 * constructor builds the layout in code and fills the list with the given structs, showing each by
 * its Name. OK stays disabled until an item is selected. Double-click and Enter both go through
 * ButtonOkClick, which stores ChosenPowerSize and sets DialogResult to OK, closing the dialog.
 * Cancel and Escape close it with Cancel. Callers should read ChosenPowerSize only after an OK
 * result, because otherwise it holds the default struct with null file names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MCV_PC_Tool
{
    /// <summary>Dialog to choose the power size whose default motor and fan configs are loaded.</summary>
    public class ConfigGeneratorPowersizeChooser : Form
    {
        /// <summary>
        /// The entries are value types, so the list box holds boxed copies, and the chosen value is
        /// a copy of an entry, not a reference to it.
        /// </summary>
        public struct PowerSizeStruct
        {
            public string Name { get; set; }
            public string MotorConfigFilename { get; set; }
            public string FanConfigFilename { get; set; }
        }

        private readonly ListBox listBoxPowerSize = new ListBox();
        private readonly Button buttonOk = new Button();
        private readonly Button buttonCancel = new Button();

        public ConfigGeneratorPowersizeChooser(List<PowerSizeStruct> powerSizes)
        {
            this.Text = "Choose power size";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(240, 250);

            listBoxPowerSize.SetBounds(12, 12, 216, 190);
            listBoxPowerSize.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // DisplayMember resolves "Name" as a property of each item, so renaming that property
            // leaves the list showing the struct's ToString text.
            listBoxPowerSize.DisplayMember = "Name";
            foreach (PowerSizeStruct powerSize in powerSizes)
            {
                listBoxPowerSize.Items.Add(powerSize);
            }
            // OK's enabled state follows the selection, because SelectedIndex is -1 whenever
            // nothing is selected.
            listBoxPowerSize.SelectedIndexChanged += (sender, e) => buttonOk.Enabled = listBoxPowerSize.SelectedIndex >= 0;
            listBoxPowerSize.DoubleClick += (sender, e) =>
            {
                if (listBoxPowerSize.SelectedIndex >= 0)
                {
                    // Routing the double-click through PerformClick keeps one path for storing the
                    // result and closing the dialog.
                    buttonOk.PerformClick();
                }
            };

            buttonOk.Text = "OK";
            buttonOk.SetBounds(72, 214, 75, 23);
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOk.Enabled = false;
            buttonOk.Click += ButtonOkClick;

            buttonCancel.Text = "Cancel";
            buttonCancel.SetBounds(153, 214, 75, 23);
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // A button's DialogResult closes a modal dialog on click without any handler.
            buttonCancel.DialogResult = DialogResult.Cancel;

            this.Controls.AddRange(new Control[] { listBoxPowerSize, buttonOk, buttonCancel });
            this.AcceptButton = buttonOk;
            this.CancelButton = buttonCancel;
        }

        public PowerSizeStruct ChosenPowerSize { get; private set; }

        private void ButtonOkClick(object sender, EventArgs e)
        {
            // This guard covers clicks that arrive with no selection, such as a PerformClick or
            // Enter from a path that skipped the enabling handler.
            if (listBoxPowerSize.SelectedIndex < 0)
            {
                return;
            }
            this.ChosenPowerSize = (PowerSizeStruct)listBoxPowerSize.SelectedItem;
            // Setting DialogResult on a form shown with ShowDialog closes it and returns OK to the
            // caller.
            this.DialogResult = DialogResult.OK;
        }
    }
}
