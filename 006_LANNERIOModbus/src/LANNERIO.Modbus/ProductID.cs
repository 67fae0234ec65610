/*
 * Holds a product's production year and week, order number, batch serial and name, and converts
 * them to and from a fixed block of 19 Modbus registers. The setters check ranges.
 * FromModbusRegisters writes the fields directly and normalizes year and week itself. GetSN and
 * ToString format the stored values as text.
 */
using System;
using System.Text;

namespace LANNERIO.ModBus
{
    public struct ProductID
    {
        /// <summary>
        /// The low byte holds the year (0–99) and the high byte the week (1–53); GetModbusRegisters
        /// sends this value unchanged as register 0.
        /// </summary>
        ushort productionYearWeek;
        int productionOrderNumber;
        ushort serialNumberOfBatch;
        string productName;

        public byte ProductionYear
        {
            get { return (byte)(productionYearWeek & 0xFF); }
            set
            {
                if (value > 99)
                    throw new ArgumentOutOfRangeException();
                productionYearWeek = (ushort)((productionYearWeek & 0xFF00) | value);
            }
        }

        public byte ProductionWeek
        {
            get { return (byte)(productionYearWeek >> 8); }
            set
            {
                if (value < 1 || value > 53)
                    throw new ArgumentOutOfRangeException();
                productionYearWeek = (ushort)((productionYearWeek & 0xFF) | (value << 8));
            }
        }

        public int ProductionOrderNumber
        {
            get { return productionOrderNumber; }
            set
            {
                if (value > 99999999)
                    throw new ArgumentOutOfRangeException();
                productionOrderNumber = value;
            }
        }

        public UInt16 SerialNumberOfBatch
        {
            get { return serialNumberOfBatch; }
            set { serialNumberOfBatch = value; }
        }

        public string ProductName
        {
            get { return productName; }
            set
            {
                if (value != null && value.Length > 28)
                    throw new ArgumentOutOfRangeException();
                productName = value;
            }
        }

        public static ProductID FromModbusRegisters(ushort[] data)
        {
            if (data == null)
                throw new ArgumentNullException();
            if (data.Length != 19)
                throw new ArgumentException("Data length not equal to 19");
            var ret = new ProductID();

            int year = (data[0] & 0xFF) % 100;
            // C# remainder keeps the sign, so a stored week of 0 decodes as 0, while 54 wraps to
            // 1.
            int week = (((data[0] >> 8) - 1) % 53) + 1;
            ret.productionYearWeek = (ushort)((week << 8) | year);
            // Register 1 holds the four low decimal digits and register 2 the rest; for example,
            // 5678 and 1234 give 12345678. No upper bound is applied here.
            ret.productionOrderNumber = data[1] + data[2] * 10000;
            ret.serialNumberOfBatch = data[3];
            int len = (int)data[4] >> 8;
            ret.productName = "";

            if (len > 28) len = 28;
            Byte[] arr = new byte[len];

            for (int i = 0; i < len; i++)
            {
                // Register 4 carries the length in its high byte and character 0 in its low byte.
                // Each later register holds the next two characters, the earlier one in its high
                // byte, so a 28-character name ends in the high byte of register 18.
                arr[i] = (byte)((data[4 + (i + 1) / 2] >> ((i % 2) * 8)) & 0xFF);
            }
            ret.productName = Encoding.ASCII.GetString(arr, 0, len);

            return ret;
        }

        public String GetSN()
        {
            // Week 7, order 1234, batch 42 and year 23 give 07:01234:0042:23; longer order numbers
            // print all their digits.
            return String.Format("{0:00}:{1:00000}:{2:0000}:{3:00}",
                ProductionWeek, productionOrderNumber, serialNumberOfBatch, ProductionYear);
        }

        public String GetPN() { return productName; }

        public override string ToString()
        {
            return "P/N: " + GetPN() + "  S/N: " + GetSN();
        }

        public ushort[] GetModbusRegisters()
        {
            ushort[] ret = new ushort[19];

            ret[0] = productionYearWeek;
            ret[1] = (ushort)(productionOrderNumber % 10000);
            ret[2] = (ushort)(productionOrderNumber / 10000);
            ret[3] = serialNumberOfBatch;
            ret[4] = (ushort)((productName ?? "").Length << 8);

            Byte[] arr = Encoding.ASCII.GetBytes(productName ?? "");
            for (int i = 0; i < arr.Length; i++)
            {
                ret[4 + (i + 1) / 2] |= (ushort)(arr[i] << ((i % 2) * 8));
            }

            return ret;
        }
    }
}
