/*
 * Holds the electrical and mechanical parameters of an asynchronous AC motor and its fan, and
 * derives field-oriented-control current-regulator and speed-regulator gains from them.
 * SetMotorConfig_AC and SetFanConfig load settings from Config_t records, and the matching Get
 * methods write them back together with the computed Kp and Ki values. Maximum speeds are kept
 * internally as electrical rad/s and converted to mechanical RPM through the pole-pair count pp.
 * The d and q current-regulator gain multipliers come from a grid search over a closed-form step
 * response, and each change of a multiplier raises a change event.
 */
using System;
using LANNERIO.MCV;
using LANNERIO.DV.Common;

namespace MCV_PC_Tool
{
    public class ConfigCalc_AC
    {
        #region vars/const
        /// <summary>
        /// Fixed s of the speed loop: SpeedReg_Ki is SpeedReg_Kp times 0.35, and the same value
        /// enters the Kp formula.
        /// </summary>
        const double SpeedReg_s = 0.35;
        /// <summary>
        /// The RPM properties multiply by this on get and divide by it on set, so at 1 they pass
        /// values through unchanged.
        /// </summary>
        const double MarginFaktor = 1;
        // Settings:
        public double R_s = 0;
        public double R_r = 0;
        public double L_s = 0;
        public double L_r = 0;
        public double L_m = 0;
        public double Motor_MaxPower = 0;
        /// <summary>
        /// The three D currents are peak values; the *_Irms properties divide or multiply them by
        /// √2.
        /// </summary>
        public double D_Current_Start = 0;
        public double D_Current_Min = 0;
        public double D_Current_Max = 0;
        /// <summary>
        /// Scale of 0..32767, where 32767 stands for 100 % in MergingPercentage.
        /// </summary>
        public double MergingNumber = 0;
        public double MaxMotorPhaseCurrentRMS = 0;
        public UInt16 MotorConfigVersion = 0;
        public UInt16 FanConfigVersion = 0;
        public UInt16 MotorConfigVariant = 0;
        public UInt16 FanConfigVariant = 0;
        public UInt16 MotorType = 0;

        /// <summary>
        /// Read through pp, which replaces a value of zero or less with 1 and stores that 1 back
        /// here.
        /// </summary>
        private double _pp = 0;
        /// <summary>
        /// Both maxima are electrical rad/s; RPM_MaxMotor and RPM_MaxFan convert them to mechanical
        /// RPM.
        /// </summary>
        private double omega_MaxMotor = 0;
        private double omega_MaxFan = 0;
        public double J_fan = 0;
        public double J_motor = 0;
        public double T_fan_nominal = 0;
        /// <summary>
        /// 2π/60 ≈ 0.10472, turning revolutions per minute into rad/s.
        /// </summary>
        const double rpmRad_s_factor = 2 * Math.PI / 60; //60 sek * 2pi Rad/U

