/*
 * Runs every glass animation on the current thread from one CompositionTarget.Rendering handler,
 * which is attached only while at least one animation is running. Start adds an animation and
 * subscribes when the first one arrives. Each frame the handler derives a time step, ticks a copy
 * of the running set, drops every animation whose Tick returns false, then invokes the after-tick
 * callbacks. Stop only removes from the set, so once the set is empty the handler detaches itself
 * on its next frame.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// The one rendering hook every wpf animation shares.
/// </summary>
/// <remarks>
/// <para>
/// Every active animation is stepped once per frame from a single composition handler, and the
/// after-tick callbacks run once all of them have been stepped. The handler unsubscribes as soon
/// as no animation is left running.
/// </para>
/// <para>
/// It is per-thread like the rest of the module's mutable state: each dispatcher that hosts
/// glass — every window's, a test's own apartment — gets an independent subscription, so none
/// stalls another.
/// </para>
/// </remarks>
internal static class GlassFrameLoop
{
    /// <summary>
    /// Created lazily, once per thread, by the first Start on that thread.
    /// </summary>
    [ThreadStatic] static State? s_state;
    [ThreadStatic] static Action? s_afterTick;
    /// <summary>A fixed frame interval instead of the compositor's timestamps — a test's clock.</summary>
    [ThreadStatic] internal static double? FixedStep;

    public static void Start(IGlassAnimation animation)
    {
        State state = s_state ??= new State();
        // Starting an animation that is already running changes nothing. An animation in the set
        // also means the handler is still attached, because the handler detaches only when the set
        // is empty.
        if (!state.Active.Add(animation)) return;
        if (state.Subscribed) return;
        state.Subscribed = true;
        // Clearing the last timestamp makes the first frame after a pause step 1/60 s instead of
        // the whole idle gap.
        state.Last = null;
        CompositionTarget.Rendering += OnRendering;
    }

    public static void Stop(IGlassAnimation animation) => s_state?.Active.Remove(animation);

    public static bool IsRunning(IGlassAnimation animation) => s_state?.Active.Contains(animation) ?? false;

    /// <summary>
    /// Runs once per frame, after every animation has been stepped. It MUST be removed with
    /// <see cref="RemoveAfterTick"/>: callbacks that are never removed accumulate on a long-lived
    /// dispatcher.
    /// </summary>
    public static void AfterTick(Action callback) => s_afterTick += callback;

    public static void RemoveAfterTick(Action callback) => s_afterTick -= callback;

    static void OnRendering(object? sender, EventArgs e)
    {
        State? state = s_state;
        if (state is null) return;
        // The compositor's timestamp where it gives one, so consecutive frames integrate consistently.
        TimeSpan now = e is RenderingEventArgs frame ? frame.RenderingTime : new TimeSpan(DateTime.UtcNow.Ticks);
        // A repeated timestamp means this frame was already stepped.
        if (now == state.Last) return;

        // A whole step — one hitch integrates as one frame, not a burst.
        double dt = FixedStep ?? (state.Last is { } last ? (now - last).TotalSeconds : 1.0 / 60.0);
        state.Last = now;
        if (dt <= 0) return;

        state.Ticking.Clear();
        // Ticks walk a copy, since a Tick may start or stop animations and change Active while the
        // loop runs.
        state.Ticking.AddRange(state.Active);
        foreach (IGlassAnimation animation in state.Ticking)
        {
            // An animation stopped by an earlier tick in this same frame is skipped.
            if (!state.Active.Contains(animation)) continue;
            if (!animation.Tick(dt)) state.Active.Remove(animation);
        }
        state.Ticking.Clear();

        // After the animations, before the render.
        s_afterTick?.Invoke();

        if (state.Active.Count > 0) return;

        CompositionTarget.Rendering -= OnRendering;
        state.Subscribed = false;
    }

    sealed class State
    {
        public bool Subscribed { get; set; }
        public TimeSpan? Last { get; set; }
        public HashSet<IGlassAnimation> Active { get; } = new();
        /// <summary>
        /// Reused every frame so the snapshot allocates no new list.
        /// </summary>
        public List<IGlassAnimation> Ticking { get; } = [];
    }
}
