using System;
using System.Threading;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>The statistics window's measurements (<see cref="SystemStats"/>) on this machine.</summary>
  public class SystemStatsTests
  {
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    [Fact]
    public void MeasuringStartsAgainAfterAStop()
    {
      var stats = new SystemStats(() => new MicrosoftStatisticCollector());
      var taken = new SemaphoreSlim(0);
      stats.OnCpuUtilizationMeasurementTaken += (s, m) => taken.Release();
      stats.SpinAndStart();
      Assert.True(taken.Wait(Timeout));
      stats.Stop();

      // the run ends at its next tick; until then a start finds it still executing
      var deadline = DateTime.UtcNow + Timeout;
      while (true)
      {
        try
        {
          stats.SpinAndStart();
          break;
        }
        catch (InvalidOperationException) when (DateTime.UtcNow < deadline)
        {
          Thread.Sleep(100);
        }
      }
      Assert.True(taken.Wait(Timeout));
      stats.Stop();
    }
  }
}
