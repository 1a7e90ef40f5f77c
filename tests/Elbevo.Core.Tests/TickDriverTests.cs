using System.Collections.Generic;
using Elbevo.Core.Simulation;
using Xunit;

namespace Elbevo.Core.Tests;

public class TickDriverTests
{
    [Fact]
    public void FrameTimesBecomeFixedTicksWhileRunning()
    {
        var driver = new TickDriver(50);
        var calls = new List<string>();
        driver.OnTick += (tick, dt) => calls.Add($"on {tick} {dt}");
        driver.PostTick += (tick, dt) => calls.Add($"post {tick}");

        driver.Update(0.1f);
        Assert.Empty(calls);

        driver.SetRunning(true);
        driver.Update(0.05f);
        driver.Update(0.015f);

        Assert.Equal(["on 0 0.02", "post 0", "on 1 0.02", "post 1", "on 2 0.02", "post 2"], calls);
        Assert.Equal(3, driver.CurrentTick);
    }

    [Fact]
    public void DriftTickJumpsHoldsSpeedsUpAndSlowsDown()
    {
        // At 50 Hz a round trip of 0.08 s is 2 ticks each way: the client aims 2 + 5 ticks ahead.
        var driver = new TickDriver(50);
        driver.SetRunning(true);

        driver.DriftTick(100, 0.08f);
        Assert.Equal(107, driver.CurrentTick);

        // Behind by 3: ticks come every 0.0196 s.
        driver.DriftTick(103, 0.08f);
        driver.Update(0.0197f);
        Assert.Equal(108, driver.CurrentTick);

        // Ahead by 2: ticks come every 0.0204 s.
        driver.DriftTick(99, 0.08f);
        driver.Update(0.0202f);
        Assert.Equal(108, driver.CurrentTick);

        // On target: back to 0.02 s.
        driver.DriftTick(101, 0.08f);
        driver.Update(0f);
        Assert.Equal(109, driver.CurrentTick);

        // More than 10 off: straight to the target.
        driver.DriftTick(200, 0.08f);
        Assert.Equal(207, driver.CurrentTick);
    }
}
