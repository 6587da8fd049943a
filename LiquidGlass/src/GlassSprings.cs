/*
 * Turns a period-and-bounce description into spring stiffness and damping and supplies preset
 * springs for presses, glows, morphs, layout and tracking. It advances a scalar spring with the
 * closed-form solution of the damped oscillator. SpringSolver.Step is the core: it takes an
 * immutable SpringState and SpringOptions and returns the state after dt. Spring is a mutable
 * holder of value, velocity, target and options, and it feeds them through that solver on each
 * Step. Retargeting mid-motion therefore carries the current velocity forward.
 */
using System;

namespace LiquidGlass
{
    /// <summary>Framework-agnostic damped-oscillator options.</summary>
    public readonly struct SpringOptions : IEquatable<SpringOptions>
    {
        /// <param name="duration">Oscillation period, in seconds.</param>
        /// <param name="bounce">Zero for critical damping, negative for overdamping, positive for controlled overshoot.</param>
        public SpringOptions(double duration, double bounce)
        {
            // The negated comparison rejects NaN as well as zero and negatives.
            if (!(duration > 0) || double.IsInfinity(duration))
            {
                throw new ArgumentOutOfRangeException(nameof(duration), duration,
                    "Spring duration must be positive and finite.");
            }

            // Excluding the ends keeps Damping finite and nonzero: a bounce of 1 would give zero
            // damping, and -1 would divide by zero.
            if (!(bounce > -1) || !(bounce < 1))
            {
                throw new ArgumentOutOfRangeException(nameof(bounce), bounce,
                    "Spring bounce must be greater than -1 and less than 1.");
            }

            Duration = duration;
            Bounce = bounce;
        }

        public double Duration { get; }
        public double Bounce { get; }

        public double Stiffness
        {
            get
            {
                // Angular frequency for the given period. A 0.5 second duration gives about 12.57
                // rad/s and a stiffness of about 157.9.
                double omega = 2 * Math.PI / Duration;
                return omega * omega;
            }
        }

        /// <summary>
        /// The solver derives the damping ratio as Damping / (2 * sqrt(Stiffness)). This formula
        /// makes that ratio 1 - Bounce for a bounce of 0 or more, and 1 / (1 + Bounce) below zero.
        /// Bounce 0.2 gives 0.8 (underdamped), 0 gives 1 (critical) and -0.5 gives 2 (overdamped).
        /// </summary>
        public double Damping => Bounce >= 0
            ? 4 * Math.PI * (1 - Bounce) / Duration
            : 4 * Math.PI / (Duration * (1 + Bounce));

        public bool Equals(SpringOptions other) => Duration.Equals(other.Duration) && Bounce.Equals(other.Bounce);

        public override bool Equals(object obj) => obj is SpringOptions other && Equals(other);

        public override int GetHashCode() => unchecked(Duration.GetHashCode() * 397 ^ Bounce.GetHashCode());

        public static bool operator ==(SpringOptions left, SpringOptions right) => left.Equals(right);

        public static bool operator !=(SpringOptions left, SpringOptions right) => !left.Equals(right);
    }

    public static class GlassSprings
    {
        public static SpringOptions Press { get; } = new SpringOptions(0.24, 0.20);
        public static SpringOptions Release { get; } = new SpringOptions(0.50, 0.42);
        public static SpringOptions Glow { get; } = new SpringOptions(0.42, 0);
        public static SpringOptions Morph { get; } = new SpringOptions(0.42, 0.18);
        public static SpringOptions Layout { get; } = new SpringOptions(0.40, 0.16);
        public static SpringOptions Track { get; } = new SpringOptions(0.18, 0);

        /// <summary>
        /// Duration grows by 0.0005 seconds per unit of the larger side, so a 400-wide shape gives
        /// 0.38 seconds, always critically damped.
        /// </summary>
        public static SpringOptions TrackWhileDragging(double width, double height) =>
            new SpringOptions(Track.Duration + 0.0005 * Math.Max(width, height), 0);

        /// <summary>
        /// Keeps the period but sets bounce to 0, giving critical damping with no overshoot.
        /// </summary>
        public static SpringOptions Reduced(SpringOptions spring) => new SpringOptions(spring.Duration, 0);
    }

    /// <summary>Immutable exact state for one scalar spring. Times are in seconds.</summary>
    public readonly struct SpringState
    {
        public SpringState(double value, double velocity, double target)
        {
            Value = value;
            Velocity = velocity;
            Target = target;
        }

        public double Value { get; }
        public double Velocity { get; }
        public double Target { get; }
        /// <summary>
        /// An exact comparison, which becomes true once SpringSolver snaps the state onto its
        /// target.
        /// </summary>
        public bool IsSettled => Value.Equals(Target) && Velocity.Equals(0);
    }

