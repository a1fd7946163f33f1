using System;
using telriVik.SAS;

namespace telriVik.SAS.Example
{
    /// <summary>
    /// Builds three I-V curves for a 250 W / 30 V module and prints Voc, Isc and the
    /// maximum-power point found on each curve.
    /// </summary>
    class Program
    {
        static void Main()
        {
            var en = new EN50530 { Pmp = 250, Vmp = 30, Irradiance = 1000 };
            Print("EN50530", en.Voc, en.Isc, en.GenIVCurve(101));

            var sandia = Sandia.GenIVCurve(250, 30, 1000, 50, 0.75, -0.4, 101);
            Print("Sandia", sandia.Voc, sandia.Isc, sandia.Plots);

            // Two rows of three modules in series; one module of the first row gets half the light.
            var model = new ShadowModel { Vmp = 30, Imp = 250.0 / 30, Voc = en.Voc, Isc = en.Isc, Beta = -0.4, Tc = 25 };
            var shaded = model.GenShadowCurve(new double[,] { { 1000, 1000, 500 }, { 1000, 1000, 1000 } });
            Print("Shaded 2x3", shaded.Voc, shaded.Isc, shaded.Plots);
        }

        static void Print(string name, double voc, double isc, double[,] plots)
        {
            int best = 0;
            for (int i = 1; i < plots.GetLength(0); i++)
            {
                if (plots[i, 0] * plots[i, 1] > plots[best, 0] * plots[best, 1])
                    best = i;
            }
            Console.WriteLine("{0}: Voc {1:F2} V, Isc {2:F2} A, Pmp {3:F1} W at {4:F2} V, {5:F2} A",
                name, voc, isc, plots[best, 0] * plots[best, 1], plots[best, 0], plots[best, 1]);
        }
    }
}
