/*
 * Base contract for a single sample taken at one timestamp.
 */
using System;


namespace IXRIVIA
{
    public interface IDiscreteMeasurement
    {
        DateTime Timestamp { get; }
    }
}
