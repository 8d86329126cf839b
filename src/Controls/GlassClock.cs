/*
 * Times every subscribed control from one stopwatch started at type load. A DispatcherTimer calls
 * each subscriber's OnClockTick, and the states it returns decide whether the timer runs fast,
 * slows or stops. Once the timer has stopped, only Kick, directly or through Subscribe, starts it
 * again.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TorvaRo.Controls;

/// <summary>
/// The one app-wide chronograph every glass-animated control reads from:
/// phase is a pure function of this, so any controls mounted at any moment
/// animate from identical instants — never DateTime.Now, so a wall-clock step
/// can't jump them. The timer runs only while controls are subscribed and busy.
/// </summary>
internal static class GlassClock
{
    public static readonly Stopwatch Time = Stopwatch.StartNew();

    private static DispatcherTimer? _timer;
    private static readonly HashSet<AnimatedControl> Subscribers = [];

    public static double Now => Time.Elapsed.TotalSeconds;

    public static void Subscribe(AnimatedControl c)
    {
        // The HashSet ignores a repeated subscription, so each control is ticked once per tick.
        Subscribers.Add(c);
        Kick();
    }

    /// <summary>
    /// The timer is left running; the next tick finds nothing busy and stops it.
    /// </summary>
    public static void Unsubscribe(AnimatedControl c) => Subscribers.Remove(c);

    /// <summary>
    /// Restores the full tick rate, starting the timer if any control is
    /// subscribed.
    /// </summary>
    public static void Kick()
    {
        if (_timer is not null)
        {
            // A running timer that had slowed to 250 ms returns to full rate.
            _timer.Interval = TimeSpan.FromMilliseconds(50);
            return;
        }
        if (Subscribers.Count == 0)
        {
            return;
        }
        // DispatcherTimer raises Tick on the dispatcher's thread, here at Render priority.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) => Tick());
        _timer.Start();
    }

    private static void Tick()
    {
        if (_timer is null)
        {
            // Drops a tick that arrives after the timer was stopped and cleared.
            return;
        }
        var busy = false;
        var draw = false;
        // Snapshot: a handler can unsubscribe while the set is walked.
        foreach (var c in Subscribers.ToArray())
        {
            var state = c.OnClockTick();
            // Example: states Idle and Drawn give busy and draw both true, so 50 ms; busy states
            // that did not draw give 250 ms; all Idle stops the timer.
            busy |= state != ClockState.Idle;
            draw |= state == ClockState.Drawn;
        }

        // The clock stops when no control is busy; otherwise it ticks at full rate
        // while something drew, and at a slower rate when nothing did.
        if (!busy)
        {
            _timer.Stop();
            // Clearing the field lets the next Kick build a new timer.
            _timer = null;
        }
        else
        {
            _timer.Interval = TimeSpan.FromMilliseconds(draw ? 50 : 250);
        }
    }
}
