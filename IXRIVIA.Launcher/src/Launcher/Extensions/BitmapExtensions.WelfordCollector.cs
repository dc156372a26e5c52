namespace IXRIVIA.Launcher.Extensions
{
    internal static partial class BitmapExtensions
    {
        /// <summary>
        /// Welford's running mean and variance: one pass, no stored samples.
        /// </summary>
        internal class WelfordCollector
        {
            private long _count;
            private double _mean;
            private double _m2;

            public void Accumulate(double value)
            {
                _count++;
                var delta = value - _mean;
                _mean += delta / _count;
                _m2 += delta * (value - _mean);
            }

            /// <summary>
            /// The population variance of the values so far; 0 before the first.
            /// </summary>
            public double Variance => _count > 0 ? _m2 / _count : 0;
        }
    }
}
