using System;
using System.Runtime.CompilerServices;

namespace Elbevo.Core.Simulation;

/// <summary>
/// Runs fixed-rate ticks from variable frame times and nudges the tick clock so the client stays a
/// fixed lead ahead of the server.
/// </summary>
public class TickDriver
{
    public float TickDelta { get; }
    public int CurrentTick { get; private set; }

    public event Action<int, float> OnTick;
    public event Action<int, float> PostTick;

    private float _adjustedTickTime;

    float _accumulator;
    bool _isRunning;
    bool _firstSync = true;

    public TickDriver(int tickRate)
    {
        // A tickRate of zero produces an infinite delta, and no tick will ever fire.
        TickDelta = 1f / tickRate;
        _adjustedTickTime = 1f / tickRate;
    }

    public void SetRunning(bool value)
    {
        _isRunning = value;
    }

    /// <summary>
    /// Clears only the count and the accumulator. The adjusted tick time and the first-sync state
    /// remain as they were.
    /// </summary>
    public void ResetTick(int startTick = 0)
    {
        CurrentTick = startTick;
        _accumulator = 0f;
    }

    // Sync the current tick to the server
    public void DriftTick(int serverTick, float rtt)
    {
        // Half the round trip, measured in ticks. With rtt 0.1 s at 50 Hz (TickDelta 0.02) this is
        // 2.5 ticks, giving a buffer of 6 and a slope of serverTick + 3.
        float ticks = rtt / 2f / TickDelta;
        int ownershipBuffer = (int)MathF.Ceiling(ticks) + 3;
        int slope = serverTick + (int)MathF.Round(ticks);
        // Positive means the client is further ahead of the server than the target lead of slope +
        // ownershipBuffer; negative means it has fallen short of it.
        int diff = CurrentTick - slope - ownershipBuffer;

        if (Math.Abs(diff) > 10 || _firstSync) // more than 10 ticks behind or ahead, jump straight to the target tick
        {
            CurrentTick = slope + ownershipBuffer;
            _accumulator = 0f;
            _adjustedTickTime = TickDelta; // Reset the adjusted tick time to the original tick time
            _firstSync = false;
            return;
        }

        if (MathF.Abs(diff) <= 1) // Range [-1, 1] lets do nothing
        {
            _adjustedTickTime = TickDelta; // Reset the adjusted tick time to the original tick time
            return;
        }

        if (diff < 0) // Client behind, speed up to adjust 
        {
            _adjustedTickTime = TickDelta * 0.98f; // 2% shorter ticks
            return;
        }

        // Client ahead of the server 
        _adjustedTickTime = TickDelta * 1.02f; // 2% longer ticks
    }

    public void Update(float deltaTime)
    {
        if (!_isRunning)
            return;
        _accumulator += deltaTime;

        // Ticks always advance by the fixed TickDelta, and only the wall-clock spacing between
        // them changes. Leftover time carries into the next Update, and a long frame runs several
        // ticks in a row.
        while (_accumulator >= _adjustedTickTime)
        {
            // OnTick handlers for a tick always finish before any PostTick handler for that same
            // tick runs, and both see the tick number before it is incremented.
            OnTick?.Invoke(CurrentTick, TickDelta);
            PostTick?.Invoke(CurrentTick, TickDelta);
            CurrentTick++;

            _accumulator -= _adjustedTickTime;
        }
    }
}
