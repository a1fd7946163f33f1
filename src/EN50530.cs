/*
 * Models a PV module's current–voltage curve from its rated Pmp and Vmp, the irradiance and one of
 * two technologies. Setting Tech loads fixed fill-factor and correction coefficients, which
 * Calc_VOC and Calc_ISC combine with the ratings and irradiance into open-circuit voltage and
 * short-circuit current. GenIVCurve recomputes both, samples an exponential curve from 0 V to Voc
 * into Plots and raises PropertyChanged for the values it recomputes.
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
    public class EN50530 : INotifyPropertyChanged
    {
        double _pmp;
        double _vmp;
        double _irradiance;
        EN50530Tech _tech;

        double _voc_stc;
        double _impp_stc; // Ideal maximum power point current
        double _isc_stc;  // Short-circuit current for the PV
        double _voc;      // Theoretical max voltage for the PV
        double _isc;      // Short-circuit current for the PV

        double _ffu;

        double _ffi;

        double _cg;
        double _cv; // Correction factor for log(G, c)
        double _cr;
        double _Vl2h;
        double _alpha;
        double _beta;

        double[,] _plots;

        /// <summary>
        /// Nothing in this class reassigns _ptv, so with _Tstc also 25 both temperature factors are
        /// 1, and _alpha and _beta leave the results unchanged.
        /// </summary>
        double _ptv = 25; // [°C]

        readonly double _Tstc = 25; //25°C
        readonly double _Gstc = 1000; //W/m²


        /// <summary>
        /// Model from European Standard EN 50530 2010.
        /// </summary>
        public EN50530()
        {
            // If the default Tech value is neither cSi nor ThinFilm, every coefficient stays 0
            // until Tech is set.
            UpdateParameters(_tech);
        }

        [Range(1, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Pmp
        {
            get { return _pmp; }
            set
            {
                if (_pmp != value)
                {
                    // Validated before it is stored, so a rejected value leaves the field as it was.
                    ValidateProperty(value, "Pmp");
                    _pmp = value;
                    NotifyPropertyChanged("Pmp");
                }
            }
        }

        [Range(1, double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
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

        public EN50530Tech Tech
        {
            get { return _tech; }
            set
            {
                // There is no equality check here, so reassigning the same technology still
                // reloads the coefficients and raises Tech.
                _tech = value;
                UpdateParameters(_tech);
                NotifyPropertyChanged("Tech");
            }
        }

        public double Voc
        {
            get
            {
                // Each read recomputes Voc from the current Vmp, Irradiance and coefficients and
                // raises a Voc notification.
                Calc_VOC();
                return _voc;
            }
        }

        public double Isc
        {
            get
            {
                Calc_ISC();
                return _isc;
            }
        }

        public double Imp
        {
            // While Vmp is still 0 this is infinity, or NaN if Pmp is also 0.
            get { return _pmp / _vmp; }
        }

        public double[,] Plots
        {
            get { return _plots; }
        }

        public double[,] GenIVCurve(int number)
        {
            _plots = new double[number, 2];

            // At zero irradiance the log term makes Voc 0 and the exponent below would be 0/0, so
            // an all-zero curve is returned instead, with no Plots notification.
            if (_irradiance == 0)
            {
                for (int i = 0; i < number; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        _plots[i, j] = 0;
                    }
                }
                return _plots;
            }

            // Order matters: c_I reads _isc_stc, which Calc_ISC sets, and the loop reads _voc and
            // _isc.
            Calc_VOC();
            Calc_ISC();

            // exp(1/c)·c_I equals Isc, so the curve runs from Isc at 0 V down to c_I at Voc; for
            // cSi, c = −0.2/ln 0.1 ≈ 0.0869 and c_I = Isc_stc·10⁻⁵·G/1000.
            double c = (_ffu - 1) / Math.Log(1 - _ffi, Math.E);
            double c_I = _isc_stc * Math.Pow(1 - _ffi, 1 / (1 - _ffu)) * (_irradiance / _Gstc);


            for (int i = 0; i < number; i++)
            {
                // number must be at least 2; with 1 the step is 0/0 and the only voltage is NaN.
                _plots[i, 0] = _voc * i / (number - 1);
                _plots[i, 1] = _isc - c_I * (Math.Exp(_plots[i, 0] / (_voc * c)) - 1);
            }

            NotifyPropertyChanged("Plots");
            return _plots;
        }

        /// <summary>
        /// Throws InvalidOperationException carrying the first error message from the named
        /// property's attributes.
        /// </summary>
        void ValidateProperty(object obj, string propertyName)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this, serviceProvider: null, items: null) { MemberName = propertyName };
            if (!Validator.TryValidateProperty(obj, context, results))
            {
                throw new InvalidOperationException(results.First().ErrorMessage);
            }
        }

        void UpdateParameters(EN50530Tech tech)
        {
            if (tech == EN50530Tech.cSi)
            {
                _ffu = 0.8;
                _ffi = 0.9;
                _cg = 0.002514;
                _cv = 0.08593;
                _cr = 0.0001088;
                _Vl2h = 0.95;
                _alpha = 0.04;
                _beta = -0.4;
            }
            else if (tech == EN50530Tech.ThinFilm)
            {
                _ffu = 0.72;
                _ffi = 0.8;
                _cg = 0.001252;
                _cv = 0.08419;
                _cr = 0.0001476;
                _Vl2h = 0.98;
                _alpha = 0.002;
                _beta = -0.2;
            }
            else
            {
                // Other technology values keep the previous coefficients.
                return;
            }
        }

        void Calc_VOC()
        {
            // Example for cSi with Vmp 30 V at 1000 W/m²: Voc_stc = 30/0.8 = 37.5 and the log term
            // ln(1000/0.002514 + 1)·0.08593 − 0.1088 ≈ 0.999, so Voc ≈ 37.47 V.
            _voc_stc = _vmp / _ffu;
            _voc = _voc_stc * (1 + _beta * (_ptv - _Tstc)) *
                    (Math.Log(_irradiance / _cg + 1, Math.E) * _cv - _cr * _irradiance);
            NotifyPropertyChanged("Voc");
        }

        void Calc_ISC()
        {
            // Example for cSi with Pmp 250 W and Vmp 30 V: Impp_stc ≈ 8.33 A and Isc_stc ≈ 9.26 A,
            // and at 500 W/m² Isc ≈ 4.63 A, linear in irradiance.
            _impp_stc = _pmp / _vmp;
            _isc_stc = _impp_stc / _ffi;
            _isc = _isc_stc * (_irradiance / _Gstc) * (1 + _alpha * (_ptv - _Tstc));
            NotifyPropertyChanged("Isc");
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
