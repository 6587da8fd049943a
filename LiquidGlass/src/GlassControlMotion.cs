/*
 * The motion curves of the value controls: the switch knob's spring, the eased lift of a slider
 * thumb, the pulse a quick tap plays, and the squash and stretch a moving thumb takes from its
 * speed. The switch spring runs through SpringSolver, so it lands exactly on its target with zero
 * velocity, and every curve rests at its starting value.
 */
using System;

namespace LiquidGlass
{
    /// <summary>
    /// A scale pair: Sx along the direction of travel and Sy across it, both 1 at rest.
    /// </summary>
    public readonly struct GlassScale
    {
        public GlassScale(double sx, double sy)
        {
            Sx = sx;
            Sy = sy;
        }

        public double Sx { get; }
        public double Sy { get; }
    }

    public static class GlassControlMotion
    {
        /// <summary>How long the quick-tap pulse lasts, in seconds.</summary>
        public const double TapEnvelopeDuration = 0.3;

        /// <summary>
        /// The knob's full-motion spring: a slight bounce, so the knob overshoots a little and
        /// settles.
        /// </summary>
        private static readonly SpringOptions SwitchSpring = new SpringOptions(0.35, 0.2);

        /// <summary>
        /// Advances the knob by dt toward target, in place. The solver snaps onto the target once
        /// the motion is spent, so position then equals target and velocity is exactly 0.
        /// </summary>
        public static void SwitchSpringStep(ref double position, ref double velocity, double target, double dt)
        {
            SpringState next = SpringSolver.Step(new SpringState(position, velocity, target), SwitchSpring, dt);
            position = next.Value;
            velocity = next.Velocity;
        }

        /// <summary>The smooth step over 0..1: slow at both ends, 0.5 at 0.5, clamped outside.</summary>
        public static double EaseInOut(double x) => GlassMath.SmoothStep(0, 1, x);

        /// <summary>
        /// 4x(1 − x) of the elapsed fraction x of TapEnvelopeDuration: 0 at the tap, a full lift
        /// halfway, and 0 again from the duration on.
        /// </summary>
        public static double TapEnvelope(double t)
        {
            double x = GlassMath.Sat(t / TapEnvelopeDuration);
            return 4 * x * (1 - x);
        }

        /// <summary>
        /// Stretch grows by 0.0004 per unit of speed up to 0.2, scaled by the lift progress: Sx is
        /// 1 + stretch and Sy 1 / sqrt(1 + stretch). A lifted thumb moving at 250 gets Sx 1.1 and
        /// Sy about 0.953.
        /// </summary>
        public static GlassScale ThumbStretch(double speed, double progress)
        {
            double stretch = Math.Min(0.2, Math.Abs(speed) * 0.0004) * GlassMath.Sat(progress);
            return new GlassScale(1 + stretch, 1 / Math.Sqrt(1 + stretch));
        }
    }
}