        // parameters calc:
        public double Sigma { get { return (L_s * L_r - L_m * L_m) / (L_s * L_r); } }
        public double K_T { get { return 3.0 / 2.0 * pp * ((L_m * L_m) / L_r); } }
        /// <summary>
        /// The setter rescales both stored omegas by new/old pp before storing the new pp, so the
        /// mechanical RPM maxima stay the same: 314.16 rad/s at pp = 1 (3000 RPM) becomes 628.32
        /// rad/s at pp = 2, still 3000 RPM.
        /// </summary>
        public double pp { get { if (_pp <= 0) { _pp = 1; } return _pp; } set { omega_MaxMotor = (omega_MaxMotor / pp) * value; omega_MaxFan = (omega_MaxFan / pp) * value; _pp = value; } }
        public double RPM_MaxMotor { get { return Convert_Electrical_Rad_s_TO_MecanicalRPM(omega_MaxMotor, pp) * MarginFaktor; } set { omega_MaxMotor = Convert_MecanicalRPM_TO_Electrical_Rad_s(value / MarginFaktor, pp); } }
        public double RPM_MaxFan { get { return Convert_Electrical_Rad_s_TO_MecanicalRPM(omega_MaxFan, pp) * MarginFaktor; }set { omega_MaxFan= Convert_MecanicalRPM_TO_Electrical_Rad_s(value / MarginFaktor, pp); } }
        /// <summary>
        /// 50 % maps to 16383.5 and back.
        /// </summary>
        public double MergingPercentage { get { return MergingNumber * 100.0 / (32767.0); } set { MergingNumber = value * (32767.0) / 100.0; } }
        public double Start_DCurrent_Irms { get { return D_Current_Start / Math.Sqrt(2); } set { D_Current_Start = value * Math.Sqrt(2); } }
        public double Min_DCurrent_Irms { get { return D_Current_Min / Math.Sqrt(2); } set { D_Current_Min = value * Math.Sqrt(2); } }
        public double Max_DCurrent_Irms { get { return D_Current_Max / Math.Sqrt(2); } set { D_Current_Max = value * Math.Sqrt(2); } }
        /// <summary>
        /// The getter returns MaxMotorPhaseCurrentRMS/√2 and the setter stores value·√2, so a set
        /// value reads back unchanged. Setting it also derives the D currents through the Irms
        /// setters: with 10, Start and Max become 7.07 Irms (peak 10.0) and Min becomes 4 Irms
        /// (peak 5.66).
        /// </summary>
        public double MaxMotorPhaseCurrentRMS_2 { get { return MaxMotorPhaseCurrentRMS / Math.Sqrt(2); } set { Start_DCurrent_Irms = value * 0.707; Min_DCurrent_Irms = value * 0.4; Max_DCurrent_Irms = value * 0.707; MaxMotorPhaseCurrentRMS = value * Math.Sqrt(2); } }

        private double omega_Max_config { get { return Math.Min(omega_MaxFan, omega_MaxMotor); } }
        /// <summary>
        /// 3000/pp mechanical RPM times pp cancels out, so this is always 3000·0.10472 ≈ 314.16
        /// rad/s, whatever pp is.
        /// </summary>
        public double Nominal_Omega_AC { get { return Convert_MecanicalRPM_TO_Electrical_Rad_s(3000.0 / pp, pp); } }
        /// <summary>
        /// Effective speed ceiling: the lowest of fan maximum, motor maximum and the nominal 314.16
        /// rad/s.
        /// </summary>
        private double omega_Max { get { return Math.Min(omega_Max_config, Nominal_Omega_AC); } }
        public double J_tot { get { return J_fan + J_motor; } }
        #endregion vars/const

