using System;

namespace IXRIVIA.IPC.NamedPipes
{
    public class GeometricBackoffPolicy : IReconnectPolicy
    {
        private readonly int initialDelay;
        private readonly double multiplier;
        private readonly Tuple<int, int> jitter;
        private readonly int? maximumBackOff;
        private readonly int? maximumAttempts;
        private readonly Random random;
        /// <summary>
        /// Counts attempts since the last Reset; not synchronized, so concurrent callers can share
        /// or skip counts.
        /// </summary>
        private int reconnectAttempt;

        /// <summary>
        /// calculate the delay till a re-connection attempt based on geometric backoff with jitter
        /// https://en.wikipedia.org/wiki/Exponential_backoff 
        /// https://aws.amazon.com/blogs/architecture/exponential-backoff-and-jitter/
        /// </summary>
        /// <param name="initialDelay">the initial delay to wait before a re-connect attempt is made (milliseconds)</param>
        /// <param name="multiplier">the back factor to increase the delay required until another re-connect attempt is made</param>
        /// <param name="jitter">report 'jitter' to add to the calculated reconnect delay to avoid thundering herd</param>
        /// <param name="maximumBackOff">the maximum back off amount to apply (milliseconds)</param>
        /// <param name="maximumAttempts">the maximum amount of re-connect attempts, exception thrown if exceeded</param>
        public GeometricBackoffPolicy(int initialDelay = 1000, double multiplier = 1.5, Tuple<int, int> jitter = null, int? maximumBackOff = 30000, int? maximumAttempts = null)
        {
            this.initialDelay = initialDelay;
            this.multiplier = multiplier;
            this.jitter = jitter;
            this.maximumBackOff = maximumBackOff;
            this.maximumAttempts = maximumAttempts;

            random = new Random();
        }

        public TimeSpan GetReconnectDelay()
        {
            // Incremented before the limit check, so with maximumAttempts 3 the fourth call
            // throws.
            this.reconnectAttempt++;

            if (this.maximumAttempts.HasValue && this.reconnectAttempt > this.maximumAttempts.GetValueOrDefault())
                throw new TimeoutException($"too many re-connect attempts were made");

            // With the defaults 1000 and 1.5, attempts give 1000, 1500, 2250 milliseconds and so
            // on.
            double delay = this.initialDelay * Math.Pow(this.multiplier, this.reconnectAttempt - 1);
            
            // The cap applies before jitter, so the final delay can exceed maximumBackOff by up to
            // the jitter range.
            if (this.maximumBackOff != null && delay > this.maximumBackOff.GetValueOrDefault())
                delay = this.maximumBackOff.Value;
            
            if (this.jitter != null)
                delay += random.Next(this.jitter.Item1, this.jitter.Item2);

            return TimeSpan.FromMilliseconds(delay);
        }

        public void Reset()
        {
            // Restarts the sequence at initialDelay and clears the attempt count used for the
            // limit.
            this.reconnectAttempt = 0;
        }
    }
}
