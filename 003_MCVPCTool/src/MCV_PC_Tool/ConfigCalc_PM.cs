/*
 * Computes current, speed and observer gains for a permanent-magnet motor driving a fan, from
 * motor and fan parameters, and moves those parameters to and from configuration records. Speed
 * limits are stored internally in electrical rad/s and the BEMF constant in peak phase volts per
 * electrical rad/s; public properties convert them to mechanical RPM and Vrms/krpm using the
 * pole-pair count. The gain properties are computed on every read from the current fields, so
 * loading new values changes every derived gain at once. The Set methods fill fields from a
 * record, and the Get methods write fields and freshly computed gains back. The speed gains need
 * motor values (K_T, pp, J_motor) and both speed limits, so both records must be loaded before
 * those gains mean anything.
 */
using LANNERIO.DV.Common;
using System;

namespace MCV_PC_Tool
{
    public class ConfigCalc_PM
    {
        #region SettingVariables

        /// <summary>
        /// Pole location used for the speed controller; SpeedReg_Ki is SpeedReg_Kp multiplied by
        /// this value.
        /// </summary>
        private const double SpeedReg_s = 0.35;     //Should be 0.350
        /// <summary>
        /// Reported RPM limits are 90% of the stored limits, and the setters divide by the same
        /// factor so a value round-trips exactly: setting RPM_MaxMotor to 900 stores the rad/s for
        /// 1000 rpm, and reading it gives 900 again.
        /// </summary>
        private const double MarginFaktor = 0.9;    //10% Margin in speed

        public double R;                                                //Motor stator resistance (Ohm)
        public double L_d;                                              //Motor stator inductance d-axis (H)
        public double L_q;                                              //Motor stator inductance q-axis (H)
        public double Motor_MaxPower;
        public double K_T;                                              //Torque constant (Nm/A)
        public double MaxMotorPhaseCurrentRMS;
        public ushort MotorConfigVersion;
        public ushort FanConfigVersion;
        public ushort MotorConfigVariant;
        public ushort FanConfigVariant;
        public ushort MotorType;



        public double L_max { get { return Math.Max(L_d, L_q); } }

        /// <summary>
        /// The getter maps zero or negative counts to 1 and writes that 1 back. The setter rescales
        /// the BEMF constant and both electrical speed limits so that their mechanical values stay
        /// the same: going from pp 2 to 4 turns omega_MaxMotor 200 into 400, which is the same RPM.
        /// The setter reads the old count through the getter, so an unset count is treated as 1.
        /// </summary>
        public double pp
        {
            get
            {
                if (_pp <= 0)
                    _pp = 1;
                return _pp;
            }
            set
            {
                _BEMFConstantVp_Rad_s = (_BEMFConstantVp_Rad_s * pp) / value;
                omega_MaxMotor = (omega_MaxMotor / pp) * value;
                omega_MaxFan = (omega_MaxFan / pp) * value;
                _pp = value;
            }
        }

        /// <summary>
        /// SetMotorConfig writes this field directly and skips the setter's rescaling, because the
        /// loaded speed and BEMF values already belong to the loaded pole-pair count.
        /// </summary>
        private double _pp;

        /// <summary>
        /// Motor BEMF (Back Electromotive force) Constant  in V/(RadianSpeed)
        /// </summary>
        public double BEMFConstantVp_Rad_s
        {
            get
            {
                return _BEMFConstantVp_Rad_s;
            }
            set
            {
                _BEMFConstantVp_Rad_s = value;
            }
        }
        /// <summary>
        /// Motor BEMF(Back Electromotive force) Constant in Vrms/Krpm
        /// </summary>
        public double BEMFConstantVrms1000Rpm
        {
            get
            {
                return Convert_Up_phase_per_rad_s_TO_Urms_per_KRPM(BEMFConstantVp_Rad_s, pp);
            }
            set
            {
                BEMFConstantVp_Rad_s = Convert_Urms_per_KRPM_TO_Up_phase_per_rad_s(value, pp);
            }
        }
        /// <summary>
        /// Only the per-rad/s value is stored, so BEMFConstantVrms1000Rpm depends on pp. Because
        /// the pp setter keeps Vp times pp constant, the Vrms/krpm value survives a pole-pair
        /// change.
        /// </summary>
        private double _BEMFConstantVp_Rad_s;