        #region FOC
        /// <summary>
        /// Turns the nominal fan torque into a torque per rad/s at omega_Max. The speed-loop
        /// formulas use it as a linear load coefficient.
        /// </summary>
        public double T_fan { get { return T_fan_nominal / omega_Max; } }
        // AC parameters calc:
        private double _IReg_gain_d = 0;
        /// <summary>
        /// The change event fires only when the value actually differs. It is invoked directly, so
        /// a handler has to be subscribed before the gain first changes.
        /// </summary>
        public double IReg_gain_d { 
            get { return _IReg_gain_d; }
            set {
                if (_IReg_gain_d != value) {
                    _IReg_gain_d = value;
                    IReg_gain_dChangedEventHandler(this, new EventArgs());
                }
            }
        }
        public event EventHandler IReg_gain_dChangedEventHandler;
        private double _IReg_gain_q = 0;
        public double IReg_gain_q
        {
            get { return _IReg_gain_q; }
            set
            {
                if (_IReg_gain_q != value)
                {
                    _IReg_gain_q = value;
                    IReg_gain_qChangedEventHandler(this, new EventArgs());
                }
            }
        }
        public event EventHandler IReg_gain_qChangedEventHandler;
        /// <summary>
        /// If the d gain is still 0, this getter runs the grid search and stores the result, which
        /// fires the change event. Kp is then the unit-gain Kp scaled by that gain.
        /// </summary>
        public double IReg_Kp_d { get { if (IReg_gain_d == 0) { IReg_gain_d = FindGain_IReg(R_s, (Sigma * L_s)); } return IReg_Kp(Sigma * L_s, R_s, IReg_s_d, IReg_gain_d); } }
        public double IReg_Ki_d { get { return IReg_Ki(IReg_Kp_d, IReg_s_d); } }
        public double IReg_Kp_q { get { if (IReg_gain_q == 0) { IReg_gain_q = FindGain_IReg(R_s, (Sigma * L_s)); } return IReg_Kp(Sigma * L_s, R_s, IReg_s_q, IReg_gain_q); } }
        public double IReg_Ki_q { get { return IReg_Ki(IReg_Kp_q, IReg_s_q); } }
        /// <summary>
        /// d and q use the same inductance and resistance, so both axes get the same s.
        /// </summary>
        private double IReg_s_d { get { return IReg_s(Sigma * L_s, R_s); } }
        private double IReg_s_q { get { return IReg_s(Sigma * L_s, R_s); } }
        public double SpeedReg_Kp { get { return SpeedReg_Kp_calc(T_fan, pp, J_tot, SpeedReg_s, L_m, L_r, D_Current_Min, D_Current_Max, K_T); } }
        public double SpeedReg_Ki { get { return SpeedReg_Ki_calc(SpeedReg_Kp, SpeedReg_s); } }
        #endregion FOC

        /// <summary>
        /// Recomputes both multipliers from the current R_s and Sigma·L_s. An event fires for each
        /// one that changes.
        /// </summary>
        public void TriggerFindGain() {
            IReg_gain_d = FindGain_IReg(R_s, (Sigma * L_s));
            IReg_gain_q = FindGain_IReg(R_s, (Sigma * L_s));
        }

        /// <summary>
        /// Builds s, Kp and Ki exactly as the regulator properties do and returns the closed-loop
        /// unit-step response at time t.
        /// </summary>
        public static double IRegStepresponseFunction(double L, double R, double g, double t) {
            double s = IReg_s(L, R);
            double Kp = IReg_Kp(L,R,s,g);
            double Ki = IReg_Ki(Kp,s);
            return IRegStepresponseFunction(Kp, Ki, R, L, t);
        }
        /// <summary>
        /// Closed-form unit-step response of a PI regulator on an R-L plant. sqrtNeg keeps the sign
        /// of a negative discriminant, and an s of exactly zero is nudged to 1e-8 so the division
        /// by 2s stays finite.
        /// </summary>
        public static double IRegStepresponseFunction(double Kp,double Ki,double R, double L, double t) {
            double s = sqrtNeg((Kp + R) * (Kp + R) - 4 * L * Ki);
            if(s == 0) {
                s = 0.00000001;
            }
            double first = Math.Pow(Math.E, ((s - Kp - R) / (2 * L))*t);
            double second = Math.Pow(Math.E, ((-s - Kp - R) / (2 * L))*t);
            return 1 - ((Kp * second - Kp * first - R * second + R * first + s * second + s * first) / (2 * s));
        }
        /// <summary>
        /// Scans multipliers 1.000 to 3.000 in steps of 0.001, about 2001 evaluations. It picks the
        /// one whose step response at t = 1 ms lies closest to 1.
        /// </summary>
        private static double FindGain_IReg(double R, double L) {
            return FindPoint(1, 3, 1, 0.001, delegate (double v) { return IRegStepresponseFunction(L, R, v, 0.001); });
        }
        /// <summary>
        /// Recovers the multiplier from a stored Kp by dividing it by the unit-gain Kp. It returns
        /// 1 when Kp is 0 or the unit-gain Kp is NaN or 0.
        /// </summary>
        private static double FindGain_IReg(double L, double R, double s, double Kp)
        {
            if((Kp == 0) || double.IsNaN(IReg_Kp(L, R, s, 1)) || IReg_Kp(L, R, s, 1) == 0)
            {
                return 1;
            }
            return Kp / IReg_Kp(L, R, s, 1);
        }
        /// <summary>
        /// Larger of two roots of a quadratic in Kp, times g. When L·s &lt; R the square root is
        /// NaN, so the result is NaN.
        /// </summary>
        private static double IReg_Kp(double L, double R, double s, double g = 1) {
            double low = -2 * Math.Sqrt(L * L * s * s - L * s * R) + 2 * L * s - R;
            double high = 2 * Math.Sqrt(L * L * s * s - L * s * R) + 2 * L * s - R;
            return Math.Max(low, high)*g;
        }
        private static double IReg_Ki(double Kp, double s) {
            return Kp * s;
        }
        /// <summary>
        /// Starts at 300 and adds 50 while 3R/L is still larger, stopping at 600. For example R/L =
        /// 120 gives 360, so s ends at 400.
        /// </summary>
        private static double IReg_s(double L, double R) {
            double find = (R / L) * 3;
            double s = 300;
            while ((find > s) && s < 600)
            {
                s += 50;
            }
            return s;
        }

