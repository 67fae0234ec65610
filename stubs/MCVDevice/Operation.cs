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
    /// <summary>What the operation model reports at one moment, in the units of the input registers.</summary>
    internal struct OperationState
    {
        /// <summary>Model time, seconds since the stand-in started.</summary>
        public double Time;
        /// <summary>Drive clock: seconds since 2000-01-01, bit 31 set while the RTC was never set.</summary>
        public uint Clock;
        /// <summary>Operating time (DRIFT_DAYS/DRIFT_MIN) in whole minutes.</summary>
        public uint RunMinutes;
        /// <summary>INT_TEMPERATURE, 0.01 degC.</summary>
        public short Temperature;
        /// <summary>VOLTAGE_IN, V.</summary>
        public ushort SupplyVoltage;
        /// <summary>V_DC_Bus, V.</summary>
        public ushort DcVoltage;
        /// <summary>V_MotorRMS, V.</summary>
        public ushort MotorVoltage;
        /// <summary>I_OUT, mA.</summary>
        public ushort Current;
        /// <summary>I_DC_BUS, mA.</summary>
        public ushort DcCurrent;
        /// <summary>U_RIPPLE_BUS, V.</summary>
        public ushort Ripple;
        /// <summary>PRC_OUT, 0.01 %.</summary>
        public ushort PrcOut;
        /// <summary>RPM_OUT (Hz x 100 for AC open loop).</summary>
        public ushort Rpm;
        public bool Running;
        /// <summary>Whether RPM_OUT is in Hz x 100 (drive type AC open loop).</summary>
        public bool RpmInHz;
    }

    /// <summary>Who keeps a record of what happens in the operation model (the logs).</summary>
    internal interface IOperationObserver
    {
        /// <summary>The model advanced by seconds; state is the state after the step.</summary>
        void OnStep(double seconds, OperationState state);
        /// <summary>An alarm state bit went from 0 to 1.</summary>
        void OnAlarmRaised(int bit, OperationState state);
        /// <summary>An alarm state bit raised before was cleared (RESET_ALARM, restart).</summary>
        void OnAlarmCleared(int bit, OperationState state);
        /// <summary>Coil FIRE_MODE_ACTIVE went from 0 to 1.</summary>
        void OnFireMode(OperationState state);
    }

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
        private bool isRunning;

        // clock: seconds since 2000-01-01, bit 31 set while the RTC was never set
        private uint clockBase;
        private double clockSetAt;
        private bool clockValid;

        private readonly List<int> latchedAlarms = new List<int>();
        private readonly List<KeyValuePair<double, int>> scheduledAlarms = new List<KeyValuePair<double, int>>();
        private readonly IOperationObserver observer;

        public Operation(Registers regs, Options o, IOperationObserver observer)
        {
            this.regs = regs;
            this.observer = observer;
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
            foreach (var at in o.AlarmsAt)
            {
                if (at.Key < 0 || at.Key >= regs.StateBits.Length)
                    throw new ArgumentException("--alarm-at: state bit " + at.Key + " is beyond the state bit map of version " + regs.Version);
                scheduledAlarms.Add(new KeyValuePair<double, int>(at.Value, at.Key));
            }
            scheduledAlarms.Sort((a, b) => a.Key.CompareTo(b.Key));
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
                AfterStep(step);
            }
            if (now > modelTime)
            {
                double h = now - modelTime;
                Step(h);
                modelTime = now;
                AfterStep(h);
            }
            WriteInputs();
        }

        private void AfterStep(double h)
        {
            if (observer != null)
                observer.OnStep(h, State);
            while (scheduledAlarms.Count > 0 && scheduledAlarms[0].Key <= modelTime)
            {
                int bit = scheduledAlarms[0].Value;
                scheduledAlarms.RemoveAt(0);
                Log.Line("scheduled alarm: state bit " + bit + " at " + modelTime.ToString("0.0") + " s");
                RaiseAlarm(bit);
            }
        }

        /// <summary>The model's values now, rounded as the input registers show them.</summary>
        public OperationState State
        {
            get
            {
                return new OperationState
                {
                    Time = modelTime,
                    Clock = ClockAt(modelTime),
                    RunMinutes = (uint)Math.Min(runSeconds / 60, uint.MaxValue),
                    Temperature = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(temperature))),
                    SupplyVoltage = Clamp(supplyVoltage),
                    DcVoltage = Clamp(supplyVoltage * 1.41),
                    MotorVoltage = Clamp(motorVoltage),
                    Current = Clamp(current * 1000),
                    DcCurrent = Clamp(dcCurrent * 1000),
                    Ripple = Clamp(power / 100.0),
                    PrcOut = (ushort)Math.Round(prcOut),
                    Rpm = Clamp(rpm),
                    Running = isRunning,
                    RpmInHz = HoldingRegister_t.RotationsInHz(regs.Hold(HoldingRegister.Drive_Type)),
                };
            }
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
            isRunning = running;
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
            get { return ClockAt(Now); }
        }

        /// <summary>The clock at a model time (seconds since start).</summary>
        private uint ClockAt(double time)
        {
            uint elapsed = (uint)Math.Max(0, time - clockSetAt);
            return clockValid ? clockBase + elapsed : 0x80000000u | (elapsed & 0x7FFFFFFFu);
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
            bool wasSet = regs.StateBits[bit];
            regs.StateBits[bit] = true;
            if (!latchedAlarms.Contains(bit))
                latchedAlarms.Add(bit);
            if (!wasSet && observer != null)
                observer.OnAlarmRaised(bit, State);
        }

        /// <summary>Coil RESET_ALARM: clears every alarm state bit raised.</summary>
        public void ResetAlarms()
        {
            var state = State;
            foreach (int bit in latchedAlarms)
            {
                if (bit < regs.StateBits.Length)
                    regs.StateBits[bit] = false;
                if (observer != null)
                    observer.OnAlarmCleared(bit, state);
            }
            latchedAlarms.Clear();
        }

        /// <summary>Coil FIRE_MODE_ACTIVE written; counts a switch-on.</summary>
        public void FireModeWritten(bool wasOn, bool on)
        {
            if (on && !wasOn && observer != null)
                observer.OnFireMode(State);
        }

        /// <summary>
        /// The AOC restarted (after programming; the register maps are new): the alarms it had end,
        /// the output starts again from 0 and the inputs are written anew. Clock, operating time and
        /// energy go on.
        /// </summary>
        public void Restart()
        {
            ResetAlarms();
            prcOut = 0;
            rpm = 0;
            isRunning = false;
            power = current = dcCurrent = motorVoltage = 0;
            WriteInputs();
        }
    }
}
