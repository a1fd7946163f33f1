/*
 * Checks the static Sandia curve builders that start from a fill factor, from technology defaults,
 * and from Voc, Vmp, Isc and Imp. It covers the power each curve reaches, the voltage and current
 * accessors, and the 50 to 85 range on Temperature.
 */
using System;
using Xunit;

namespace telriVik.SAS.Tests
{
    public class SandiaTests
    {
        [Fact]
        public void GenIVCurve_FromFillFactor_ReachesRatedPower()
        {
            var sandia = Sandia.GenIVCurve(250, 30, 1000, 50, 0.75, -0.4, 101);

            Assert.Equal(101, sandia.Plots.GetLength(0));
            // The last row is the open-circuit end, where the current is exactly zero.
            Assert.Equal(0, sandia.Plots[100, 1]);
            Assert.Equal(250, Curves.MaxPower(sandia.Plots), 0);
        }

        [Fact]
        public void GenIVGurve2_TakesTechDefaultsAndScalesPower()
        {
            var sandia = Sandia.GenIVGurve2(250, 30, 800, 60, SandiaTech.HighEfficiency, 101);

            // The HighEfficiency technology supplies a fill factor of 0.8 and a beta of −0.5.
            Assert.Equal(0.8, sandia.FillFacor);
            Assert.Equal(-0.5, sandia.Beta);
            // 800/1000 irradiance and 1 − 0.005·(60 − 50) temperature factor.
            Assert.Equal(250 * 0.8 * 0.95, Curves.MaxPower(sandia.Plots), 0);

            // A second curve on the same instance scales from the same rated Vmp.
            double voc = sandia.Plots[100, 0];
            sandia.GenIVCurve(101);
            // Matching to three decimals shows that regenerating does not apply the irradiance and
            // temperature factors a second time.
            Assert.Equal(voc, sandia.Plots[100, 0], 3);
        }

        [Fact]
        public void GenIVCurve3_RunsFromIscToVoc()
        {
            var sandia = Sandia.GenIVCurve3(37.5, 30, 9.0, 8.33, 1000, 50, -0.38, 101);

            // Row 0 is the short-circuit point at exactly the given 9 A, and the last row reaches
            // the given 37.5 V.
            Assert.Equal(0, sandia.Plots[0, 0]);
            Assert.Equal(9, sandia.Plots[0, 1]);
            Assert.Equal(37.5, sandia.Plots[100, 0], 9);
            Assert.Equal(0, sandia.Plots[100, 1]);
            Assert.Equal(101, sandia.GetVoltages().Length);
            Assert.Equal(101, sandia.GetCurrents().Length);
            // GetCurrents returns column 1 of Plots row for row, checked here at the middle row.
            Assert.Equal(sandia.Plots[50, 1], sandia.GetCurrents()[50]);
        }

        [Fact]
        public void Temperature_OutOfRange_Throws()
        {
            var sandia = new Sandia();
            var error = Assert.Throws<InvalidOperationException>(() => sandia.Temperature = 40);
            Assert.Equal("Value for Temperature must be between 50 and 85.", error.Message);
        }
    }
}