        // Set and Get Settings
        public void SetMotorConfig_AC(Config_t config) {
            // Only async-motor configs are accepted. _pp is assigned directly, so the omegas are
            // not rescaled, and it is set before RPM_MaxMotor so that conversion uses the new pp.
            // R and L must be loaded before the gain lines, which depend on Sigma·L_s.
            if (config.ConfigType != ConfigType_t.MotorConfig_ACAsync) throw new ArgumentException();
            MotorType = config.GetData<UInt16>("MotorType");
            R_s = config.GetData<double>("motor_r_s");
            R_r = config.GetData<double>("motor_r_r");
            L_s = config.GetData<double>("motor_l_s");
            L_r = config.GetData<double>("motor_l_r");
            L_m = config.GetData<double>("motor_l_m");
            _pp = config.GetData<double>("motor_pp");
            RPM_MaxMotor = config.GetData<double>("RPM Max");
            MaxMotorPhaseCurrentRMS = config.GetData<double>("i_ph_max");
            J_motor = config.GetData<double>("motor_j");
            Motor_MaxPower = config.GetData<double>("pwr _max");
            // Stored Kp values are turned back into multipliers, so the gains survive a load/save
            // round trip.
            IReg_gain_d = FindGain_IReg(Sigma * L_s, R_s, IReg_s_d, config.GetData<double>("D_KPs"));
            IReg_gain_q = FindGain_IReg(Sigma * L_s, R_s, IReg_s_q, config.GetData<double>("Q_KPs"));
            MotorConfigVariant = config.GetData<UInt16>("Motor Config Var");
            MotorConfigVersion = config.GetData<UInt16>("Motor Config Ver");
            MotorType = config.GetData<UInt16>("MotorType");
            D_Current_Start = config.GetData<double>("D_current_peak_start");
            D_Current_Min = config.GetData<double>("D_current_peak_min");
            D_Current_Max = config.GetData<double>("D_current_peak_max");
            MergingNumber = config.GetData<double>("OmegaCrossover");
        }
        /// <summary>
        /// Kp and Ki are recomputed from the current multipliers when written. Reading IReg_Kp_d or
        /// IReg_Kp_q may run the grid search if a multiplier is 0.
        /// </summary>
        public void GetMotorConfig_AC(ref Config_t config) {
            if (config.ConfigType != ConfigType_t.MotorConfig_ACAsync) throw new ArgumentException();
            config.ConvertSetData(MotorConfigVariant, "Motor Config Var");
            config.ConvertSetData(MotorConfigVersion, "Motor Config Ver");
            config.ConvertSetData(MotorType,"MotorType");
            config.ConvertSetData(_pp, "motor_pp");
            config.ConvertSetData(RPM_MaxMotor, "RPM Max");
            config.ConvertSetData(R_s, "motor_r_s");
            config.ConvertSetData(R_r, "motor_r_r");
            config.ConvertSetData(L_s, "motor_l_s");
            config.ConvertSetData(L_r, "motor_l_r");
            config.ConvertSetData(L_m, "motor_l_m");
            config.ConvertSetData(J_motor, "motor_j");
            config.ConvertSetData(MaxMotorPhaseCurrentRMS, "i_ph_max");
            config.ConvertSetData(IReg_Ki_d, "D_KIs");
            config.ConvertSetData(IReg_Kp_d, "D_KPs");
            config.ConvertSetData(IReg_Ki_q, "Q_KIs");
            config.ConvertSetData(IReg_Kp_q, "Q_KPs");
            config.ConvertSetData(Motor_MaxPower, "pwr _max");
            config.ConvertSetData(D_Current_Start, "D_current_peak_start");
            config.ConvertSetData(D_Current_Min, "D_current_peak_min");
            config.ConvertSetData(D_Current_Max, "D_current_peak_max");
            config.ConvertSetData(MergingNumber, "OmegaCrossover");
        }
        public void SetFanConfig(Config_t config) {
            if (config.ConfigType != ConfigType_t.FanConfig) throw new ArgumentException();
            J_fan = config.GetData<double>("impeller_j");
            // OmegaMax is taken as electrical rad/s directly, with no pp conversion.
            omega_MaxFan = config.GetData<double>("OmegaMax");
            FanConfigVariant = config.GetData<UInt16>("Fan Config Var");
            FanConfigVersion = config.GetData<UInt16>("Fan Config Ver");
        }
        public void GetFanConfig(ref Config_t config) {
            if (config.ConfigType != ConfigType_t.FanConfig) throw new ArgumentException();
            config.ConvertSetData(FanConfigVariant, "Fan Config Var");
            config.ConvertSetData(FanConfigVersion, "Fan Config Ver");
            config.ConvertSetData(J_fan, "impeller_j");
            config.ConvertSetData(omega_MaxFan, "OmegaMax");
            // The speed-loop gains are computed from motor and fan data together, but they are
            // stored in the fan config.
            config.ConvertSetData(SpeedReg_Kp, "scl_kp_s");
            config.ConvertSetData(SpeedReg_Ki, "scl_ki_s");
        }

