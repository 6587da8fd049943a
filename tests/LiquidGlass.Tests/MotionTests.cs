// Springs and the motion curves the controls drive with them.
using System;
using LiquidGlass.Core.Effects;
using Xunit;

namespace LiquidGlass.Tests
{
    public class MotionTests
    {
        [Fact]
        public void SpringSettlesExactlyOnItsTarget()
        {
            var spring = new Spring(0, GlassSprings.Press);
            // The spring starts at 0 and is sent toward 200 with the same options it was built
            // with.
            spring.Animate(200, GlassSprings.Press);
            bool overshot = false;
            // 600 frames at 1/60 s caps the run at ten seconds; the loop stops early once the
            // spring reports settled.
            for (int frame = 0; frame < 600 && !spring.IsSettled; frame++)
            {
                spring.Step(1 / 60d);
                overshot |= spring.Value > 200;
            }

            Assert.True(spring.IsSettled);
            // This is exact equality, not a tolerance, so a settled spring must sit on the target
            // itself.
            Assert.Equal(200, spring.Value);
            // Press has a positive bounce, so it passes its target on the way.
            Assert.True(overshot);

            // One exact step matches many small ones before the snap.
            var state = new SpringState(0, 0, 1);
            // Ten steps of 0.01 cover the same 0.1 s, so the results agree to ten places only if a
            // step's outcome doesn't depend on how the time is divided.
            SpringState big = SpringSolver.Step(state, GlassSprings.Morph, 0.1);
            SpringState small = state;
            for (int i = 0; i < 10; i++)
            {
                small = SpringSolver.Step(small, GlassSprings.Morph, 0.01);
            }

            Assert.Equal(big.Value, small.Value, 10);
            // Critical and overdamped springs reach the target without crossing it.
            foreach (SpringOptions options in new[] { GlassSprings.Glow, new SpringOptions(0.3, -0.5) })
            {
                SpringState s = new(0, 0, 1);
                for (int i = 0; i < 600 && !s.IsSettled; i++)
                {
                    s = SpringSolver.Step(s, options, 1 / 60d);
                    // Value must stay at or below 1 on every frame, not just at the end.
                    Assert.True(s.Value <= 1);
                }

                Assert.True(s.IsSettled);
            }
        }

        [Fact]
        public void SpringOptionsRejectOutOfRangeValues()
        {
            // Each call here must throw: a zero or NaN first argument, or a second argument of 1
            // or −1.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SpringOptions(0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SpringOptions(double.NaN, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SpringOptions(1, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SpringOptions(1, -1));
            // Damping over 2√stiffness is the damping ratio for unit mass, so options (0.5, 0)
            // must give exactly 1, which is critical damping.
            Assert.Equal(1, new SpringOptions(0.5, 0).Damping / (2 * Math.Sqrt(new SpringOptions(0.5, 0).Stiffness)), 10);
            Assert.Equal(0.38, GlassSprings.TrackWhileDragging(400, 100).Duration, 10);
            // Press bounces, yet Reduced must hand back options whose Bounce is 0.
            Assert.Equal(0, GlassSprings.Reduced(GlassSprings.Press).Bounce);
        }

        [Fact]
        public void SwitchSpringLandsExactlyWithZeroVelocity()
        {
            double position = 0, velocity = 0;
            int frames = 0;
            // The post-increment counts steps, and && skips it once the spring has landed; if the
            // spring never lands, frames ends at 601.
            while ((position != 18 || velocity != 0) && frames++ < 600)
            {
                GlassControlMotion.SwitchSpringStep(ref position, ref velocity, 18, 1 / 60d);
            }

            Assert.True(frames < 600);
            // Position and velocity must be exactly 18 and 0, not merely close.
            Assert.Equal((18d, 0d), (position, velocity));
        }

        [Fact]
        public void CurvesRestAtTheirEnds()
        {
            Assert.Equal((0d, 0.5, 1d), (GlassControlMotion.EaseInOut(0), GlassControlMotion.EaseInOut(0.5), GlassControlMotion.EaseInOut(1)));
            Assert.Equal(0, GlassControlMotion.TapEnvelope(0));
            // Halfway through its duration the envelope is above 0.5, while both ends and any
            // later time give 0.
            Assert.True(GlassControlMotion.TapEnvelope(GlassControlMotion.TapEnvelopeDuration / 2) > 0.5);
            Assert.Equal(0, GlassControlMotion.TapEnvelope(GlassControlMotion.TapEnvelopeDuration));
            Assert.Equal(0, GlassControlMotion.TapEnvelope(5));

            GlassScale rest = GlassControlMotion.ThumbStretch(0, 1);
            Assert.Equal((1d, 1d), (rest.Sx, rest.Sy));
            // A large negative first argument saturates Sx at 1.2 and narrows Sy; a second
            // argument of 0 leaves Sx at 1 even for 10000.
            GlassScale fast = GlassControlMotion.ThumbStretch(-10000, 1);
            Assert.Equal(1.2, fast.Sx, 10);
            Assert.True(fast.Sy < 1);
            Assert.Equal(1, GlassControlMotion.ThumbStretch(10000, 0).Sx);
        }

        [Fact]
        public void RubberBandFollowsSmallOffsetsAndNeverPassesItsLimit()
        {
            // Near 0 the band is linear: 20 × (1 − 1 / (1 + 0.0055 / 20)) ≈ 0.0054985, which
            // matches 0.0055 to five places.
            Assert.Equal(0.55 * 0.01, GlassInteractionModel.RubberBand(0.01, 20, 0.55), 5);
            // At 1e9 the band is about 20 − 7e-7, short of the limit.
            Assert.InRange(GlassInteractionModel.RubberBand(1e9, 20, 0.55), 19.9, 20);
            Assert.Equal(-GlassInteractionModel.RubberBand(30, 20, 0.55), GlassInteractionModel.RubberBand(-30, 20, 0.55));
            Assert.Equal(0, GlassInteractionModel.RubberBand(30, 0, 0.55));

            // 0.2 × 1 lifts to the floor 4, and 0.2 × 1000 = 200 drops to the cap 24.
            Assert.Equal((4d, 24d), (GlassInteractionModel.StretchLimit(1, 1), GlassInteractionModel.StretchLimit(1000, 40)));
            GlassGlow glow = GlassInteractionModel.Glow(100, 40, dark: false);
            Assert.Equal(60, glow.Radius, 10);
            Assert.InRange(glow.Hover, 0.01, 0.99);
            Assert.True(GlassInteractionModel.Glow(100, 40, dark: true).Alpha < glow.Alpha);
        }

        [Fact]
        public void ProgressiveRampIsClearOppositeTheEdgeAndFullAtIt()
        {
            // Level 6 blurs by exactly the second argument, and the loop checks that each lower
            // level blurs strictly less.
            Assert.Equal(20, GlassProgressive.LevelBlur(6, 20));
            for (int level = 1; level <= 6; level++)
            {
                Assert.Equal(0, GlassProgressive.LayerOpacity(level, 0));
                Assert.True(level == 1 || GlassProgressive.LevelBlur(level - 1, 20) < GlassProgressive.LevelBlur(level, 20));
            }

            // Level 6 is fully opaque at position 1.
            Assert.Equal(1, GlassProgressive.LayerOpacity(6, 1));
            // Toward the edge each stronger level takes over from the one before it.
            Assert.Equal((1d, 0d), (GlassProgressive.LayerOpacity(3, 0.5), GlassProgressive.LayerOpacity(4, 0.5)));
        }
    }
}
