/*
 * Keeps the Setup tab and the settings behind it in step. Control changes go through one handler:
 * device communication settings go into coilsBits and holdingRegister, PC serial port settings
 * into config.Port, and the advanced search choice into ShowAdvSearch. The Get and Set buttons
 * instead refill the controls from those values with SetupEventDisable raised, so the refill does
 * not feed back into the handler. After each handled event, the visibility of the protocol, baud
 * rate and settings groups is recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LANNERIO.MCV;
using System.IO.Ports;
using LANNERIO;

namespace MCV_PC_Tool
{
    public partial class MainForm
    {
        private void SetupEventHandler(object sender, EventArgs e)
        {
            // Returns before anything else, including the visibility update, while the controls
            // are being filled from code.
            if (SetupEventDisable == true) return;
            if (comboBoxSetupActiveProtocols.Equals(sender))
            {
                Coils_t.ProtocolAutodetect_t protocol = (Coils_t.ProtocolAutodetect_t) comboBoxSetupActiveProtocols.SelectedItem;
                coilsBits.SetActiveProtocolAndAutodetection(protocol);
            }
            else if (comboBoxSetupDeviceSerialBaudrate.Equals(sender))
            {
                holdingRegister.Baudrate = (int)comboBoxSetupDeviceSerialBaudrate.SelectedItem;
            }
            else if (numericUpDownSetupDeviceComModbusID.Equals(sender))
            {
                holdingRegister[HoldingRegister.ModbusID] = (ushort)numericUpDownSetupDeviceComModbusID.Value;
            }
            else if (comboBoxSetupDeviceComParity.Equals(sender))
            {
                holdingRegister.Parity = (Parity)comboBoxSetupDeviceComParity.SelectedItem;
            }
            else if (comboBoxSetupDeviceComStopBits.Equals(sender))
            {
                holdingRegister.StopBit = (StopBits)comboBoxSetupDeviceComStopBits.SelectedItem;
            }
            else if (numericUpDownSetupBACnetMAC.Equals(sender))
            {
                holdingRegister[HoldingRegister.BACnetMAC] = (ushort)numericUpDownSetupBACnetMAC.Value;

            }
            else if (numericUpDownSetupBACnetDeviceObjectID.Equals(sender))
            {
                holdingRegister.BACnetDeviceObjectInstance = (int)numericUpDownSetupBACnetDeviceObjectID.Value;
            }
            else if (numericUpDownSetupBACnetMaxMaster.Equals(sender))
            {
                holdingRegister[HoldingRegister.BACnetMaxMaster] = (ushort)numericUpDownSetupBACnetMaxMaster.Value;
            }
            else if (buttonSetupDeviceComGet.Equals(sender) || buttonSetupDeviceComSet.Equals(sender))
            {
                // Both Get and Set refresh the controls from the current register values here. The
                // flag is raised first because setting selections and values below raises this
                // same handler.
                SetupEventDisable = true;
                tabPageSetupPopultate(coilsBits.Version);
                List<Coils_t.ProtocolAutodetect_t> protocols = (List<Coils_t.ProtocolAutodetect_t>)comboBoxSetupActiveProtocols.DataSource;
                Coils_t.ProtocolAutodetect_t autodetect = coilsBits.GetActiveProtocolAndAutodetection();
                // A protocol value that is not yet a choice is added, and a new list instance is
                // assigned as DataSource. Assigning the same list again would not make the combo
                // box rebind, so the new item would not appear.
                if (!protocols.Contains(autodetect))
                {
                    protocols.Add(autodetect);
                    comboBoxSetupActiveProtocols.DataSource = protocols.ToList();
                }
                comboBoxSetupActiveProtocols.SelectedItem = autodetect;
                comboBoxSetupDeviceSerialBaudrate.SelectedItem = holdingRegister.Baudrate;
                SetNumericUpDownWithAutoLimit(numericUpDownSetupDeviceComModbusID, holdingRegister[HoldingRegister.ModbusID]);
                comboBoxSetupDeviceComParity.SelectedItem = holdingRegister.Parity;
                comboBoxSetupDeviceComStopBits.SelectedItem = holdingRegister.StopBit;

                // BACnet values are loaded only when the device version has BACnet. Otherwise
                // those controls keep their previous values.
                if (LANNERIO.MCV.MCV.HasBACnet(coilsBits.Version))
                {
                    SetNumericUpDownWithAutoLimit(numericUpDownSetupBACnetMAC, holdingRegister[HoldingRegister.BACnetMAC]);
                    SetNumericUpDownWithAutoLimit(numericUpDownSetupBACnetDeviceObjectID, holdingRegister.BACnetDeviceObjectInstance);
                    SetNumericUpDownWithAutoLimit(numericUpDownSetupBACnetMaxMaster, holdingRegister[HoldingRegister.BACnetMaxMaster]);
                }
                // Cleared so that later user changes reach the register values again.
                SetupEventDisable = false;
            }

            else if (comboBoxSetupSerialBaudRate.Equals(sender))
            {
                // From here on, the settings belong to the PC's own serial port in config.Port
                // rather than to the device registers.
                config.Port.BaudRate = (int)comboBoxSetupSerialBaudRate.SelectedItem;
            }
            else if (numericUpDownSetupSerialPortModBusId.Equals(sender))
            {
                config.Port.ModBusID = Convert.ToByte(numericUpDownSetupSerialPortModBusId.Value);
            }
            else if (comboBoxSetupSerialParity.Equals(sender))
            {
                config.Port.parity = comboBoxSetupSerialParity.Text.ParseEnum(Parity.None);
            }
            else if (comboBoxSetupSerialComPort.Equals(sender))
            {
                config.Port.ComPort = comboBoxSetupSerialComPort.Text;
            }
            else if (comboBoxSetupSerialStopBits.Equals(sender))
            {
                config.Port.stopBits = comboBoxSetupSerialStopBits.Text.ParseEnum(StopBits.One);
            }
            else if (comboBoxSetupSerialAdvSearch.Equals(sender))
            {
                ShowAdvSearch = (YesNo_t)comboBoxSetupSerialAdvSearch.SelectedItem;
            }
            else
            {
                // An unrecognised sender is reported but still falls through to the visibility
                // update.
                ReportUnknownSenderError(sender);
            }
            SetupUpdateVisibility(sender, e);
        }

        /// <summary>
        /// The ModbusAlternative and BACnet groups each show when their flag is set in the selected
        /// protocol. The device baud rate is hidden only when the selection equals Auto_Detect.
        /// With no selection, the protocol controls keep their state, and the settings group
        /// depends on ShowAdvSearch alone.
        /// </summary>
        private void SetupUpdateVisibility(object sender, EventArgs e)
        {
            if (comboBoxSetupActiveProtocols.SelectedItem != null)
            {
                Coils_t.ProtocolAutodetect_t Protocol = (Coils_t.ProtocolAutodetect_t)comboBoxSetupActiveProtocols.SelectedItem;

                groupBoxSetupModbusAlternative.Visible = Protocol.HasFlag(Coils_t.ProtocolAutodetect_t.ModbusAlternative);
                groupBoxSetupBACnet.Visible = Protocol.HasFlag(Coils_t.ProtocolAutodetect_t.BACnet);
                if(Protocol == Coils_t.ProtocolAutodetect_t.Auto_Detect)
                {                    
                    labelSetupDeviceSerialBaudrate.Visible = false;
                    comboBoxSetupDeviceSerialBaudrate.Visible = false;
                }
                else
                {
                    labelSetupDeviceSerialBaudrate.Visible = true;
                    comboBoxSetupDeviceSerialBaudrate.Visible = true;
                }
            }
            //Show test and development items
            if (ShowAdvSearch == YesNo_t.No)
            {
                groupBoxSettings.Hide();
            }
            else
            {
                groupBoxSettings.Visible = true;
            }

        }
    }
}
