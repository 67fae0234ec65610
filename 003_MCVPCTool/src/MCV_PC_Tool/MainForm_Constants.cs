/*
 * Constants and lookup tables shared by the MainForm partial class: access levels, plot colours
 * and the operate-graph channel definitions. Label, unit and value extractor for a channel sit at
 * the same index in three parallel arrays.
 */
#define test

using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using log4net;
using log4net.Core;
using NPlot;
using LANNERIO.DataTypes;
using static LANNERIO.MCV.Coils_t.ProtocolAutodetect_t;

namespace MCV_PC_Tool
{
    public partial class MainForm : Form
    {
        private enum YesNo_t { No = 0x00, Yes = 0x01 }
        /// <summary>
        /// Logger named after the type that declares this member.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      
        /// <summary>
        /// Pairs a LinePlot with the index of the axis it is drawn on.
        /// </summary>
        private struct OperateLinePlotStruct
        {
            public int axes;
            public LinePlot linePlot;
        };

        private static readonly byte[] AccessLevel_User = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] AccessLevel_Production = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] AccessLevel_Installer = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] AccessLevel_Service = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] AccessLevel_Engineer = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] AccessLevel_Engineer_Plus = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] AccessLevel_OJINTERN = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// OPERATE is −1, below User, with levels rising to OJINTERN at 6.
        /// </summary>
        private enum AccessLevel_t :int { OPERATE=-1,User=0,Installer=1,Service=2,Engineer=3,Engineer_Plus=4,Production=5,OJINTERN=6};

        /// <summary>
        /// Eight colours, one for each operate-graph channel index.
        /// </summary>
        private static readonly Color[] GraphColor = { Color.Red, Color.Blue, Color.Lime, Color.Yellow, Color.Aqua, Color.Fuchsia, Color.Maroon, Color.Green };

        private static readonly string[] OperateGraphLabel = { "Fan RPM", "Temp", "Input Voltage", "Power in", "Motor current", "DC Bus Voltage", "Motor Voltage", "DC Bus Volage Ripple" };
        private static readonly string[] OperateGraphUnit = { "RPM", "°C", "V", "kW", "A", "V", "V", "%" };
        /// <summary>
        /// Converts an InputRegister_t reading into the unit at the same index in OperateGraphUnit.
        /// RPM is divided by 100 when RotationsInHz is true, temperature is scaled by 0.01, and
        /// power and current by 0.001 to give kW and A.
        /// </summary>
        private static readonly System.Func<LANNERIO.MCV.InputRegister_t, double>[] OperateGraphValueDoubleFunc =
        {
            ir => ir.RPMout / (ir.RotationsInHz() ? 100.0 : 1.0),
            ir => ir.Temperature * 0.01,
            ir => ir[LANNERIO.MCV.InputRegister.VOLTAGE_IN],
            ir => ir[LANNERIO.MCV.InputRegister.POWER_IN] * 0.001,
            ir => ir[LANNERIO.MCV.InputRegister.I_OUT] * 0.001,
            ir => ir[LANNERIO.MCV.InputRegister.V_DC_Bus],
            ir => ir[LANNERIO.MCV.InputRegister.V_MotorRMS],
            ir => ir.RelativeDCBusRipple,
        };
    }
}
