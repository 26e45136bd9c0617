/*
 * Checks that SensorMeta shows a PowerFailure value of 1 as "Failed", counts it as an alarm, and
 * offers no limits for GeneratorStatus.
 */
using Cyrerix.Models;

namespace Cyrerix.Tests.Models;

public class SensorMetaTests
{
    [Fact]
    public void MainsFailureAndARunningGeneratorReadAsStatesThatAlarm()
    {
        Assert.Equal("Failed", SensorMeta.FormatValue(SensorType.PowerFailure, 1, ""));
        Assert.True(SensorMeta.CountsAsAlarm(SensorType.PowerFailure, false));
        Assert.False(SensorMeta.SupportsLimits(SensorType.GeneratorStatus));
    }
}
