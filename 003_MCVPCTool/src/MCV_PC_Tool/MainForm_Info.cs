/*
 * Fills the Info tab with identification, software and configuration versions and alarm status,
 * and lets OJINTERN users edit and write the product ID. tabPageInfoUpdate rebuilds the tab from
 * inputRegister, stateBits and productID each time it runs. It shows a field only when the
 * reported version supports it. Edits to the product ID controls reach productID and
 * productIDPassword through one shared handler. The set button hands off to the background worker
 * only after a password has been entered.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using LANNERIO.MCV;
using LANNERIO.DV.Common;
using LANNERIO;
using LANNERIO.DataTypes;


namespace MCV_PC_Tool
{
    public partial class MainForm
    {
        /// <summary>
        /// Non-OJINTERN users still see the product ID summary, but not the controls to edit it,
        /// the set button or the password field.
        /// </summary>
        private void InfoApplyAccessLevel()
        {
            if (AccessLevel != AccessLevel_t.OJINTERN)
            {
                textBoxInfoProductIDName.Hide();
                numericUpDownInfoProductIdProductOrderNumber.Hide();
                numericUpDownInfoProductIdSerialOfBatch.Hide();
                numericUpDownInfoProductIdWeek.Hide();
                numericUpDownInfoProductIdYear.Hide();
                buttonInfoProductIdSet.Hide();
                numericUpDownInfoProductIDPassword.Hide();
                labelInfoProductIDPassword.Hide();
            }
        }

        /// <summary>
        /// Drive time controls start hidden, and tabPageInfoUpdate shows them only for devices at
        /// v17_3_Minor or later.
        /// </summary>
        private void tabPageInfoInit()
        {
            #region Drive Time stuff
            labelDriveTime.Visible = false;
            textBoxDriveTime.Visible = false;
            buttonSetCurrentTime.Visible = false;
            #endregion
        }

        /// <summary>
        /// Refreshes every Info field from the current register values, so it has to run again
        /// whenever those values change. Visibility is decided on each call, so a device with a
        /// lower version hides fields that an earlier device showed.
        /// </summary>
        private void tabPageInfoUpdate()
        {
            //Info tab
            textBoxInfoMCVType.Text = inputRegister[InputRegister.DRIVE_TYPE].ToString();
            textBoxInfoSW_Variant.Text = inputRegister.AOCSoftwareVariant.ToStringLong();            
            textBoxInfoAOC_SW_Version.Text = inputRegister.AOC_SW_Version.ToString();
            textBoxInfoAOC_BootSW_Version.Text = inputRegister.AOC_BootVersion.ToString();
            textBoxInfoMOC_SW_Version.Text = inputRegister.MOC_SW_Version.ToString();
            textBoxInfoMOC_BootVersion.Text = inputRegister.MOC_BootVersion.ToString();

            MCV.MCV_Version_t version = inputRegister.Version;
            // GOC and grid config fields exist from v17_0_Major on, and older versions get them
            // hidden in the else branch. The drive time check sits inside this branch, so drive
            // time needs both v17_0_Major and v17_3_Minor.
            if (version >= MCV.MCV_Version_t.v17_0_Major)            
            {
                textBoxInfoGOC_SW_Version.Visible = true;
                textBoxInfoGOC_BootSW_Version.Visible = true;
                labelInfoGOC_SW_Version.Visible = true;
                labelInfoGOC_BootSW_Version.Visible = true;
                labelInfoGridConfigVariant.Visible = true;
                labelInfoGridConfigVersion.Visible = true;
                textBoxInfoGridConfigVariant.Visible = true;
                textBoxInfoGridConfigVersion.Visible = true;

                textBoxInfoGOC_SW_Version.Text = inputRegister.GOC_SW_Version.ToString();
                textBoxInfoGOC_BootSW_Version.Text = inputRegister.GOC_BootVersion.ToString();
                textBoxInfoGridConfigVariant.Text = inputRegister.GridConfigVariant.ToString();
                textBoxInfoGridConfigVersion.Text = inputRegister.GridConfigVersion.ToString();

                if(version >= MCV.MCV_Version_t.v17_3_Minor)
                {
                    labelDriveTime.Visible = true;
                    textBoxDriveTime.Visible = true;
                    buttonSetCurrentTime.Visible = true;
                    textBoxDriveTime.Text = inputRegister.DriveTime.humanTime.ToString();
                }
            }
            else
            {
                textBoxInfoGOC_SW_Version.Visible = false;
                textBoxInfoGOC_BootSW_Version.Visible = false;
                labelInfoGOC_SW_Version.Visible = false;
                labelInfoGOC_BootSW_Version.Visible = false;
                labelInfoGridConfigVariant.Visible = false;
                labelInfoGridConfigVersion.Visible = false;
                textBoxInfoGOC_SW_Version.Visible = false;
                textBoxInfoGOC_BootSW_Version.Visible = false;
                textBoxInfoGridConfigVariant.Visible = false;
                textBoxInfoGridConfigVersion.Visible = false;
            }

            textBoxInfoControllerConfigVariant.Text = inputRegister.ControllerConfigVariant.ToStringLong();
            textBoxInfoControllerConfigVersion.Text = inputRegister.ControllerConfigVersion.ToString();
            textBoxInfoMotorConfigVariant.Text = inputRegister.MotorConfigVariant.ToStringLong();
            textBoxInfoMotorConfigVersion.Text = inputRegister.MotorConfigVersion.ToString();
            textBoxInfoFanConfigVariant.Text = inputRegister.FanConfigVariant.ToString();
            textBoxInfoFanConfigVersion.Text = inputRegister.FanConfigVersion.ToString();
            textBoxInfoIOMVersion.Text = inputRegister.IOM_SW_Version.ToString();
            textBoxInfoUserConfigVariant.Text = inputRegister.UserConfigVariant.ToStringLong();
            textBoxInfoUserConfigVersion.Text = inputRegister.UserConfigVersion.ToString();
            // An HMI version of 0 counts as no HMI present, so the field is hidden even on a
            // device version that supports it.
            if (version >= MCV.MCV_Version_t.v16_1_Minior && inputRegister.HMISoftwareVersion > 0)
            {
                labelInfoHMISoftwareVersion.Visible = true;
                textBoxInfoHMISoftwareVersion.Visible = true;
                textBoxInfoHMISoftwareVersion.Text = inputRegister.HMISoftwareVersion.ToString();
            }
            else
            {
                labelInfoHMISoftwareVersion.Visible = false;
                textBoxInfoHMISoftwareVersion.Visible = false;
            }

            // BACnet works the same way: the version shows only when the device version supports
            // BACnet and the reported value is non-zero.
            if ((LANNERIO.MCV.MCV.HasBACnet(inputRegister.Version)) && inputRegister.BACnetSoftwareVersion > 0)
            {
                labelInfoBACnetSoftwareVersion.Visible = true;
                textBoxInfoBACnetSoftwareVersion.Visible = true;
                textBoxInfoBACnetSoftwareVersion.Text = inputRegister.BACnetSoftwareVersion.ToString();
            }
            else
            {
                labelInfoBACnetSoftwareVersion.Visible = false;
                textBoxInfoBACnetSoftwareVersion.Visible = false;
            }
                        
            // Each text returned by GetStatus becomes one line of the alarm box.
            textBoxInfoAlarm.Lines = stateBits.GetStatus();
                        
            //Product ID            
            if (LANNERIO.MCV.MCV.GetHasProductID(inputRegister.Version))
            {
                // On versions with a product ID, the edit controls are enabled and loaded through
                // SetNumericUpDownWithAutoLimit. Otherwise they are disabled but keep their last
                // values, and the summary reads Not supported.
                textBoxInfoProductId.Text = productID.ToString();
                textBoxInfoProductIDName.Enabled = true;
                numericUpDownInfoProductIdProductOrderNumber.Enabled = true;
                numericUpDownInfoProductIdSerialOfBatch.Enabled = true;
                numericUpDownInfoProductIdWeek.Enabled = true;
                numericUpDownInfoProductIdYear.Enabled = true;

                textBoxInfoProductIDName.Text = productID.ProductName;
                SetNumericUpDownWithAutoLimit(numericUpDownInfoProductIdProductOrderNumber, productID.ProductionOrderNumber);
                SetNumericUpDownWithAutoLimit(numericUpDownInfoProductIdSerialOfBatch, productID.SerialNumberOfBatch);
                SetNumericUpDownWithAutoLimit(numericUpDownInfoProductIdWeek, productID.ProductionWeek);
                SetNumericUpDownWithAutoLimit(numericUpDownInfoProductIdYear, productID.ProductionYear);
            }
            else
            {
                textBoxInfoProductId.Text = "Not supported";
                textBoxInfoProductIDName.Enabled = false;
                numericUpDownInfoProductIdProductOrderNumber.Enabled = false;
                numericUpDownInfoProductIdSerialOfBatch.Enabled = false;
                numericUpDownInfoProductIdWeek.Enabled = false;
                numericUpDownInfoProductIdYear.Enabled = false;                
            }
        }

        /// <summary>
        /// Shared handler for the product ID controls that dispatches on sender, with the name text
        /// box routed here too. Each value goes into productID, or into productIDPassword for the
        /// password control. The explicit casts from decimal throw OverflowException when a value
        /// does not fit int, ushort or byte, so week and year must stay within 0 to 255.
        /// </summary>
        private void NumericUpDownInfoProductIdValueChanged(object sender, EventArgs e)
        {
            if (numericUpDownInfoProductIdProductOrderNumber.Equals(sender))
            {
                productID.ProductionOrderNumber = (int)(sender as NumericUpDown).Value;
            }
            else if (numericUpDownInfoProductIdSerialOfBatch.Equals(sender))
            {
                productID.SerialNumberOfBatch = (ushort)(sender as NumericUpDown).Value;
            }
            else if (numericUpDownInfoProductIDPassword.Equals(sender))
            {
                productIDPassword = (ushort)(sender as NumericUpDown).Value;
            }
            else if (numericUpDownInfoProductIdWeek.Equals(sender))
            {
                productID.ProductionWeek = (byte)(sender as NumericUpDown).Value;
            }
            else if (numericUpDownInfoProductIdYear.Equals(sender))
            {
                productID.ProductionYear = (byte)(sender as NumericUpDown).Value;
            }
            else if (textBoxInfoProductIDName.Equals(sender))
            {
                productID.ProductName = textBoxInfoProductIDName.Text;
            }
        }

        private void ButtonInfoProductIdSetClick(object sender, EventArgs e)
        {
            // A password of 0 counts as not entered, so the write is refused.
            if (productIDPassword == 0)
            {
                MessageBox.Show("Password is not set!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The click is forwarded to the shared background worker handler with this button as
            // sender.
            ButtonStartBackgroundWorkerClick(sender, e);
        }
    }
}
