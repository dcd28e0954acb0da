/*
 * Holds the pet's animation state as start times in seconds, where -1 means an effect is off, and
 * turns them into pose values for drawing. Each frame the caller passes the current time to
 * Update, which eases the look value, ends finished effects, schedules blinks and runs the drag
 * tilt spring. Trigger methods such as Play, Laugh, Poke and the drag calls first check whether
 * the pet is busy. They then call ClearEffects, so only one effect runs at a time. The pose
 * properties only read Clock and the start times, so they reflect the last Update or trigger call.
 */
using System;

namespace PrireLix {
sealed class Motion {
    const double PokeDuration = 0.95;
    /// <summary>
    /// The *Start fields hold the clock time an effect began, or -1 when inactive, and NextBlink is
    /// an absolute time on the same clock.
    /// </summary>
    internal double Start = -1, BlinkStart = -1, NextBlink = 4, WakeStart = -1, PokeStart = -1, PokeX = 144, PokeY = 205, LandingStart = -1, ActionStart = -1, NextAuto = 26;
    internal double Look, Elapsed, Clock, DragAngle;
    internal bool Resting, Holding;
    internal Mood Action;
    internal int PlayCount;
    /// <summary>
    /// Spring state for the drag tilt: dragTarget is the angle the spring pulls toward,
    /// dragVelocity its rate of change per second, and lastDragTime the time of the last Drag call.
    /// </summary>
    double dragTarget, dragVelocity, lastDragTime;
    /// <summary>
    /// -1 marks that Update has not run yet, so the first frame gets a zero delta.
    /// </summary>
    double previous = -1;
    readonly Random random = new Random();

    internal bool Playing { get { return Start >= 0; } }
    internal bool Blinking { get { return BlinkStart >= 0; } }
    internal bool Poking { get { return PokeStart >= 0; } }
    internal bool Landing { get { return LandingStart >= 0; } }
    internal bool Waking { get { return WakeStart >= 0; } }
    internal bool Moving { get { return Holding || Landing || Math.Abs(DragAngle) > 0.02; } }
    internal bool Acting { get { return Action != Mood.None && Action != Mood.Sleep; } }
    internal bool Sleeping { get { return Action == Mood.Sleep; } }
    internal bool Idle { get { return !Playing && !Resting && !Holding && !Poking && !Landing && !Waking && !Acting && !Sleeping; } }
    /// <summary>
    /// Seconds since the current action began, never negative, and 0 when no action has started.
    /// </summary>
    internal double ActionClock { get { return ActionStart < 0 ? 0 : Math.Max(0, Clock - ActionStart); } }

    /// <summary>
    /// Sleep and None return 0, so Update never expires them and ActionProgress stays 0 for them.
    /// </summary>
    internal static double ActionLength(Mood mood) {
        switch (mood) {
            case Mood.Hop: return 0.78;
            case Mood.Dance: return 2.6;
            case Mood.Heart: return 1.7;
            case Mood.Shy: return 1.7;
            case Mood.Anger: return 1.25;
            case Mood.Confused: return 1.9;
            case Mood.Spin: return 1.25;
            default: return 0;
        }
    }

    /// <summary>
    /// Fraction of the action elapsed, from 0 to 1; a Hop 0.39 s in gives 0.39 / 0.78 = 0.5.
    /// </summary>
    internal double ActionProgress { get { double length = ActionLength(Action); return length <= 0 ? 0 : Math.Min(1, ActionClock / length); } }

