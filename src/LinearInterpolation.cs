/*
 * Piecewise-linear lookup of y for a given x over paired sample arrays. The base class checks the
 * pairs and exposes them. The sealed subclass rejects invalid input at construction. It answers a
 * query by finding the first sample at or above the point and blending with the sample before it,
 * and returns null when the point lies above every sample.
 */
using System;
using System.Linq;

namespace telriVik.SAS
{
    interface IInterpolate
    {
        double? Interpolate(double p);
    }

    abstract class Interpolation : IInterpolate
    {
        private double[] x;
        private double[] y;

        /// <summary>
        /// Stores the arrays only when their lengths match, there are at least two points and all x
        /// values differ; otherwise X and Y stay null.
        /// </summary>
        public Interpolation(double[] _x, double[] _y) 
        {
            int len = _x.Length;
            if (len == _y.Length && len > 1 && _x.Distinct().Count() == len)
            {
                x = _x;
                y = _y;
            }
        }

        /// <summary>
        /// Same checks, and with checkSorted the x values must also already be in ascending order.
        /// </summary>
        public Interpolation(double[] _x, double[] _y, bool checkSorted = true)
        {
            int len = _x.Length;
            if (checkSorted)
            {
                if (len == _y.Length
                  && len > 1
                  && (_x.Distinct().Count() == len)
                  && _x.SortedList().SequenceEqual(_x.ToList())
                  )
                {
                    x = _x;
                    y = _y;
                }
            }
            else
            {
                if (len == _y.Length
                  && len > 1
                  && (_x.Distinct().Count() == len)
                  )
                {
                    x = _x;
                    y = _y;
                }
            }
        }

        public double[] X { get { return x; } }

        public double[] Y { get { return y; } }

        public abstract double? Interpolate(double p);
    }

    sealed class LinearInterpolation : Interpolation
    {
        private Boolean baseset;
        private int len;
        private System.Collections.Generic.List<double> lX;

        /// <summary>
        /// base(_x, _y) binds to the two-argument constructor, so sorted order is not checked here.
        /// </summary>
        public LinearInterpolation(double[] _x, double[] _y)
            : base(_x, _y)
        {
            // When base validation fails, X is null and len is 0, so the check below throws.
            len = X == null ? 0 : X.Length;

            if (len > 1)
            {
                baseset = true;
                lX = X.ToList();
            }
            else
            {
                throw new Exception("Ensure x and y are the same length and have at least 2 elements. All x values must be unique.");
            }
        }



        public override double? Interpolate(double p)
        {
            if (!baseset)
                return null;

            double X1;
            try
            {
                // First throws when no sample is at or above p, and that case is reported as null.
                X1 = X.First(s => s >= p);
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            int indx = lX.IndexOf(X1);
            if (indx == -1)
            {
                return null;
            }
            else
            {
                // A p equal to the last sample returns its y; a p at or below the first sample
                // returns Y[0] unchanged.
                if (indx == (len - 1) && X[indx] == p)
                    return Y[len - 1];
                
                else if (indx == 0)
                    return Y[0];
            }
            // Example: X {0, 10}, Y {0, 100}, p 4 gives indx 1, range 10, weights 0.6 and 0.4,
            // result 40.
            double range = X[indx] - X[indx - 1];
            double part1, part2;
            part1 = (X[indx] - p) / range;
            part2 = (p - X[indx - 1]) / range;
            return Y[indx - 1] * part1 + Y[indx] * part2;
        }
    }
}
