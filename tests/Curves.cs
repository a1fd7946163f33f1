namespace telriVik.SAS.Tests
{
    static class Curves
    {
        /// <summary>
        /// Largest V·I over the rows of a curve.
        /// </summary>
        public static double MaxPower(double[,] plots)
        {
            double max = 0;
            for (int i = 0; i < plots.GetLength(0); i++)
            {
                if (plots[i, 0] * plots[i, 1] > max)
                    max = plots[i, 0] * plots[i, 1];
            }
            return max;
        }
    }
}