        // Calculation Backend:
        private static double SpeedReg_Kp_calc(double T_fan, double pp, double J_tot, double s, double L_m, double L_r, double D_Current_Min, double D_Current_Max,double K_T) {


        // ps = 2sJ + 2√(sJ(sJ − T_fan)), which is NaN when T_fan exceeds s·J_tot. Kp is (ps −
        // T_fan)/(pp·K_T), raised by 1 %.
        double ps = (2 * s * J_tot + 2 * Math.Sqrt(Math.Pow(s, 2) * Math.Pow(J_tot, 2) - s * T_fan * J_tot));
            double N_Motor = pp * K_T;
            double Kp1= (-T_fan + ps) / N_Motor;
            double Kp2= -((T_fan - (ps)) / N_Motor);
            return Math.Max(Kp1, Kp2)* 1.01;

        }
        private static double SpeedReg_Ki_calc(double Kp, double s) {
            return Kp * s;
        }
        /// <summary>
        /// Speed-loop step response at time t, using the current parameters and SpeedReg_s.
        /// </summary>
        public double SpeedRegStepResponseFunction(double t) {
            double Kp = SpeedReg_Kp_calc(T_fan, pp, J_tot, SpeedReg_s, L_r, L_m, D_Current_Min, D_Current_Max,K_T);
            double Ki = SpeedReg_Ki_calc(Kp, SpeedReg_s);
            return SpeedRegStepResponseFunktion(Kp, Ki, K_T, pp, T_fan, J_tot, t);
        }
        /// <summary>
        /// Closed-form unit-step response of the speed loop with inertia J_tot, load coefficient
        /// T_Fan and torque gain K_T·pp. wurzel is the root of the discriminant and is NaN when the
        /// discriminant is negative.
        /// </summary>
        private static double SpeedRegStepResponseFunktion(double Kp, double Ki, double K_T, double pp,double T_Fan, double J_tot,double t) {
            double s, first, second, W;
            W = 1;
            double wurzel = Math.Pow(Math.Pow((Kp * K_T * pp + T_Fan), 2) - 4 * J_tot * Ki * K_T * pp, 0.5);
            s = wurzel / (2 * J_tot);
            first = (Kp * K_T * pp) / (2 * J_tot);
            second = T_Fan / (2 * J_tot);
            double expNeg = (-s - first - second)*t;
            double expPos = (s - first - second)*t;
            double dw = Kp * K_T * pp * Math.Exp(expNeg);
            dw = dw - Kp * K_T * pp * Math.Exp(expPos);
            dw = dw - T_Fan * Math.Exp(expNeg);
            dw = dw + wurzel * Math.Exp(expNeg);
            dw = dw + T_Fan * Math.Exp(expPos);
            dw = dw + wurzel * Math.Exp(expPos);
            W = 1 - (dw / (2 * wurzel));
            return W;
        }

