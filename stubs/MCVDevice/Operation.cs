// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The operation model: what the drive reports while it runs, computed from the coils and
// holding registers the tool wrote and the start arguments, advanced with real time.
// Plain rules only (see README.md), no physics beyond them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LANNERIO.MCV;

namespace MCVDevice
{
    internal sealed class Operation
    {
        private const double StepSeconds = 0.1;          // model tick
        private const double AmbientC100 = 2500;         // 25.00 degC
        private const double HeatingC100PerWatt = 3;     // +0.03 degC per W in steady state
        private const double ThermalTimeConstant = 120;  // s
        private const double HoldingLossFraction = 0.05; // power for the constant D current, of rated power
        private const double PowerFactor = 0.9;

        private readonly Registers regs;
        private readonly double supplyVoltage;
        private readonly double ratedPower;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double modelTime;        // s since start, up to which the model has been advanced

        private double prcOut;           // 0..10000 (0.01 %)
        private double temperature = AmbientC100;
        private double runSeconds;
        private double energyWh;
        private double power, current, dcCurrent, motorVoltage, rpm;

        // clock: seconds since 2000-01-01, bit 31 set while the RTC was never set
        private uint clockBase;
        private double clockSetAt;
        private bool clockValid;

        private readonly List<int> latchedAlarms = new List<int>();

        public Operation(Registers regs, Options o)
        {
            this.regs = regs;
            supplyVoltage = o.SupplyVoltage;
            ratedPower = o.RatedPower;
            runSeconds = o.RunMinutes * 60.0;
            energyWh = o.EnergyWh;
            if (o.Clock.HasValue)
            {
                clockBase = o.Clock.Value;
                clockValid = true;
            }
            foreach (int bit in o.Alarms)
                RaiseAlarm(bit);
        }

        public double Now { get { return clock.Elapsed.TotalSeconds; } }

        /// <summary>Runs the model up to now with the settings that held since the last call,
        /// then writes the inputs. Called before every request is carried out.</summary>
        public void Advance()
        {
            double now = Now;
            double step = Math.Max(StepSeconds, (now - modelTime) / 10000);   // long idle gaps: at most 10000 steps
            while (modelTime + step <= now)
            {
                Step(step);
                modelTime += step;
            }
            if (now > modelTime)
            {
                Step(now - modelTime);
                modelTime = now;
            }
            WriteInputs();
        }

        private void Step(double h)
        {
            bool on = regs.Coil(CoilBits.MOTOR_ON_OFF);
            double target = on ? Math.Min(regs.Hold(HoldingRegister.PrcSet), (ushort)10000) : 0;
            double rampTime = target >= prcOut ? regs.Hold(HoldingRegister.RampUpTime) : regs.Hold(HoldingRegister.RampDownTime);
            if (rampTime <= 0)
                prcOut = target;
            else
            {
                double delta = 10000.0 / rampTime * h;
                prcOut = target >= prcOut ? Math.Min(target, prcOut + delta) : Math.Max(target, prcOut - delta);
            }

            double minRpm = regs.Hold(HoldingRegister.MinRpm);
            double maxRpm = Math.Max(minRpm, regs.Hold(HoldingRegister.MaxRpm));
            bool zeroAsStop = regs.Coil(CoilBits.ZERO_PERCENT_AS_ZERO_RPM);
            bool running = prcOut > 0 || (on && !zeroAsStop);
            rpm = running ? minRpm + (maxRpm - minRpm) * prcOut / 10000.0 : 0;
            double f = maxRpm > 0 ? rpm / maxRpm : 0;   // speed relative to max

            if (running)
            {
                power = ratedPower * f * f * f;
                motorVoltage = supplyVoltage * f;
                current = motorVoltage > 0 ? power / (Math.Sqrt(3) * motorVoltage * PowerFactor) : 0;
                runSeconds += h;
            }
            else
            {
                // constant D current (holding Prc_Holding_Torque, the tool writes it as a Q15 fraction of 100 %)
                double holdFraction = Math.Min(regs.Hold(HoldingRegister.Prc_Holding_Torque), (ushort)32767) / 32767.0;
                double ratedCurrent = supplyVoltage > 0 ? ratedPower / (Math.Sqrt(3) * supplyVoltage * PowerFactor) : 0;
                current = holdFraction * ratedCurrent;
                power = holdFraction * ratedPower * HoldingLossFraction;
                motorVoltage = 0;
            }
            double dcBus = supplyVoltage * 1.41;
            dcCurrent = dcBus > 0 ? power / dcBus : 0;
            energyWh += power * h / 3600.0;

            double targetTemp = AmbientC100 + HeatingC100PerWatt * power;
            temperature += (targetTemp - temperature) * (1 - Math.Exp(-h / ThermalTimeConstant));
        }

