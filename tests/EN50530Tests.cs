/*
 * Checks the EN50530 curve generator for a 250 W, 30 V module. It covers the end points and peak
 * of the curve, the effect of technology and irradiance, the change notifications, and the range
 * limit on irradiance. An assertion with a third argument rounds to that many decimal places
 * before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace telriVik.SAS.Tests
{
    public class EN50530Tests
    {
        [Fact]
        public void GenIVCurve_RunsFromIscToVocThroughRatedPower()
        {
            var module = new EN50530 { Pmp = 250, Vmp = 30, Irradiance = 1000 };
            var raised = new List<string>();
            // Records every PropertyChanged name so the test can confirm that generating the curve
            // announces Voc, Isc and Plots.
            module.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            double[,] plots = module.GenIVCurve(11);

            Assert.Equal(11, plots.GetLength(0));
            Assert.Equal(0, plots[0, 0]);
            // 9.2593 A is Imp = 250 / 30 = 8.333 A divided by 0.9.
            Assert.Equal(9.2593, plots[0, 1], 3);
            Assert.Equal(37.468, plots[10, 0], 3);
            Assert.Equal(0, plots[10, 1], 3);
            Assert.Equal(250, Curves.MaxPower(plots), 0);
            Assert.Equal(30, plots[8, 0], 0);
            Assert.Contains("Voc", raised);
            Assert.Contains("Isc", raised);
            Assert.Contains("Plots", raised);
        }

        [Fact]
        public void GenIVCurve_FollowsTechAndIrradiance()
        {
            var thin = new EN50530 { Pmp = 250, Vmp = 30, Irradiance = 1000, Tech = EN50530Tech.ThinFilm };
            double[,] plots = thin.GenIVCurve(11);
            // 10.417 A is 8.333 A divided by 0.8, where the first test's module, which leaves Tech
            // unset, gives 8.333 / 0.9.
            Assert.Equal(10.417, plots[0, 1], 3);
            Assert.Equal(41.53, plots[10, 0], 2);

            var dark = new EN50530 { Pmp = 250, Vmp = 30, Irradiance = 0 };
            // Cast flattens the 5×2 array, so every voltage and every current must be zero at zero
            // irradiance.
            Assert.All(dark.GenIVCurve(5).Cast<double>(), value => Assert.Equal(0, value));
        }

        [Fact]
        public void Irradiance_OutOfRange_Throws()
        {
            var module = new EN50530();
            var error = Assert.Throws<InvalidOperationException>(() => module.Irradiance = 1200);
            Assert.Equal("Value for Irradiance must be between 0 and 1000.", error.Message);
        }
    }
}
