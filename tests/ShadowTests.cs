/*
 * Checks ShadowModel, which turns a grid of irradiances into one 512-row curve. Each grid row is a
 * series string, and the rows are joined in parallel. The tests also cover Parallel and Serial on
 * single curves, and the exceptions thrown for bad parameters or an empty grid.
 */
using System;
using Xunit;

namespace telriVik.SAS.Tests
{
    public class ShadowTests
    {
        /// <summary>
        /// A fresh model on each call keeps the changes made in the rejection test from leaking
        /// into other cases.
        /// </summary>
        static ShadowModel Model()
        {
            return new ShadowModel { Vmp = 30, Imp = 8.33, Voc = 37.5, Isc = 9, Beta = -0.4, Tc = 25 };
        }

        [Fact]
        public void GenShadowCurve_JoinsRowsInParallelAndModulesInSeries()
        {
            var curve = Model().GenShadowCurve(new double[,] { { 1000, 1000, 500 }, { 1000, 1000, 1000 } });

            Assert.Equal(512, curve.Plots.GetLength(0));
            // Three modules in series give 3 × 37.5 = 112.5 V, and two rows in parallel give 2 × 9
            // = 18 A, even with one module at 500.
            Assert.Equal(112.5, curve.Voc, 9);
            Assert.Equal(18, curve.Isc, 9);
            Assert.Equal(18, curve.Plots[0, 1], 9);
            Assert.Equal(112.5, curve.Plots[511, 0], 9);

            // Modules at 1 W/m² or below give no power and leave the others' curve as it is.
            var dark = Model().GenShadowCurve(new double[,] { { 1000, 0 }, { 0.5, 0.5 } });
            // Only the single module at 1000 is lit, so the result equals one module: 37.5 V and 9
            // A.
            Assert.Equal(37.5, dark.Voc, 9);
            Assert.Equal(9, dark.Plots[0, 1], 9);
            Assert.Equal(37.5, dark.Plots[511, 0], 9);
        }

        [Fact]
        public void ParallelAddsCurrentsAndSerialAddsVoltages()
        {
            var grid = new double[,] { { 1000 } };
            var other = Model().GenShadowCurve(grid);

            var parallel = Model().GenShadowCurve(grid);
            parallel.Parallel(other);
            Assert.Equal(18, parallel.Isc, 9);
            Assert.Equal(18, parallel.Plots[0, 1], 9);
            // Adding the currents still leaves zero current at the open-circuit end.
            Assert.Equal(0, parallel.Plots[511, 1]);

            var serial = Model().GenShadowCurve(grid);
            serial.Serial(other);
            Assert.Equal(75, serial.Voc, 9);
            Assert.Equal(0, serial.Plots[0, 0]);
            Assert.Equal(75, serial.Plots[511, 0], 9);
        }

        [Fact]
        public void GenShadowCurve_RejectsBadInput()
        {
            var grid = new double[,] { { 1000 } };

            var noBeta = Model();
            noBeta.Beta = 0;
            var error = Assert.Throws<InvalidOperationException>(() => noBeta.GenShadowCurve(grid));
            Assert.Equal("Value for Beta must be between -2 and -0.05.", error.Message);

            var vmpAboveVoc = Model();
            vmpAboveVoc.Vmp = 40;
            // Assert.Throws matches the exact type, so the Vmp-above-Voc failure must be a plain
            // Exception and not an InvalidOperationException.
            Assert.Throws<Exception>(() => vmpAboveVoc.GenShadowCurve(grid));

            Assert.Throws<InvalidOperationException>(() => Model().GenShadowCurve(new double[0, 0]));
        }
    }
}
