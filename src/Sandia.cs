/*
 * Builds PV module current–voltage curves with an empirical model in which voltage scales with ln
 * G/ln 1000 and current with G/1000 divided by that ratio. GenIVCurve starts from Pmp, Vmp and the
 * fill factor: FindInitialAssumptionsMaxPowerPoint finds the power peak of a normalized curve,
 * whose ratios give Voc and Isc, and then C1 and C2 are fitted and Plots is sampled. FastCalc
 * instead fits C1 and C2 to given Voc, Vmp, Isc and Imp and scales each reference point. The
 * static factories set properties through validating setters in initializer order, where a Tech or
 * Mode write can replace FillFacor and Beta.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace telriVik.SAS
{
    /// <summary>
    /// 桑迪亚国家实验室开发的 PV 模块电压和电流随辐照度变化的经验模型
    /// </summary>
    public class Sandia : INotifyPropertyChanged
    {
        // Class properties
        Mode _mode;
        SandiaTech _tech;
        double _pmp;
        double _vmp;
        double _imp;
        double _temperature;
        double _fillFactor;
        double _beta;
        double _irradiance;

        // Later-use properties
        double _voc;
        double _isc;
        double _c1;
        double _c2;

        // Ratios found for the maximum power point
        double ratioV;
        double ratioI;

        double[,] _plots;

        /// <summary>
        /// 参考标准测试条件下的辐照度
        /// </summary>
        public double IrrRef
        {
            get;
        } = 1000;
        /// <summary>
        /// 参考标准测试条件下的温度
        /// </summary>
        public double TcRef
        {
            // Temperature's range starts at this value, so T − TcRef runs from 0 to 35 and, with
            // Beta negative, 1 + Beta/100·(T − TcRef) is at most 1; Beta −0.38 at 75 °C gives
            // 0.905.
            get;
        } = 50;

        public Sandia()
        {
            // Loads fill factor and beta for the default Tech, since the Tech setter reloads them
            // only when the value changes.
            UpdateParameters();
        }

        /// <summary>
        /// Select the mode: Advanced, Basic
        /// </summary>
        public Mode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    ValidateProperty(Mode, "Mode");
                    if (_mode == Mode.Basic)
                    {
                        // If this changes Tech, FillFacor and Beta are reset to 0.68 and −0.38.
                        Tech = SandiaTech.Standard;
                    }
                    NotifyPropertyChanged("Mode");
                }
            }
        }

        /// <summary>
        /// Choice of technology
        /// </summary>
        public SandiaTech Tech
        {
            get { return _tech; }
            set
            {
                if (_tech != value)
                {
                    _tech = value;
                    // UpdateParameters writes the fields directly, replacing any FillFacor or Beta
                    // set earlier without validating them or raising notifications.
                    UpdateParameters();
                    NotifyPropertyChanged("Tech");
                }
            }
        }

        [Range(0, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Pmp
        {
            get { return _pmp; }
            set
            {
                if (_pmp != value)
                {
                    _pmp = value;
                    ValidateProperty(Pmp, "Pmp");
                    NotifyPropertyChanged("Pmp");
                }
            }
        }

        [Range(0, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Vmp
        {
            get { return _vmp; }
            set
            {
                if (_vmp != value)
                {
                    _vmp = value;
                    ValidateProperty(Vmp, "Vmp");
                    NotifyPropertyChanged("Vmp");
                }
            }
        }

        [Range(0, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Imp
        {
            get { return _imp; }
            set
            {
                if (_imp != value)
                {
                    _imp = value;
                    ValidateProperty(Imp, "Imp");
                    NotifyPropertyChanged("Imp");
                }
            }
        }

        [Range(0, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Voc
        {
            get { return _voc; }
            set
            {
                if (_voc != value)
                {
                    _voc = value;
                    ValidateProperty(_voc, "Voc");
                    NotifyPropertyChanged("Voc");
                }
            }
        }

        [Range(0, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Isc
        {
            get { return _isc; }
            set
            {
                if (_isc != value)
                {
                    _isc = value;
                    ValidateProperty(_isc, "Isc");
                    NotifyPropertyChanged("Isc");
                }
            }
        }

        [Range(50, 85, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double Temperature
        {
            get { return _temperature; }
            set
            {
                if (value != _temperature)
                {
                    _temperature = value;
                    ValidateProperty(Temperature, "Temperature");
                    NotifyPropertyChanged("Temperature");
                }
            }
        }

        [Range(0.3, 0.95, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double FillFacor
        {
            get { return _fillFactor; }
            set
            {
                if (value != _fillFactor)
                {
                    _fillFactor = value;
                    ValidateProperty(FillFacor, "FillFacor");
                    NotifyPropertyChanged("FillFacor");
                }
            }
        }

        [Range(-2, -0.05, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double Beta
        {
            get { return _beta; }
            set
            {
                if (_beta != value)
                {
                    _beta = value;
                    ValidateProperty(Beta, "Beta");
                    NotifyPropertyChanged("Beta");
                }
            }
        }

        [Range(0, 1000, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double Irradiance
        {
            get { return _irradiance; }
            set
            {
                if (_irradiance != value)
                {
                    _irradiance = value;
                    ValidateProperty(_irradiance, "Irradiance");
                    NotifyPropertyChanged("Irradiance");
                }
            }
        }


        public double[,] Plots
        {
            get { return _plots; }
        }

        public double C1
        {
            get { return _c1; }
        }

        public double C2
        {
            get { return _c2; }
        }

        /// <summary>
        /// Get the voltage points
        /// </summary>
        /// <returns></returns>
        public double[] GetVoltages()
        {
            // A two-dimensional array enumerates row by row, so even positions are column 0 and
            // odd ones column 1; before a curve exists Plots is null and Cast throws
            // ArgumentNullException.
            return Plots.Cast<double>().Where((x, i) => i % 2 == 0).ToArray();
        }

        /// <summary>
        /// Get the current points
        /// </summary>
        /// <returns></returns>
        public double[] GetCurrents()
        {
            return Plots.Cast<double>().Where((x, i) => i % 2 != 0).ToArray();
        }

        public double[,] GenIVCurve(int points)
        {
            // ratios[0] and ratios[1] are the voltage and current at the sampled power peak of the
            // normalized curve, and they depend only on FillFacor.
            double[] ratios = FindInitialAssumptionsMaxPowerPoint(FillFacor);

            ratioV = ratios[0];
            ratioI = ratios[1];
            // These go through the validating setters, so each raises a notification. Vmp and Imp
            // keep the rated values; their scaled values stay local, so a second call scales
            // from the same inputs.
            Imp = Pmp / Vmp;
            // Here Vmp/Voc = √FF·ratioV and Imp/Isc = √FF·ratioI; the scaling below multiplies Vmp
            // and Voc by the same factor and Imp and Isc by the same factor, so C1 and C2 depend
            // only on FillFacor.
            Voc = Vmp / (Math.Sqrt(FillFacor)) / ratioV;
            Isc = Imp / (Math.Sqrt(FillFacor)) / ratioI;

            // Irradiance must exceed 1 W/m²: below it ln G/ln 1000 is negative and the Voc setter
            // throws, and at exactly 1 the ratio is 0 and the current scaling divides by zero. At
            // 500 W/m² the ratio is about 0.900, so currents scale by 0.5/0.900 ≈ 0.556.
            double vmp = Vmp * (Math.Log(Irradiance, Math.E) / Math.Log(IrrRef, Math.E))
                * (1 + Beta / 100 * (Temperature - TcRef));
            Voc = Voc * (Math.Log(Irradiance, Math.E) / Math.Log(IrrRef, Math.E))
                * (1 + Beta / 100 * (Temperature - TcRef));

            double imp = Imp * (Irradiance / IrrRef) / (Math.Log(Irradiance, Math.E) / Math.Log(IrrRef, Math.E));
            Isc = Isc * (Irradiance / IrrRef) / (Math.Log(Irradiance, Math.E) / Math.Log(IrrRef, Math.E));

            // C1·exp(vmp/(C2·Voc)) equals 1 − imp/Isc, so the current at vmp comes out as imp +
            // C1·Isc.
            _c2 = (vmp / Voc - 1) / Math.Log(1 - imp / Isc, Math.E);
            NotifyPropertyChanged("C2");
            _c1 = (1 - imp / Isc) * Math.Exp(-vmp / (C2 * Voc));
            NotifyPropertyChanged("C1");

            _plots = new double[points, 2];

            // _iAtVMin is the current at the smallest positive voltage, which evaluates to Isc.
            double _vMin = double.Epsilon;
            double _iAtVMin = Isc * (1 - C1 * (Math.Exp(_vMin / (C2 * Voc)) - 1));
            _plots[0, 0] = 0;
            _plots[0, 1] = _iAtVMin;

            // points must be at least 1, since row 0 is written first; with 1 the loop is skipped
            // and the only row ends as (0, 0).
            for (int i = 1; i <= points - 1; i++)
            {
                _plots[i, 0] = Voc / (points - 1) * i;
                _plots[i, 1] = Isc * (1 - C1 * (Math.Exp(_plots[i, 0] / (C2 * Voc)) - 1));
            }

            // Length is points·2, so the index is points − 1 and the current in the last row, at
            // Voc, is forced to 0; with 100 points that is row 99.
            _plots[_plots.Length / 2 - 1, 1] = 0;

            NotifyPropertyChanged("Plots");

            return _plots;
        }

        /// <summary>
        /// Generate IV curve from Voc, Vmp, Isc and Imp.
        /// </summary>
        /// <param name="voc"></param>
        /// <param name="vmp"></param>
        /// <param name="isc"></param>
        /// <param name="imp"></param>
        /// <param name="irr"></param>
        /// <param name="tc"></param>
        /// <param name="beta"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static Sandia GenIVCurve3(double voc, double vmp, double isc, double imp, double irr, double tc, double beta, int number)
        {
            // Tech ends up Standard either way, and Beta is assigned after Tech so the caller's
            // beta replaces −0.38; a Temperature outside 50–85 makes its setter throw.
            var result = new Sandia() { Mode = Mode.Basic, Tech = SandiaTech.Standard, Voc = voc, Vmp = vmp, Isc = isc, Imp = imp, Irradiance = irr, Temperature = tc, Beta = beta };
            result.FastCalc(number);
            return result;
        }

        public static Sandia GenIVGurve2(double pmp, double vmp, double irr, double tc, SandiaTech tech, int number)
        {
            // Tech is assigned last, so for Standard, ThinFilm or HighEfficiency the values of
            // FillFacor and Beta come from UpdateParameters' table.
            var result = new Sandia() { Mode = Mode.advanced, Pmp = pmp, Vmp = vmp, Irradiance = irr, Temperature = tc, Tech = tech };
            result.GenIVCurve(number);
            return result;
        }

        /// <summary>
        /// Generate IV curve from Pmp, Vmp, fill factor and beta.
        /// </summary>
        /// <param name="pmp"></param>
        /// <param name="vmp"></param>
        /// <param name="irr"></param>
        /// <param name="tc"></param>
        /// <param name="ff"></param>
        /// <param name="beta"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static Sandia GenIVCurve(double pmp, double vmp, double irr, double tc, double ff, double beta, int number)
        {
            // Tech is never assigned, so ff and beta overwrite the constructor's defaults and must
            // lie within 0.3–0.95 and −2 to −0.05.
            var result = new Sandia() { Mode = Mode.advanced, Pmp = pmp, Vmp = vmp, Irradiance = irr, Temperature = tc, FillFacor = ff, Beta = beta };
            result.GenIVCurve(number);
            return result;
        }

        #region FastCalc

        /// <summary>
        /// Fast loop through for-loop
        /// </summary>
        protected internal void FastCalc(int number)
        {
            // Fitted at reference conditions; Imp must be below Isc, otherwise the log argument is
            // zero or negative.
            _c2 = (Vmp / Voc - 1) / Math.Log(1 - Imp / Isc, Math.E);
            NotifyPropertyChanged("C2");
            _c1 = (1 - Imp / Isc) * Math.Exp(-Vmp / (C2 * Voc));
            NotifyPropertyChanged("C1");

            _plots = new double[number, 2];

            _plots[0, 0] = 0;
            // Row 0 is set directly because vRef = 0 would make power/v equal 0/0; its current is
            // Isc without irradiance scaling.
            _plots[0, 1] = Isc;

            double v, power, vRef, iRef;

            // As in GenIVCurve, Irradiance must exceed 1 W/m²; at exactly 1 every v is 0 and
            // power/v divides by zero.
            for (int j = 1; j <= number - 1; j++)
            {
                vRef = Voc / (number - 1) * j;
                iRef = Isc * (1 - C1 * (Math.Exp(vRef / (C2 * Voc)) - 1));

                // Worked through, the stored current equals iRef·(G/1000)/(ln G/ln 1000), so at
                // 1000 W/m² currents are unscaled and temperature moves only the voltage.
                v = vRef * (Math.Log(Irradiance, Math.E) / Math.Log(IrrRef, Math.E)) *
                    (1 + Beta / 100 * (Temperature - TcRef));
                power = (vRef * iRef) * (Irradiance / IrrRef) * (1 + Beta / 100 * (Temperature - TcRef));

                _plots[j, 0] = v;
                _plots[j, 1] = power / v;
            }
            _plots[_plots.Length / 2 - 1, 1] = 0;

            NotifyPropertyChanged("Plots");
        }

        #endregion

        /// <summary>
        /// The normalized curve starts at 1/√ff at v = 0 and uses ratioA = (√ff − 1)/ln(1 − √ff);
        /// for ff 0.68, √ff ≈ 0.8246 and ratioA ≈ 0.1007, and the search covers v from 0 to about
        /// 1.2127.
        /// </summary>
        double[] FindInitialAssumptionsMaxPowerPoint(double fillFactor)
        {
            double _vmp_vmp = 1;
            double _vmp_imp = 1;
            double _isc_imp = 1;
            double ratioV_K = _vmp_imp / _vmp_vmp;
            double ratioI_K = _isc_imp / Math.Sqrt(fillFactor);
            double ratioOW = ratioV_K / Math.Sqrt(fillFactor);
            double ratioA = (_isc_imp / ratioI_K - 1) / Math.Log(1 - ratioV_K / ratioOW, Math.E);
            //解决c1
            double ratioC1 = (1 - ratioV_K / ratioOW) * Math.Exp(-_isc_imp / (ratioA * ratioI_K));

            var _points = new List<Tuple<double, double, double>>();

            double intervalEnd = ratioI_K;
            double intervalBeg = 0.0;
            double v;
            double i;
            int index;
            Random r = new Random();
            int number;
            int convergence = 0;

            // Each pass samples a random count of 5 to 255 evenly spaced voltages across the
            // interval, keeps the first sample with the largest v·i and narrows to its neighbours,
            // which at least halves the width. The loop stops once both ends agree to 15 decimals,
            // or to 13 after 20 passes, and the random count can change the last digits between
            // calls.
            while (true)
            {
                number = r.Next(5, 256);
                for (int a = 0; a < number; a++)
                {
                    v = (intervalEnd - intervalBeg) / (number - 1) * a + intervalBeg;
                    i = ratioOW * (1 - ratioC1 * (Math.Exp(v / (ratioA * ratioI_K)) - 1));
                    _points.Add(new Tuple<double, double, double>(v, i, v * i));
                }

                index = _points.FindIndex(p => p.Item3 == _points.Max(q => q.Item3));
                if (convergence < 20)
                {
                    if (Math.Round(intervalBeg, 15) == Math.Round(intervalEnd, 15))
                        return new double[] { _points[index].Item1, _points[index].Item2 };
                }
                else
                {
                    if (Math.Round(intervalBeg, 13) == Math.Round(intervalEnd, 13))
                        return new double[] { _points[index].Item1, _points[index].Item2 };
                }

                // A peak at either end of the interval has only one neighbour, so the interval
                // becomes that single spacing.
                if (index == 0)
                {
                    intervalBeg = _points[index].Item1;
                    intervalEnd = _points[index + 1].Item1;
                }
                else if (index == _points.Count - 1)
                {
                    intervalBeg = _points[index - 1].Item1;
                    intervalEnd = _points[index].Item1;
                }
                else
                {
                    intervalBeg = _points[index - 1].Item1;
                    intervalEnd = _points[index + 1].Item1;
                }

                // The same list is reused across passes, so it is emptied before the narrowed
                // interval is sampled.
                _points.Clear();
                convergence++;
            }
        }
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Data Validation

        //Validate an entire object all at once
        void ValidateObject(Sandia obj)
        {
            // Checks all attributed properties at once and throws with the first error message.
            var validationContext = new ValidationContext(obj, serviceProvider: null, items: null);
            var results = new List<ValidationResult>();

            if (!Validator.TryValidateObject(obj, validationContext, results, true))
            {
                throw new InvalidOperationException(results.First().ErrorMessage);
            }
        }

        //Validate a single property component
        void ValidateProperty(object obj, string propertyName)
        {
            // Only the named property's attributes are checked; Mode has none, so its check always
            // passes.
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this, serviceProvider: null, items: null) { MemberName = propertyName };
            if (!Validator.TryValidateProperty(obj, context, results))
            {
                throw new InvalidOperationException(results.First().ErrorMessage);
            }
        }
        #endregion

        void UpdateParameters()
        {
            // Every value here lies within the FillFacor and Beta ranges; any other Tech value
            // leaves both unchanged.
            switch (_tech)
            {
                case SandiaTech.Standard:
                    _fillFactor = 0.68;
                    _beta = -0.38;
                    break;
                case SandiaTech.ThinFilm:
                    _fillFactor = 0.55;
                    _beta = -0.25;
                    break;
                case SandiaTech.HighEfficiency:
                    _fillFactor = 0.8;
                    _beta = -0.5;
                    break;
                default:
                    break;
            }
        }
    }
}