        // Convert functions
        private static double Convert_MecanicalRPM_TO_Electrical_Rad_s(double rpm, double pp) {
            // Example: 3000 RPM with pp = 2 gives 3000·0.10472·2 ≈ 628.3 electrical rad/s.
            return rpm * rpmRad_s_factor * pp;
        }
        private static double Convert_Electrical_Rad_s_TO_MecanicalRPM(double rad_s, double pp) {
            return rad_s / (rpmRad_s_factor * pp);
        }
        public static double Convert_Up_phase_per_rad_s_TO_Urms_per_KRPM(double value, double pp) {
            // Divides by √2/√3 ≈ 0.8165 before converting to rad/s and scaling by 1000.
            value = value / (Math.Sqrt(2) / Math.Sqrt(3)); //Phasenspannung -> Effektivwert
            value = Convert_MecanicalRPM_TO_Electrical_Rad_s(value, pp) * 1000;
            return value;
        }
        public static double Convert_Urms_per_KRPM_TO_Up_phase_per_rad_s(double value, double pp)
        {
            // Inverse of the conversion above: undoes the ×1000, converts back to RPM, then
            // multiplies by √2/√3.
            value = Convert_Electrical_Rad_s_TO_MecanicalRPM(value / 1000, pp);
            value = value * (Math.Sqrt(2) / Math.Sqrt(3));
            return value;
        }
        private static double Convert_MergingPercentage_TO_MergingNumber(double omega_crossover)
        {
            return (omega_crossover / 32767.0) * 100;
        }

        // Help functions:
        private static double FindPoint(double Vm_min, double Vm_max, double approxValue, double minStepWith, Func<double,double> func)
        {
            // Linear scan from Vm_min towards Vm_max, keeping the first point with the smallest
            // |approxValue − f(v)|; ties keep the earlier point. If every f(v) is NaN, no
            // comparison succeeds and Vm_min is returned.
            double returnValue = Vm_min;
            double error = double.MaxValue;
            Action<double> checkNewPoint = delegate (double v) { double tmperror = Math.Abs(approxValue - func.Invoke(v)); if (tmperror < error) { error = tmperror; returnValue = v; } };
            for (double i = Vm_min; i <= Vm_max; i += minStepWith)
            {
                checkNewPoint.Invoke(i);
            }
           
            return returnValue;
        }
        private static double sqrtNeg(double value)
        {
            // Signed square root: −√|x| for negative input, so the step-response formula keeps
            // working when its discriminant is below zero.
            if(value < 0){ return -Math.Sqrt(-value); }
            else { return Math.Sqrt(value); }
        }
    }
}