    public static class SpringSolver
    {
        /// <summary>Analytic, unconditionally stable scalar solver for oscillation, critical and overdamping.</summary>
        public static SpringState Step(SpringState state, SpringOptions options, double dt)
        {
            double value = state.Value;
            double velocity = state.Velocity;
            double target = state.Target;
            // A settled state, or a dt that is zero, negative or NaN, comes back unchanged.
            if ((value.Equals(target) && velocity.Equals(0)) || !(dt > 0))
            {
                return state;
            }

            double omega = Math.Sqrt(options.Stiffness);
            // The damping ratio, which selects one of the three closed-form cases below.
            double damping = options.Damping / (2 * omega);
            double displacement = value - target;
            double nextDisplacement, nextVelocity;

            if (damping < 1)
            {
                // Underdamped case: x(t) = e^(-ζωt)(c1 cos ωd t + c2 sin ωd t), with c2 fitted to
                // the starting velocity. nextVelocity is its time derivative.
                double damped = omega * Math.Sqrt(1 - damping * damping);
                double decay = Math.Exp(-damping * omega * dt);
                double c1 = displacement;
                double c2 = (velocity + damping * omega * displacement) / damped;
                double cosine = Math.Cos(damped * dt);
                double sine = Math.Sin(damped * dt);
                nextDisplacement = decay * (c1 * cosine + c2 * sine);
                nextVelocity = decay * ((c2 * damped - damping * omega * c1) * cosine -
                    (c1 * damped + damping * omega * c2) * sine);
            }
            else if (damping.Equals(1))
            {
                // Critically damped case: x(t) = e^(-ωt)(x0 + c2 t), with c2 = v0 + ω x0.
                double decay = Math.Exp(-omega * dt);
                double c2 = velocity + omega * displacement;
                nextDisplacement = decay * (displacement + c2 * dt);
                nextVelocity = decay * (c2 - omega * (displacement + c2 * dt));
            }
            else
            {
                // Overdamped case: two real decay rates, with c1 + c2 = x0 and c1 r1 + c2 r2 = v0
                // fixing the coefficients.
                double discriminant = omega * Math.Sqrt(damping * damping - 1);
                double rate1 = -damping * omega + discriminant;
                double rate2 = -damping * omega - discriminant;
                double c2 = (velocity - rate1 * displacement) / (rate2 - rate1);
                double c1 = displacement - c2;
                double first = Math.Exp(rate1 * dt);
                double second = Math.Exp(rate2 * dt);
                nextDisplacement = c1 * first + c2 * second;
                nextVelocity = c1 * rate1 * first + c2 * rate2 * second;
            }

            // The thresholds scale with the size of the motion. Heading to a target of 200 from 0,
            // the state snaps once it is within 0.02 and moving slower than 0.2 per second.
            // Because each step is exact, one large step matches many small ones until this snap
            // applies.
            double scale = Math.Max(1, Math.Max(Math.Abs(target), Math.Abs(displacement)));
            if (Math.Abs(nextDisplacement) < 1e-4 * scale && Math.Abs(nextVelocity) < 1e-3 * scale)
            {
                // Snapping to exactly the target with zero velocity makes IsSettled true, so later
                // steps return early.
                return new SpringState(target, 0, target);
            }

            return new SpringState(target + nextDisplacement, nextVelocity, target);
        }
    }

    /// <summary>
    /// Mutable convenience channel for native UI events. Changing the target or options does not discard progress.
    /// </summary>
    public sealed class Spring
    {
        public Spring(double value, SpringOptions options)
        {
            Value = value;
            // Starts at rest on its own value.
            Target = value;
            Options = options;
        }

        public double Value { get; private set; }
        public double Velocity { get; private set; }
        /// <summary>
        /// Settable directly. The next Step heads to the new target from the current value and
        /// velocity.
        /// </summary>
        public double Target { get; set; }
        public SpringOptions Options { get; set; }
        public bool IsSettled => Value.Equals(Target) && Velocity.Equals(0);

        public Spring Configure(SpringOptions options)
        {
            Options = options;
            return this;
        }

        /// <summary>
        /// Both changes take effect on the next Step, and the current velocity is kept.
        /// </summary>
        public void Animate(double target, SpringOptions options)
        {
            Options = options;
            Target = target;
        }

        /// <summary>Moves the value by the delta, keeping the target and the live velocity.</summary>
        public void Shift(double delta) => Value += delta;

        /// <summary>
        /// Settles instantly by setting value and target together and zeroing velocity.
        /// </summary>
        public void Jump(double value)
        {
            Value = value;
            Target = value;
            Velocity = 0;
        }

        public void Step(double dt)
        {
            // Reads Options on every call, so an options change mid-flight applies from the next
            // frame. Target passes through unchanged.
            SpringState next = SpringSolver.Step(new SpringState(Value, Velocity, Target), Options, dt);
            Value = next.Value;
            Velocity = next.Velocity;
        }
    }
}