        private void WriteInputs()
        {
            regs.SetInput(InputRegister.DRIVE_TYPE, regs.Hold(HoldingRegister.Drive_Type));
            regs.SetInput(InputRegister.PRC_OUT, (ushort)Math.Round(prcOut));
            regs.SetInput(InputRegister.RPM_OUT, Clamp(rpm));
            regs.SetInput(InputRegister.INT_TEMPERATURE, (ushort)(short)Math.Round(temperature));
            regs.SetInput(InputRegister.I_OUT, Clamp(current * 1000));
            regs.SetInput(InputRegister.POWER_IN, Clamp(power));
            regs.SetInput(InputRegister.POWER_IN_UNFILTERT, Clamp(power));
            regs.SetInput(InputRegister.I_DC_BUS, Clamp(dcCurrent * 1000));
            regs.SetInput(InputRegister.V_DC_Bus, Clamp(supplyVoltage * 1.41));
            regs.SetInput(InputRegister.V_MotorRMS, Clamp(motorVoltage));
            regs.SetInput(InputRegister.U_RIPPLE_BUS, Clamp(power / 100.0));

            ulong minutes = (ulong)(runSeconds / 60);
            regs.SetInput(InputRegister.DRIFT_MIN, (ushort)(minutes % 1440));
            regs.SetInput(InputRegister.DRIFT_DAYS, Clamp(minutes / 1440));

            ulong wh = (ulong)energyWh;
            regs.SetInput(InputRegister.TOTAL_POWER_CONSUMPTION_Wh, (ushort)(wh % 1000));
            regs.SetInput(InputRegister.TOTAL_POWER_CONSUMPTION_kWh, (ushort)(wh / 1000 % 1000));
            regs.SetInput(InputRegister.TOTAL_POWER_CONSUMPTION_MWh, Clamp(wh / 1000000));

            uint time = ClockValue;
            regs.SetInput(InputRegister.CURRENT_TIME_LOW, (ushort)(time & 0xFFFF));
            regs.SetInput(InputRegister.CURRENT_TIME_HIGH, (ushort)(time >> 16));
        }

        private static ushort Clamp(double v)
        {
            if (v <= 0) return 0;
            if (v >= ushort.MaxValue) return ushort.MaxValue;
            return (ushort)Math.Round(v);
        }

        /// <summary>Seconds since 2000-01-01; bit 31 set (relative time) while never set.</summary>
        public uint ClockValue
        {
            get
            {
                uint elapsed = (uint)(Now - clockSetAt);
                return clockValid ? clockBase + elapsed : 0x80000000u | (elapsed & 0x7FFFFFFFu);
            }
        }

        public void SetClock(uint secondsSince2000)
        {
            clockBase = secondsSince2000 & 0x7FFFFFFFu;
            clockSetAt = Now;
            clockValid = true;
        }

        public void ClearEnergy()
        {
            energyWh = 0;
        }

        public void RaiseAlarm(int bit)
        {
            if (bit < 0 || bit >= regs.StateBits.Length)
                throw new ArgumentException("state bit " + bit + " is beyond the state bit map of version " + regs.Version);
            regs.StateBits[bit] = true;
            if (!latchedAlarms.Contains(bit))
                latchedAlarms.Add(bit);
        }

        /// <summary>Coil RESET_ALARM: clears every alarm state bit raised.</summary>
        public void ResetAlarms()
        {
            foreach (int bit in latchedAlarms)
                regs.StateBits[bit] = false;
            latchedAlarms.Clear();
        }
    }
}
