using System;


namespace IXRIVIA
{
    /// <summary>
    /// Base for every sample here: each holds values taken at one Timestamp.
    /// </summary>
    public interface IDiscreetMeasurement
    {
        DateTime Timestamp { get; }
    }
}