        /// <summary>
        /// Max motor speed in respect to the physical limitations of the motor.
        /// </summary>
        public double RPM_MaxMotor
        {
            get
            {
                // Example: omega_MaxMotor 1047.2 with pp 2 gives 1047.2 / (0.10472 × 2) = 5000
                // rpm, which is reported as 4500.
                return Convert_Electrical_Rad_s_TO_MecanicalRPM(omega_MaxMotor, pp) * MarginFaktor;
            }
            set
            {
                omega_MaxMotor = Convert_MecanicalRPM_TO_Electrical_Rad_s(value / MarginFaktor, pp);
            }
        }

        /// <summary>
        /// Electrical rad/s without the margin. It is loaded from and saved to the motor record's
        /// OmegaMax key.
        /// </summary>
        private double omega_MaxMotor;

        /// <summary>
        /// Max motor speed in respect to the physical limitations fo the fan.
        /// </summary>
        public double RPM_MaxFan
        {
            get
            {
                return Convert_Electrical_Rad_s_TO_MecanicalRPM(omega_MaxFan, pp) * MarginFaktor;
            }
            set
            {
                omega_MaxFan = Convert_MecanicalRPM_TO_Electrical_Rad_s(value / MarginFaktor, pp);
            }
        }
        private double omega_MaxFan;

        /// <summary>
        /// The lower of the two limits. It stays zero until both limits have been set.
        /// </summary>
        private double omega_Max
        {
            get
            {
                return Math.Min(omega_MaxFan, omega_MaxMotor);
            }
        }

        public double J_fan;        //Inertia of impeller in kgm
        /// <summary>
        /// Inertia of the motor in kgm
        /// </summary>
        public double J_motor;

        /// <summary>
        /// Inertia of the motor and the impeller added together.
        /// </summary>
        public double J_tot
        {
            get
            {
                return J_fan + J_motor;
            }
        }

        /// <summary>
        /// Nominal torque of the impeller
        /// </summary>
        public double T_fan_nominal;

        /// <summary>
        /// Scaled Torque of the impeller taking the maximum torque into account;
        /// </summary>
        public double T_fan
        {
            // Dividing by omega_Max turns the nominal torque into torque per electrical rad/s,
            // which is the load term used by the speed-loop formulas. If omega_Max is zero, double
            // division gives infinity or NaN.
            get
            {
                return T_fan_nominal / omega_Max;
            }
        }
        #endregion

        #region Current Controller

        /// <summary>
        /// Gain to scale the current regulator
        /// have to be > 0 to work correctly
        /// </summary>

        public double IReg_gain_d
        {
            get { return _IReg_gain_d; }
            // The change event fires only when the new value differs exactly from the old one, so
            // repeated writes of the same gain stay silent.
            set
            {
                if (_IReg_gain_d != value)
                {
                    _IReg_gain_d = value;
                    IReg_gain_dChangedEventHandler?.Invoke(this, new EventArgs());
                }
            }
        }

        public event EventHandler IReg_gain_dChangedEventHandler;

        /// <summary>
        /// Zero means the gain has not been determined yet; IReg_Kp_d replaces it by searching on
        /// first read.
        /// </summary>
        private double _IReg_gain_d = 0;

        /// <summary>
        /// Gain to scale the current regulator
        /// have to be > 0 to work correctly
        /// </summary>            
        public double IReg_gain_q
        {
            get { return _IReg_gain_q; }
            set
            {
                if (_IReg_gain_q != value)
                {
                    _IReg_gain_q = value;
                    IReg_gain_qChangedEventHandler?.Invoke(this, new EventArgs());
                }
            }
        }
        public event EventHandler IReg_gain_qChangedEventHandler;

        private double _IReg_gain_q = 0;


        #region Motor Current Controller

