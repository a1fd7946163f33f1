using System.Linq;

namespace telriVik.SAS
{
    public class ShadowCurve
    {
        public ShadowCurve() { }

        public ShadowCurve(double irr)
        {
            Irradiance = irr;
        }

        public double Irradiance { get; }

        /// <summary>
        /// V open circuit
        /// </summary>
        public double Voc { get; set; }

        /// <summary>
        /// V maximum power point
        /// </summary>
        public double Vmp { get; set; }

        /// <summary>
        /// I short circuit
        /// </summary>
        public double Isc { get; set; }

        /// <summary>
        /// I maximum power point
        /// </summary>
        public double Imp { get; set; }

        /// <summary>
        /// Массив значений графика
        /// </summary>
        public double[,] Plots { get; set; }


        /// <summary>
        /// Cast flattens the 2-D array row by row, so even positions are voltages and odd positions
        /// are currents.
        /// </summary>
        public double[] Voltages => Plots.Cast<double>().Where((x, i) => (i % 2) == 0).ToArray();

        public double[] Currents => Plots.Cast<double>().Where((x, i) => (i % 2) != 0).ToArray();

        /// <summary>
        /// Adds the other curve's currents to this curve's currents, point by point. Both curves need
        /// at least as many rows as this one.
        /// </summary>
        public void Parallel(ShadowCurve curve)
        {
            Isc += curve.Isc;
            Imp += curve.Imp;
            for (int i = 0; i < Plots.Length / 2; i++)
            {
                Plots[i, 1] += curve.Plots[i, 1];
            }
        }

        /// <summary>
        /// points must hold at least as many values as Plots has rows.
        /// </summary>
        public void Parallel(double imp, double isc, double[] points)
        {
            Isc += isc;
            Imp += imp;
            for (int i = 0; i < Plots.Length / 2; i++)
            {
                Plots[i, 1] += points[i];
            }
        }

        /// <summary>
        /// Adds the other curve's voltages to this curve's voltages, point by point, with no
        /// interpolation.
        /// </summary>
        public void Serial(ShadowCurve curve)
        {
            Voc += curve.Voc;
            Vmp += curve.Vmp;
            for (int i = 0; i < Plots.Length / 2; i++)
            {
                Plots[i, 0] += curve.Plots[i, 0];
            }
        }

        public void Serial(double vmp, double voc, double[] points)
        {
            Voc += voc;
            Vmp += vmp;
            for (int i = 0; i < Plots.Length / 2; i++)
            {
                Plots[i, 0] += points[i];
            }
        }
    }
}