    /// <summary>
    /// Extra tilt in degrees: Dance and Anger oscillate and fade out, Shy and Confused rise and
    /// fall once as a half sine, and Sleep holds a fixed lean.
    /// </summary>
    internal double ActionAngle {
        get {
            double t = ActionClock;
            switch (Action) {
                case Mood.Dance: return 9 * Math.Sin(t * 7.4) * (1 - 0.25 * ActionProgress);
                case Mood.Shy: return 3.5 * Math.Sin(Math.PI * ActionProgress);
                case Mood.Anger: return 4.5 * Math.Sin(t * 33) * (1 - ActionProgress);
                case Mood.Confused: return -6 * Math.Sin(Math.PI * ActionProgress);
                case Mood.Sleep: return -8;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Hop peaks at 30 at mid-progress, and Dance bounces between 0 and 4.
    /// </summary>
    internal double ActionLift {
        get {
            if (Action == Mood.Hop) return 30 * Math.Sin(Math.PI * ActionProgress);
            if (Action == Mood.Dance) return 4 * Math.Abs(Math.Sin(ActionClock * 3.7));
            return 0;
        }
    }

    /// <summary>
    /// Sleep follows Clock rather than ActionClock, so its pulse does not depend on when sleep
    /// began.
    /// </summary>
    internal double ActionPulse {
        get {
            switch (Action) {
                case Mood.Heart: return 0.045 * Math.Sin(ActionClock * 7.2);
                case Mood.Spin: return 0.06 * Math.Sin(Math.PI * ActionProgress);
                case Mood.Sleep: return 0.014 * Math.Sin(Clock * 1.6);
                default: return 0;
            }
        }
    }

    internal double ActionSpinAngle { get { return Action != Mood.Spin ? 0 : 360 * ActionProgress; } }

    /// <summary>
    /// Hop squash has three phases: a ramp to 0.1 over the first 16%, a slight stretch in the air,
    /// then a 0.12 half-sine at the end; at p = 0.5 the middle branch gives -0.04 * sin(pi * 0.34 /
    /// 0.68) = -0.04.
    /// </summary>
    internal double ActionSquash {
        get {
            if (Action != Mood.Hop) return 0;
            double p = ActionProgress;
            if (p < 0.16) return 0.1 * (p / 0.16);
            if (p < 0.84) return -0.04 * Math.Sin(Math.PI * (p - 0.16) / 0.68);
            return 0.12 * Math.Sin(Math.PI * (p - 0.84) / 0.16);
        }
    }

    /// <summary>
    /// Rises as a quarter sine to 0.6 over 0.12 s, then wobbles as a decaying cosine until
    /// PokeDuration; at t = 0.12 both branches give 0.6.
    /// </summary>
    internal double PokeAmount {
        get {
            double t = Clock - PokeStart;
            if (!Poking || t < 0 || t >= PokeDuration) return 0;
            if (t < 0.12) return 0.6 * Math.Sin(t / 0.12 * Math.PI / 2);
            return 0.6 * Math.Exp(-4.8 * (t - 0.12)) * Math.Cos(18 * (t - 0.12));
        }
    }

    /// <summary>
    /// A damped wobble after a drag ends, which Update clears after 0.9 s; !(t &gt;= 0) also yields
    /// 0 when t is NaN.
    /// </summary>
    internal double Squash {
        get {
            double t = Clock - LandingStart;
            if (!Landing || !(t >= 0)) return 0;
            return 0.055 * Math.Exp(-6 * t) * Math.Sin(19 * t);
        }
    }

    /// <summary>
    /// over sets the look target, duration is the laugh length and blinkDuration the blink length,
    /// all in seconds.
    /// </summary>
    internal void Update(double now, bool over, double duration, double blinkDuration) {
        Clock = now;
        // The delta is clamped to 0..0.05 s, so a stalled frame or a clock that steps back cannot
        // make the easing or the spring jump.
        double delta = previous < 0 ? 0 : Math.Min(0.05, Math.Max(0, now - previous));
        previous = now;
        double target = over ? 1 : 0, step = delta / 0.18;
        // Look moves at most delta / 0.18 per frame, so a full turn from 0 to 1 takes 0.18 s.
        Look += Math.Max(-step, Math.Min(step, target - Look));
        // When the laugh ends the pet enters Resting, which blocks blinks, pokes and moods until
        // Stand, Stop or Laugh clears it.
        if (Playing) { Elapsed = Math.Max(0, now - Start); if (Elapsed >= duration) { Start = -1; Elapsed = duration; Resting = true; } }
        if (Waking && now - WakeStart >= 0.24) WakeStart = -1;
        if (Poking && now - PokeStart >= PokeDuration) PokeStart = -1;
        if (Landing && now - LandingStart >= 0.9) LandingStart = -1;
        if (Acting && ActionClock >= ActionLength(Action)) Action = Mood.None;
        if (Blinking && now - BlinkStart >= blinkDuration) { BlinkStart = -1; ScheduleBlink(now); }
        // A blink starts only when nothing else is active, and its end schedules the next blink 4
        // to 8 s later.
        if (!Playing && !Resting && !Holding && !Landing && !Poking && !Waking && !Blinking && !Acting && !Sleeping && now >= NextBlink) BlinkStart = now;
        // The tilt target falls to 0 when the pet is released or no Drag call came within 0.1 s,
        // so a pet held still settles upright.
        if (!Holding || now - lastDragTime > 0.1) dragTarget = 0;
        // The spring runs in sub-steps of at most 8 ms; a 0.05 s frame gives ceil(6.25) = 7 steps
        // of about 7.1 ms.
        int steps = Math.Max(1, (int)Math.Ceiling(delta / 0.008)); double sd = delta / steps;
        for (int i = 0; i < steps; i++) { dragVelocity += (160 * (dragTarget - DragAngle) - 25 * dragVelocity) * sd; DragAngle += dragVelocity * sd; }
        DragAngle = Math.Max(-7, Math.Min(7, DragAngle));
        // Tiny leftover motion is snapped to exact zero, so Moving turns false after release.
        if (!Holding && Math.Abs(DragAngle) < 0.02 && Math.Abs(dragVelocity) < 0.05) { DragAngle = 0; dragVelocity = 0; }
    }

    void ScheduleBlink(double now) { NextBlink = now + 4 + random.NextDouble() * 4; }
    /// <summary>
    /// Cancels blink, poke, wake, landing, action and drag, and schedules a new blink; Start,
    /// Elapsed and Resting are left to the caller.
    /// </summary>
    void ClearEffects(double now) {
        Clock = now;
        BlinkStart = PokeStart = WakeStart = LandingStart = -1;
        Action = Mood.None; ActionStart = -1;
        Holding = false;
        DragAngle = dragTarget = dragVelocity = 0;
        ScheduleBlink(now);
    }
    /// <summary>
    /// Returns false and changes nothing while laughing, resting, held or asleep.
    /// </summary>
    internal bool Play(Mood mood, double now) {
        if (Playing || Resting || Holding || Sleeping) return false;
        ClearEffects(now); Action = mood; ActionStart = now;
        return true;
    }
    internal bool FallAsleep(double now) {
        if (Playing || Resting || Holding || Sleeping) return false;
        ClearEffects(now); Action = Mood.Sleep; ActionStart = now;
        return true;
    }
    internal bool WakeUp(double now) {
        if (!Sleeping) return false;
        ClearEffects(now); WakeStart = now;
        return true;
    }
    /// <summary>
    /// Allowed in every state except a running laugh, including sleep, which ClearEffects ends;
    /// PlayCount counts laughs started.
    /// </summary>
    internal bool Laugh(double now) {
        if (Playing) return false;
        ClearEffects(now); Resting = false; Start = now; Elapsed = 0; PlayCount++;
        return true;
    }
    internal void Stop() { Start = -1; Elapsed = 0; Resting = false; ClearEffects(Clock); }
    /// <summary>
    /// Acts only while Resting, and the wake effect then runs for 0.24 s.
    /// </summary>
    internal void Stand(double now) { if (!Resting) return; Resting = false; ClearEffects(now); WakeStart = now; }
    /// <summary>
    /// Ellipse with centre (144, 211), horizontal radius 69 and vertical radius 68; (144, 280)
    /// gives dy = 69 / 68 &gt; 1 and misses.
    /// </summary>
    internal static bool InBelly(double x, double y) {
        double dx = (x - 144) / 69, dy = (y - 211) / 68;
        return dx * dx + dy * dy <= 1;
    }
    internal bool Poke(double now, double x, double y) {
        if (Playing || Resting || Holding || !InBelly(x, y)) return false;
        ClearEffects(now); PokeStart = now; PokeX = x; PokeY = y;
        return true;
    }
    internal void BeginDrag(double now) { Start = -1; Elapsed = 0; ClearEffects(now); Holding = true; lastDragTime = now; }
    /// <summary>
    /// Tilt target = dx / elapsed * 0.013, clamped to ±7; 20 px in 1/60 s gives 1200 * 0.013 =
    /// 15.6, clamped to 7. Elapsed is floored at 1/120 s, so bursts of events cannot divide by near
    /// zero.
    /// </summary>
    internal void Drag(double now, double dx) {
        if (!Holding) BeginDrag(now);
        double elapsed = Math.Max(1 / 120.0, now - lastDragTime);
        lastDragTime = now;
        dragTarget = Math.Max(-7, Math.Min(7, dx / elapsed * 0.013));
        Clock = now;
    }
    /// <summary>
    /// Keeps DragAngle and its velocity, so the spring swings back in later Update calls while the
    /// landing wobble plays.
    /// </summary>
    internal void EndDrag(double now) { if (!Holding) return; Holding = false; dragTarget = 0; Clock = now; LandingStart = now; ScheduleBlink(now); }
    /// <summary>
    /// Look drops to 0 at once here instead of easing.
    /// </summary>
    internal void Suspend(double now) { Start = -1; Elapsed = 0; Look = 0; ClearEffects(now); }
}
}
