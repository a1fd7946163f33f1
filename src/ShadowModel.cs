/*
 * Builds the current–voltage curve of a rectangular grid of modules from the irradiance of each
 * module. After the module ratings and conditions pass validation, one 512-point base curve is
 * generated per distinct irradiance, scaled from the reference ratings. Within a grid row, modules
 * are joined in series: equal irradiances are stacked by multiplying voltages, and unequal groups
 * are added by interpolating voltage at shared currents. Rows are then joined in parallel by
 * interpolating current at shared voltages, and the summed curve is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;

namespace telriVik.SAS
{
    public class ShadowModel
    {
        /// <summary>
        /// Reference irradiance and cell temperature at which the ratings apply; curves are scaled
        /// relative to these.
        /// </summary>
        private readonly double IrrRef = 1000.0;
        private readonly double TcRef = 25.0;

        /// <summary>
        /// Holds the grid passed to the latest GenShadowCurve call.
        /// </summary>
        private double[,] pvArray;

        /// <summary>
        /// These Range limits take effect only through ValidateAllProperties, which runs at the
        /// start of each GenShadowCurve call.
        /// </summary>
        [Range(0.0, Double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Vmp { get; set; }
        [Range(0.0, Double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Imp { get; set; }
        [Range(0.0, Double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Voc { get; set; }
        [Range(0.0, Double.MaxValue, ErrorMessage = "Value for {0} must be a positive number.")]
        public double Isc { get; set; }

        [Range(0, 1000, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double Irradiance { get; set; } = 1000;
        [Range(25, 85, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double Tc { get; set; } = 25;
        /// <summary>
        /// Beta is a percent-per-degree voltage factor: with Beta −0.3 and Tc 45, voltages scale by
        /// 1 − 0.003 × 20 = 0.94.
        /// </summary>
        [Range(-2.0, -0.05, ErrorMessage = "Value for {0} must be between {1} and {2}.")]
        public double Beta { get; set; }

        public ShadowCurve GenShadowCurve(double[,] array)
        {
            // Validation runs before any curve work, so bad settings throw before pvArray is
            // touched.
            ValidateAllProperties();
            
            if (array == null || array.Length < 1)
                throw new InvalidOperationException(nameof(array));

            pvArray = array;
            // Columns are modules combined in series within a row; rows are combined in parallel
            // further down.
            int columns = pvArray.GetUpperBound(1) - pvArray.GetLowerBound(1) + 1;
            int rows = pvArray.GetUpperBound(0) - pvArray.GetLowerBound(0) + 1;
            ShadowCurve pvArrayModule = null;
            ShadowCurve groupCurve = new ShadowCurve();
            ShadowCurve res = null;

            //циклом формируем кривую в 512 точек для каждого различного значения облучения в исходном массиве
            List<ShadowCurve> _baseCurves = new List<ShadowCurve>();
            // One base curve is built per distinct irradiance value.
            foreach (var irr in array.Cast<double>().Distinct().ToArray())
            {
                // Distinct keeps each irradiance once, so the Single lookup below finds exactly
                // one match for any grid value.
                _baseCurves.Add(GenCurve(irr));
            }

            for (int i = 0; i < rows; i++)
            {
                double[] rowIrradiances = new double[columns];
                // BlockCopy counts bytes over the row-major storage: in a grid with 4 columns, row
                // 2 starts at byte 2 × 4 × 8 = 64.
                Buffer.BlockCopy(array, i * columns * sizeof(double), rowIrradiances, 0, columns * sizeof(double)); //формируем массив их строки массива исходных данных

                // Equal irradiances in the row are counted together, highest first; row {800, 500,
                // 800} yields (800, 2) then (500, 1).
                foreach (var group in rowIrradiances
                    .GroupBy(irr => irr)
                    .OrderByDescending(irrGroup => irrGroup.Key) 
                    .Select(irrGroup => new { Irr = irrGroup.Key, Number = irrGroup.Count() }))
                {
                    ShadowCurve baseCurve = _baseCurves.Single(c => c.Irradiance == group.Irr);
                    // The plots are cloned so that scaling this group never alters the shared base
                    // curve.
                    groupCurve = new ShadowCurve(group.Irr)
                    {
                        Isc = baseCurve.Isc,
                        Imp = baseCurve.Imp,
                        Plots = (double[,])baseCurve.Plots.Clone()
                    };

                    // Number is always at least 1. Identical modules in series add voltage at the
                    // same current, so voltages scale by the count: Voc 40 with 2 modules becomes
                    // 80.
                    if (group.Number == 1)
                    {
                        groupCurve.Voc = baseCurve.Voc;
                        groupCurve.Vmp = baseCurve.Vmp;
                    }
                    else if (group.Number > 1)
                    {
                        //если модулей массиве 2 и более
                        groupCurve.Voc = baseCurve.Voc * group.Number;
                        groupCurve.Vmp = baseCurve.Vmp * group.Number;

                        for (int j = 0; j < groupCurve.Plots.Length / 2; j++)
                        {
                            groupCurve.Plots[j, 0] = baseCurve.Plots[j, 0] * group.Number;
                        }
                    }

                    // The first group of a row starts the running series curve for that row as an
                    // independent copy.
                    if (res == null)
                        res = new ShadowCurve(groupCurve.Irradiance)
                        {
                            Voc = groupCurve.Voc,
                            Vmp = groupCurve.Vmp,
                            Isc = groupCurve.Isc,
                            Imp = groupCurve.Imp,
                            Plots = (double[,])groupCurve.Plots.Clone()
                        };
                    else
                    {
                        //группируем по серии и интерполируем
                        if (res.Plots[0, 1] < groupCurve.Plots[0, 1]) //если цикл начинается с Iscmin - то группа должна начинаться с Iscmax, делаем проверку
                        {
                            // Swap so that res is the curve with the larger current at zero volts;
                            // the current grid of res is the one kept.
                            ShadowCurve tmp = res;
                            res = new ShadowCurve(groupCurve.Irradiance)
                            {
                                Voc = groupCurve.Voc,
                                Vmp = groupCurve.Vmp,
                                Isc = groupCurve.Isc,
                                Imp = groupCurve.Imp,
                                Plots = (double[,])groupCurve.Plots.Clone()
                            };
                            groupCurve = new ShadowCurve(tmp.Irradiance)
                            { Voc = tmp.Voc, Vmp = tmp.Vmp, Isc = tmp.Isc, Imp = tmp.Imp, Plots = (double[,])tmp.Plots.Clone() };

                        }
                        // Curve currents fall as voltage rises, so both arrays are reversed to
                        // give the helper ascending x, and the group's voltage is read at each res
                        // current. A current outside the group's range, including its top value,
                        // adds 0 volts. The result is reversed back to match the row order of res.
                        double[] plotsYres = LinearInterpolation(
                            groupCurve.Currents.Reverse().ToArray(), 
                            groupCurve.Voltages.Reverse().ToArray(), 
                            res.Currents.Reverse().ToArray());

                        // In series the characteristic voltages add, while the currents of res are
                        // kept.
                        res.Voc += groupCurve.Voc;
                        res.Vmp += groupCurve.Vmp;

                        for (int j = 0; j < res.Plots.Length / 2; j++)
                        {
                            res.Plots[j, 0] += plotsYres.Reverse().ToArray()[j];
                        }
                    }
                }

                // The series curve of the first row starts the array result as a copy.
                if (pvArrayModule == null)
                    pvArrayModule = new ShadowCurve(res.Irradiance)
                    {
                        Voc = res.Voc,
                        Vmp = res.Vmp,
                        Isc = res.Isc,
                        Imp = res.Imp,
                        Plots = (double[,])res.Plots.Clone()
                    };
                else
                {
                    // Row 511 is the last point, at open circuit; the curve reaching the higher
                    // voltage becomes the base so that its voltage grid is kept.
                    if (pvArrayModule.Plots[511, 0] < res.Plots[511, 0])
                    {
                        ShadowCurve tmp = pvArrayModule;
                        pvArrayModule = new ShadowCurve(res.Irradiance)
                        {
                            Voc = res.Voc,
                            Vmp = res.Vmp,
                            Isc = res.Isc,
                            Imp = res.Imp,
                            Plots = (double[,])res.Plots.Clone()
                        };
                        res = new ShadowCurve(tmp.Irradiance)
                        {
                            Voc = tmp.Voc,
                            Vmp = tmp.Vmp,
                            Isc = tmp.Isc,
                            Imp = tmp.Imp,
                            Plots = (double[,])tmp.Plots.Clone()
                        };
                    }

                    // Voltages already ascend, so no reversal is needed; the other row's current
                    // is read at each base voltage, and voltages outside its range add 0 amps.
                    double[] plotsYpvArrayModule = LinearInterpolation(
                        res.Voltages, 
                        res.Currents, 
                        pvArrayModule.Voltages);
                    // Rows in parallel add current at the same voltage.
                    pvArrayModule.Isc += res.Isc;
                    pvArrayModule.Imp += res.Imp;
                    for (int j = 0; j < pvArrayModule.Plots.Length / 2; j++)
                    {
                        pvArrayModule.Plots[j, 1] += plotsYpvArrayModule[j];
                    }
                }

                // Clearing res makes the next row start a new series curve.
                res = null;
            }
            return pvArrayModule;
        }

        /// <summary>
        /// All Range attributes are checked and the message of the first failure is thrown. The
        /// ordering checks also keep the logarithm in the curve constants defined, since Imp below
        /// Isc keeps 1 − Imp/Isc positive.
        /// </summary>
        private void ValidateAllProperties()
        {
            ValidationContext context = new ValidationContext(this, serviceProvider: null, items: null);
            List<ValidationResult> results = new List<ValidationResult>();
            if(!Validator.TryValidateObject(this, context, results, true))
                    throw new InvalidOperationException(results.First().ErrorMessage);

            if (Vmp >= Voc)
                throw new Exception("Vmp must be less than Voc");
            if (Imp >= Isc)
                throw new Exception("Imp must be less than Isc");
        }

        /// <summary>
        /// Narrows in on the maximum-power point of the exponential curve defined by A1 and S1.
        /// Each round samples a random count of 5 to 255 evenly spaced voltages between Lower and
        /// Upper, picks the first sample with the highest power, and shrinks the bracket to that
        /// sample's neighbours. It returns voltage and current once the bounds agree to 10 decimals
        /// in the first five rounds, or to 8 decimals after that.
        /// </summary>
        private double[] FindInitialAssumptionsMaxPowerPoint(double _Voc, double _Vmp, double _Isc, double _Imp)
        {

            double A1 = ((_Vmp / _Voc) - 1) / Math.Log(1 - (_Imp / _Isc), Math.E);
            double S1 = (1 - (_Imp / _Isc)) * Math.Exp(-_Vmp / (A1 * _Voc));
            List<Tuple<double, double, double>> _points = new List<Tuple<double, double, double>>(); //Voltage, Amperage, Power

            //Мат алгоритм для поиска максимальной мощности
            double Upper = _Voc, Lower = 0, numberOfPoints;
            Random random = new Random();
            int indx, i = 0;
            double volts, currents;
            while (true)
            {
                numberOfPoints = random.Next(5, 256);
                for (int j = 0; j < numberOfPoints; j++)
                {
                    volts = ((Upper - Lower) / (numberOfPoints - 1)) * j + Lower;
                    currents = _Isc * (1 - (S1 * (Math.Exp(volts / (A1 * _Voc)) - 1)));
                    _points.Add(new Tuple<double, double, double>(volts, currents, volts * currents));
                }
                indx = _points.FindIndex(p => p.Item3 == _points.Max(q => q.Item3));

                if (i < 5)                    
                {
                    if (Math.Round(Lower, 10) == Math.Round(Upper, 10))
                        return new double[] { _points[indx].Item1, _points[indx].Item2 };
                }
                else 
                {
                    if (Math.Round(Lower, 8) == Math.Round(Upper, 8))
                        return new double[] { _points[indx].Item1, _points[indx].Item2 };
                }

                // At either end of the samples, the bracket becomes the end sample and its single
                // neighbour.
                if (indx == 0)
                {
                    Lower = _points[indx].Item1;
                    Upper = _points[indx + 1].Item1;
                }
                else if (indx == _points.Count - 1)
                {
                    Lower = _points[indx - 1].Item1;
                    Upper = _points[indx].Item1;
                }
                else
                {
                    Lower = _points[indx - 1].Item1;
                    Upper = _points[indx + 1].Item1;
                }
                _points.Clear();
                i++;
            }
        }

        /// <summary>
        /// Scales the reference ratings to the given irradiance and temperature, then samples the
        /// exponential model at 512 voltages. Example at 100 W/m² and 25 °C: ln 100 / ln 1000 =
        /// 2/3, so Voc 40 becomes 26.7 and Isc 10 becomes 10 × 0.1 / (2/3) = 1.5.
        /// </summary>
        private ShadowCurve GenCurve(double irradiance)
        {
            //для каждого значения облучения строим точки кривой в 512 значений напряжения от 0 до Voc

            //Формируем результирующий массив в размере [512][2], первый столбец напряжение, второй ток
            // At 1 W/m² or below the log scaling is zero or negative, so the module gives no power.
            if (irradiance <= 1)
                return new ShadowCurve(irradiance) { Plots = new double[512, 2] };
            ShadowCurve res = new ShadowCurve(irradiance)
            {
                Vmp = Vmp * (Math.Log(irradiance, Math.E) / Math.Log(IrrRef, Math.E)) * (1.0 + Beta / 100.0 * (Tc - TcRef)),
                Voc = Voc * (Math.Log(irradiance, Math.E) / Math.Log(IrrRef, Math.E)) * (1.0 + Beta / 100.0 * (Tc - TcRef)),
                Imp = Imp * (irradiance / IrrRef) / (Math.Log(irradiance, Math.E) / Math.Log(IrrRef, Math.E)),
                Isc = Isc * (irradiance / IrrRef) / (Math.Log(irradiance, Math.E) / Math.Log(IrrRef, Math.E)),
                Plots = new double[512, 2]
            };

            // A1_Mod and S1_Mod are recomputed from the scaled points, so each irradiance gets its
            // own curve shape.
            double A1_Mod = ((res.Vmp / res.Voc) - 1.0) / Math.Log(1.0 - (res.Imp / res.Isc), Math.E);
            double S1_Mod = (1.0 - (res.Imp / res.Isc)) * Math.Exp((-1.0 * res.Vmp) / (A1_Mod * res.Voc));
            // double.Epsilon makes the exponent effectively zero, so the first current is the
            // model value at zero volts, which is Isc.
            double Voltage_data = double.Epsilon;
            res.Plots[0, 1] = res.Isc * (1.0 - (S1_Mod * (Math.Exp(Voltage_data / (A1_Mod * res.Voc)) - 1.0)));
            res.Plots[0, 0] = 0.0;

            // Point i sits at Voc × i / 511, so point 511 is exactly Voc, where the current is
            // then set to 0.
            for (int i = 1; i <= res.Plots.Length / 2 - 1; i++)
            {
                res.Plots[i, 0] = (res.Voc / (res.Plots.Length / 2 - 1)) * i;
                res.Plots[i, 1] = res.Isc * (1.0 - (S1_Mod * (Math.Exp(res.Plots[i, 0] / (A1_Mod * res.Voc)) - 1.0)));
            }

            //дополняем нулем в конце
            res.Plots[res.Plots.Length / 2 - 1, 1] = 0.0;

            return res;
        }

        /// <summary>
        /// Returns 1024 evenly spaced voltages from 0 to the scaled Voc, using the same voltage
        /// scaling as GenCurve; with a scaled Voc of 10.23 the step is 0.01.
        /// </summary>
        private double[] GenVoltsForLinearInterpolation(double irradiance)
        {
            double voc = Voc * (Math.Log(irradiance, Math.E) / Math.Log(IrrRef, Math.E)) * (1 + (Beta / 100.0 * (Tc - TcRef)));

            //Формируем массив значений напряжений кривой
            double[] volts = new double[1024];

            volts[0] = 0.0;
            for (int j = 1; j <= volts.Length - 1; j++)
            {
                volts[j] = voc / (volts.Length - 1) * j;
            }

            return volts;
        }

        /// <summary>
        /// Finds the segment with x[i] ≤ xval &lt; x[i+1] and returns the linear value there, so x
        /// must ascend. Any xval below x[0] or at or above the last x, or x in descending order,
        /// gives 0. Example: x {0, 2}, y {10, 20}, xval 1 gives 15.
        /// </summary>
        private static double LinearInterpolation(double[] x, double[] y, double xval)
        {
            double yval = 0;
            for (int i = 0; i < x.Length - 1; i++)
            {
                if (xval >= x[i] && xval < x[i + 1])
                {
                    yval = y[i] + (xval - x[i]) * (y[i + 1] - y[i]) / (x[i + 1] - x[i]);
                }
            }
            return yval;
        }

        /// <summary>
        /// Applies the scalar lookup to each query value, keeping their order.
        /// </summary>
        private static double[] LinearInterpolation(double[] x, double[] y, double[] xvals)
        {
            double[] yvals = new double[xvals.Length];
            for (int i = 0; i < xvals.Length; i++)
            {
                yvals[i] = LinearInterpolation(x, y, xvals[i]);
            }
            return yvals;
        }
    }
}
