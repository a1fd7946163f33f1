/*
 * Piecewise-linear interpolation whose segment slopes are computed once in the constructor and
 * reused for every query array.
 */
namespace telriVik.SAS
{
    class LinearInterpolation2
    {
        private double[] _x;
        private double[] _y;
        private double[] _slopes;
        private double[] _xs;
        private double[] _ys;

        public LinearInterpolation2(double[] x, double[] y)
        {
            _x = x;
            _y = y;
            _slopes = new double[_x.Length - 1];
            for (int i = 0; i < _x.Length - 1; i++)
            {
                _slopes[i] = (_y[i + 1] - _y[i]) / (_x[i + 1] - _x[i]);
            }
        }
        public double[] Interpolate(double[] xs)
        {
            _xs = xs;
            _ys = new double[_xs.Length];
            for (int i = 0; i < _xs.Length; i++)
            {
                // Each query scans segments from the left and takes the first one that contains
                // it, so a value on a shared knot uses the left segment. Example: x {0, 2, 4}, y
                // {0, 4, 0}, query 3 gives 4 + 1 × (−2) = 2.
                for (int j = 0; j < _x.Length - 1; j++)
                {
                    // A value outside [x0, xLast] stays 0 in the result.
                    if (_xs[i] >= _x[j] && _xs[i] <= _x[j + 1])
                    {
                        _ys[i] = _y[j] + (_xs[i] - _x[j]) * _slopes[j];
                        break;
                    }
                }
            }
            return _ys;
        }
    }
}
