/*
 * Timestamped system memory sample giving total and available memory as ulong values.
 */
namespace IXRIVIA
{
    public interface ISystemMemoryUsageMeasurement : IDiscreteMeasurement
    {
        ulong SystemTotalMemory { get; }
        ulong SystemAvailableMemory { get; }
    }
}