        /// <summary>
        /// Proportional gain used for the controller of the current in d-axis
        /// </summary>    
        public double IReg_Kp_d
        {
            get
            {
                // A read can therefore store a searched gain and raise
                // IReg_gain_dChangedEventHandler from inside this getter.
                if (IReg_gain_d == 0)
                    IReg_gain_d = FindGain_IReg(R, L_d);
                return IReg_Kp(L_d, R, IReg_s_d, IReg_gain_d);
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the current in d-axis
        /// </summary>
        public double IReg_Ki_d
        {
            get
            {
                // Ki = Kp × s. Reading Ki also goes through the Kp getter and its search for a
                // missing gain.
                return IReg_Ki(IReg_Kp_d, IReg_s_d);
            }
        }

        /// <summary>
        /// Proportional gain used for the controller of the current in q-axis
        /// </summary>
        public double IReg_Kp_q
        {
            get
            {
                // Same lazy search as the d-axis, using L_q and raising the q-axis change event.
                if (IReg_gain_q == 0)
                    IReg_gain_q = FindGain_IReg(R, L_q);

                return IReg_Kp(L_q, R, IReg_s_q, IReg_gain_q);
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the current in q-axis
        /// </summary>
        public double IReg_Ki_q
        {
            get
            {
                return IReg_Ki(IReg_Kp_q, IReg_s_q);
            }
        }
        /// <summary>
        /// Used when calculating the Current Control Gains for the motor
        /// </summary>
        double IReg_s_d
        {
            get { return IReg_s(L_d, R); }
        }

        /// <summary>
        /// Used when calculating the Current Control Gains for the motor
        /// </summary>
        private double IReg_s_q
        {
            get { return IReg_s(L_q, R); }
        }

        #endregion

        #region Align current

        /// <summary>
        /// Proportional gain used for the controller of the current in d-axis
        /// </summary>
        public double IReg_Kp_d_align
        {
            get
            {
                // The align gains use s = 3R/L with no 300–6000 bounds and no scaling gain, and
                // they take the smaller root in IReg_Kp_align.
                return IReg_Kp_align(L_d, R, IReg_s_d_align);
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the current in d-axis
        /// </summary>
        public double IReg_Ki_d_align
        {
            get
            {
                return IReg_Ki_align(IReg_Kp_d_align, IReg_s_d_align);
            }
        }

        /// <summary>
        /// Proportional gain used for the controller of the current in q-axis
        /// </summary>
        public double IReg_Kp_q_align
        {
            get
            {
                return IReg_Kp_align(L_q, R, IReg_s_q_align);
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the current in q-axis
        /// </summary>
        public double IReg_Ki_q_align
        {
            get
            {
                return IReg_Ki_align(IReg_Kp_q_align, IReg_s_q_align);
            }
        }
        /// <summary>
        /// Used when calculating the Current Control Gains for the motor
        /// </summary>
        private double IReg_s_d_align
        {
            get { return IReg_s_align(L_d, R); }
        }

        /// <summary>
        /// Used when calculating the Current Control Gains for the motor
        /// </summary>
        private double IReg_s_q_align
        {
            get { return IReg_s_align(L_q, R); }
        }

        #endregion

        #region brakealign current

        /// <summary>
        /// Proportional gain used for the controller of the current in d-axis
        /// </summary>
        public double IReg_Kp_d_align_brake
        {
            get
            {
                // Each brake-align gain is exactly twice the matching align gain.
                return IReg_Kp_d_align * 2.0;
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the current in d-axis
        /// </summary>
        public double IReg_Ki_d_align_brake
        {
            get
            {
                return IReg_Ki_d_align * 2.0;
            }
        }

        /// <summary>
        /// Proportional gain used for the controller of the current in q-axis
        /// </summary>
        public double IReg_Kp_q_align_brake
        {
            get
            {
                return IReg_Kp_q_align * 2.0;
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the current in q-axis
        /// </summary>
        public double IReg_Ki_q_align_brake
        {
            get
            {
                return IReg_Ki_q_align * 2.0;
            }
        }

        #endregion

        #endregion

        #region Speed Controller

        /// <summary>
        /// Proportional gain used for the controller of the speed
        /// </summary>
        public double SpeedReg_Kp
        {
            get
            {
                // Uses the fixed pole SpeedReg_s and whatever inertia, fan torque and motor
                // constants are loaded at the moment of the read.
                return SpeedReg_Kp_calc(T_fan, pp, K_T, J_tot, SpeedReg_s);
            }
        }

        /// <summary>
        /// Integral gain used for the controller of the speed
        /// </summary>
        public double SpeedReg_Ki
        {
            get
            {
                return SpeedReg_Ki_calc(SpeedReg_Kp, SpeedReg_s);
            }
        }

        #endregion

        #region BEMF Observer
        public double Observer_Omega_0
        {
            get
            {
                // For the current loop L·x² + (Kp+R)·x + Ki, sqrt(Ki/L) is the natural frequency
                // in rad/s; dividing by 2π gives Hz. Reading IReg_Ki_d may start the d-axis gain
                // search.
                return Math.Sqrt((IReg_Ki_d / L_d)) / (2d * Math.PI);
            }
        }

        public double Observer_Zeta
        {
            get
            {
                // Damping ratio of the same loop: (Kp+R) / (2·L·ωn), with ωn = sqrt(Ki/L).
                return (IReg_Kp_d + R) / (2 * Math.Sqrt((IReg_Ki_d / L_d)) * L_d);
            }
        }
        #endregion

        /// <summary>
        /// Recomputes both scaling gains unconditionally, overwriting gains recovered from a loaded
        /// record. Each change event fires only if its gain changed.
        /// </summary>
        public void TriggerFindGain()
        {
            IReg_gain_d = FindGain_IReg(R, L_d);
            IReg_gain_q = FindGain_IReg(R, L_q);
        }

        /// <summary>
        /// Builds Kp and Ki for inductance L, resistance R and scaling gain g the same way the
        /// properties do, then evaluates the unit step response at time t.
        /// </summary>
        public static double IRegStepresponseFunction(double L, double R, double g, double t)
        {
            double s = IReg_s(L, R);
            double Kp = IReg_Kp(L, R, s, g);
            double Ki = IReg_Ki(Kp, s);
            return IRegStepresponseFunction(Kp, Ki, R, L, t);
        }

        public static double IRegStepresponseFunction(double Kp, double Ki, double R, double L, double t)
        {
            // Closed-loop roots are (−(Kp+R) ± s2)/(2L). sqrtNeg returns a negative root instead
            // of NaN when the discriminant is negative, so the result stays a real number.
            double s2 = sqrtNeg((((Kp + R) * (Kp + R)) - 4 * L * Ki));

            // The response divides by 2·s2, so a zero discriminant is replaced by a tiny value.
            if (s2 == 0)
                s2 = 0.00000001d;

            double exipart1 = Math.Pow(Math.E, (((s2 - Kp - R) / ((2 * L))) * t));
            double exipart2 = Math.Pow(Math.E, (((-s2 - Kp - R) / ((2 * L))) * t));
            double lilidiv = (Kp * exipart2 - Kp * exipart1 - R * exipart2 + R * exipart1 + s2 * exipart2 + s2 * exipart1);
            return 1 - (lilidiv) / (2 * s2);
        }


        /// <summary>
        /// Scans g from 1 to 3 in steps of 0.001 and keeps the g whose 1 ms step response is
        /// closest to 1.0. Ties keep the smallest g because FindPoint uses a strict comparison.
        /// </summary>
        private static double FindGain_IReg(double R, double L)
        {
            return FindPoint(1, 3, 1.0d, 0.001, (v) =>
            {
                return IRegStepresponseFunction(L, R, v, 0.001);
            });
        }

        /// <summary>
        /// Recovers a scaling gain from a stored Kp by dividing by the unscaled Kp: a stored 6
        /// against an unscaled 3 gives g = 2. It returns 1 when the stored Kp is zero or the
        /// unscaled Kp is zero or NaN.
        /// </summary>
        private static double FindGain_IReg(double L, double R, double s, double Kp)
        {
            if (Kp == 0 || double.IsNaN(IReg_Kp(L, R, s)) || IReg_Kp(L, R, s) == 0)
                return 1;
            return Kp / IReg_Kp(L, R, s);
        }

        /// <summary>
        /// A and B are 2Ls − R ∓ 2·sqrt(Ls(Ls − R)); the larger is taken and scaled by g. Example:
        /// L 0.001, R 0.5 gives s 1500 and Ls 1.5, so B = 2·sqrt(1.5) + 3 − 0.5 ≈ 4.95. When Ls
        /// &lt; R the square root is NaN and the result is NaN.
        /// </summary>
        private static double IReg_Kp(double L, double R, double s, double g = 1)
        {
            double A = -2d * Math.Sqrt(((L * L) * (s * s)) - (L * s * R)) + 2d * L * s - R;
            double B = 2d * Math.Sqrt(((L * L) * (s * s)) - (L * s * R)) + 2d * L * s - R;
            return Math.Max(A, B) * g;
        }

        private static double IReg_Ki(double Kp, double s)
        {
            return Kp * s;
        }

        private static double IReg_s(double L, double R)
        {
            // Starts at 300 and rises in steps of 50 until it reaches 3R/L, capped at 6000.
            // Example: 3R/L = 1500 returns 1500; 3R/L = 1520 returns 1550; anything at or below
            // 300 returns 300.
            double Ts = (R / (L) * 3d);
            double s = 300;
            while (Ts > s && s < 6000)
            {
                s += 50;
            }
            return s;
        }

        private static double IReg_Ki_align(double Kp, double s)
        {
            return Kp * s;
        }

        private static double IReg_s_align(double L, double R)
        {
            // Exactly 3R/L, unbounded. Ls then equals 3R, so IReg_Kp_align gives A = (6 − 1 −
            // 2√6)·R ≈ 0.101·R.
            return 3d * R / L;
        }
        private static double IReg_Kp_align(double L, double R, double s)
        {
            double A = -2d * Math.Sqrt((s * s) * (L * L) - s * L * R) - R + 2d * s * L;
            double B = 2d * Math.Sqrt((s * s) * (L * L) - s * L * R) - R + 2d * s * L;
            // Takes the smaller root, unlike IReg_Kp, which takes the larger.
            return Math.Min(B, A);
        }



        /// <summary>
        /// Throws ArgumentException unless the record is a motor config. R, L_d and L_q must be
        /// assigned before the gain lines, because IReg_s_d and IReg_s_q read those fields.
        /// </summary>
        public void SetMotorConfig(LANNERIO.MCV.Config_t config)
        {
            if (config.ConfigType != ConfigType_t.MotorConfig)
                throw new ArgumentException();
            R = config.GetData<double>("motor_r_s");
            L_d = config.GetData<double>("motor_l_d");
            L_q = config.GetData<double>("motor_l_q");
            _pp = config.GetData<double>("motor_pp");
            omega_MaxMotor = config.GetData<double>("OmegaMax");
            _BEMFConstantVp_Rad_s = config.GetData<double>("motor_k_e");
            // The record holds peak phase current; dividing by √2 stores the RMS value, and
            // GetMotorConfig multiplies by √2 again.
            MaxMotorPhaseCurrentRMS = config.GetData<double>("i_ph_max") / Math.Sqrt(2);
            J_motor = config.GetData<double>("motor_j");
            K_T = config.GetData<double>("torque_constant");
            Motor_MaxPower = config.GetData<double>("pwr _max");

            // Only the stored Kp values are read back; the Ki values are always recomputed from Kp
            // and s when the record is written.
            IReg_gain_d = FindGain_IReg(L_d, R, IReg_s_d, config.GetData<double>("D_KPs"));
            IReg_gain_q = FindGain_IReg(L_q, R, IReg_s_q, config.GetData<double>("Q_KPs"));

            MotorConfigVariant = config.GetData<ushort>("Motor Config Var");
            MotorConfigVersion = config.GetData<ushort>("Motor Config Ver");
            MotorType = config.GetData<ushort>("MotorType");
        }


        /// <summary>
        /// Throws ArgumentException unless the record is a motor config. Every gain written is
        /// computed from the current fields at this moment, and reading the d- and q-axis gains may
        /// start the gain search and raise change events.
        /// </summary>
        public void GetMotorConfig(ref LANNERIO.MCV.Config_t config)
        {
            if (config.ConfigType != ConfigType_t.MotorConfig)
                throw new ArgumentException();

            config.ConvertSetData(MotorConfigVariant, "Motor Config Var");
            config.ConvertSetData(MotorConfigVersion, "Motor Config Ver");
            config.ConvertSetData(MotorType, "MotorType");

            config.ConvertSetData(_pp, "motor_pp");
            config.ConvertSetData(omega_MaxMotor, "OmegaMax");
            config.ConvertSetData(R, "motor_r_s");
            config.ConvertSetData(L_d, "motor_l_d");
            config.ConvertSetData(L_q, "motor_l_q");
            config.ConvertSetData(_BEMFConstantVp_Rad_s, "motor_k_e");
            config.ConvertSetData(J_motor, "motor_j");
            config.ConvertSetData(MaxMotorPhaseCurrentRMS * Math.Sqrt(2), "i_ph_max");

            config.ConvertSetData(K_T, "torque_constant");
            config.ConvertSetData(IReg_Ki_d, "D_KIs");
            config.ConvertSetData(IReg_Kp_d, "D_KPs");
            config.ConvertSetData(IReg_Ki_d_align, "D_KIs_align");
            config.ConvertSetData(IReg_Kp_d_align, "D_KPs_align");
            config.ConvertSetData(IReg_Ki_d_align_brake, "D_KIs_brakealign");
            config.ConvertSetData(IReg_Kp_d_align_brake, "D_KPs_brakealign");
            config.ConvertSetData(IReg_Ki_q, "Q_KIs");
            config.ConvertSetData(IReg_Kp_q, "Q_KPs");
            config.ConvertSetData(IReg_Ki_q_align, "Q_KIs_align");
            config.ConvertSetData(IReg_Kp_q_align, "Q_KPs_align");
            config.ConvertSetData(IReg_Ki_q_align_brake, "Q_KIs_brakealign");
            config.ConvertSetData(IReg_Kp_q_align_brake, "Q_KPs_brakealign");
            // Observer bandwidth in Hz and damping ratio, both derived from the d-axis current
            // gains.
            config.ConvertSetData(Observer_Omega_0, "eemf_bw");
            config.ConvertSetData(Observer_Zeta, "eemf_att");
            config.ConvertSetData(Motor_MaxPower, "pwr _max");
        }

        /// <summary>
        /// Throws ArgumentException unless the record is a fan config. The fan record's OmegaMax
        /// goes to the fan limit, while the same key in a motor record goes to the motor limit.
        /// </summary>
        public void SetFanConfig(LANNERIO.MCV.Config_t config)
        {
            if (config.ConfigType != ConfigType_t.FanConfig)
                throw new ArgumentException();

            J_fan = config.GetData<double>("impeller_j");
            omega_MaxFan = config.GetData<double>("OmegaMax");

            FanConfigVariant = config.GetData<ushort>("Fan Config Var");
            FanConfigVersion = config.GetData<ushort>("Fan Config Ver");
        }
        /// <summary>
        /// The speed gains written here also depend on the loaded motor values (K_T, pp, J_motor)
        /// and on the motor speed limit.
        /// </summary>
        public void GetFanConfig(ref LANNERIO.MCV.Config_t config)
        {
            if (config.ConfigType != ConfigType_t.FanConfig)
                throw new ArgumentException();

            config.ConvertSetData(FanConfigVariant, "Fan Config Var");
            config.ConvertSetData(FanConfigVersion, "Fan Config Ver");


            config.ConvertSetData(J_fan, "impeller_j");
            config.ConvertSetData(omega_MaxFan, "OmegaMax");

            config.ConvertSetData(SpeedReg_Kp, "scl_kp_s");
            config.ConvertSetData(SpeedReg_Ki, "scl_ki_s");
        }

        private static double SpeedReg_Kp_calc(double T_fan, double pp, double K_T, double J_tot, double s)
        {
            // With s 0.35, J 0.01 and T 0.001: s²J² − sTJ = 8.75e−6, and its square root times 2
            // is 0.005916, so A = 0.007 + 0.005916 = 0.012916.
            double A = (2d * s * J_tot + 2d * Math.Sqrt(Math.Pow(s, 2d) * Math.Pow(J_tot, 2) - s * T_fan * J_tot));
            double B = (pp * K_T);

            double tmpP = (-T_fan + A) / B;
            double tmpN = -((T_fan - A) / B);

            // Continuing the example with pp 2 and K_T 0.5 (B = 1): (0.012916 − 0.001) × 1.01 ≈
            // 0.01204. The 1.01 raises the result by 1%.
            return Math.Max(tmpP, tmpN) * 1.01;
        }

        private static double SpeedReg_Ki_calc(double Kp, double s)
        {
            return Kp * s;
        }

        /// <summary>
        /// Multiplying mechanical rad/s by pp gives electrical rad/s.
        /// </summary>
        const double rpmRad_s_factor = 0.10471975511965977; // 2 * PI / 60

        /// <summary>
        /// Example: 1000 rpm with pp 2 gives 104.72 × 2 ≈ 209.44 electrical rad/s.
        /// </summary>
        private static double Convert_MecanicalRPM_TO_Electrical_Rad_s(double rpm, double pp)
        {
            return (rpm * rpmRad_s_factor) * pp;
        }

        private static double Convert_Electrical_Rad_s_TO_MecanicalRPM(double rad_s, double pp)
        {
            return (rad_s / (rpmRad_s_factor * pp));
        }

        /// <summary>
        /// Multiplies by √3/√2, then scales the per-electrical-rad/s figure to per 1000 mechanical
        /// rpm. Example: 0.1 with pp 2 gives 0.12247 × 0.10472 × 2 × 1000 ≈ 25.65.
        /// </summary>
        public static double Convert_Up_phase_per_rad_s_TO_Urms_per_KRPM(double value, double pp)
        {
            value = value / (Math.Sqrt(2) / Math.Sqrt(3));
            value = Convert_MecanicalRPM_TO_Electrical_Rad_s(value, pp) * 1000;
            return value;
        }

        /// <summary>
        /// Exact inverse of the previous conversion, so the BEMF property round-trips for the same
        /// pp.
        /// </summary>
        public static double Convert_Urms_per_KRPM_TO_Up_phase_per_rad_s(double value, double pp)
        {
            value = Convert_Electrical_Rad_s_TO_MecanicalRPM(value / 1000, pp);
            value = value * (Math.Sqrt(2) / Math.Sqrt(3));
            return value;
        }

        /// <summary>
        /// Exhaustive scan from Vm_min to Vm_max, returning the point whose function value is
        /// closest to approxValue. If every evaluation is NaN, no comparison succeeds and Vm_min is
        /// returned.
        /// </summary>
        private static double FindPoint(double Vm_min, double Vm_max, double approxValue, double minStepWith, Func<double, double> func)
        {

            double value = Vm_min;
            double error = double.MaxValue;

            Action<double> testValue = (v) =>
            {
                // The lambda captures error and value, so each improvement updates the best result
                // shared across the loop.
                double _error = Math.Abs(approxValue - func(v));
                if (_error < error)
                {
                    error = _error;
                    value = v;
                }
            };

            for (double v = Vm_min; v <= Vm_max; v += minStepWith)
                testValue(v);

            return value;
        }


        /// <summary>
        /// Signed square root: −4 gives −2, and 4 gives 2.
        /// </summary>
        private static double sqrtNeg(double value)
        {
            return value >= 0 ? Math.Sqrt(value) : -Math.Sqrt(-value);
        }

        /// <summary>
        /// Uses the same fields and the same pole as SpeedReg_Kp, so the curve matches the gains
        /// written by GetFanConfig.
        /// </summary>
        public double SpeedRegStepResponseFunction(double t)
        {
            double Kp = SpeedReg_Kp_calc(T_fan, pp, K_T, J_tot, SpeedReg_s);
            double Ki = SpeedReg_Ki_calc(Kp, SpeedReg_s);
            return SpeedRegStepResponseFunktion(Kp, Ki, K_T, pp, T_fan, J_tot, t);
        }

        private static double SpeedRegStepResponseFunktion(double Kp, double Ki, double K_T, double pp, double T_Fan, double J_tot, double t)
        {
            // Closed-loop roots are (−(Kp·K_T·pp + T) ± t1)/(2J). Math.Pow with a negative base
            // and exponent 0.5 returns NaN, so a negative discriminant makes the whole result NaN.
            double t1 = Math.Pow(Math.Pow(Kp * K_T * pp + T_Fan, 2) - 4 * J_tot * Ki * K_T * pp, 0.5);

            double EXPNEG = t1 / (2.0d * J_tot);
            double e = (Kp * K_T * pp) / (2.0d * J_tot);
            double r = (T_Fan) / (2.0d * J_tot);

            double ExpNeg = (-EXPNEG - e - r) * t;
            double ExpPos = (EXPNEG - e - r) * t;

            double telerpart = Kp * K_T * pp * Math.Exp(ExpNeg);
            telerpart -= Kp * K_T * pp * Math.Exp(ExpPos);
            telerpart -= T_Fan * Math.Exp(ExpNeg);
            telerpart += t1 * Math.Exp(ExpNeg);
            telerpart += T_Fan * Math.Exp(ExpPos);
            telerpart += t1 * Math.Exp(ExpPos);

            // At t = 0 both exponentials are 1, the terms sum to 2·t1, and the response starts at
            // 0.
            return 1.0 - telerpart / (2.0 * t1);

        }
    }
}
