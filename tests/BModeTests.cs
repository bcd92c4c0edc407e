/*
 * Checks B mode, which the game enters when it starts with saved B stock. Dragging and click
 * boosts pull the image down, and a finished pull uses one stock and drops the image before a new
 * one appears. The tests also cover the pull's resistance, the speed bonus, the click boost
 * cooldown, rest and progress phases with no input, long rests, and the character's expressions
 * and Live2D parameters. StartInB seeds the stock, waits two seconds and keeps the pull, auto
 * progress and expression controllers in fields that the tests read alongside the show output.
 * WaitUntil, PullOutToAReservedWidth and Probe combine several Run commands into longer steps.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ZENTAREN.Tests
{
    // B mode from saved B stock: the game starts in B, the demo's pulled image is Pull_Triangle (wide at the bottom).
    public sealed class BModeTests : DemoTest
    {
        /// <summary>
        /// Three saved stock make the game start in B; StartInB puts this line first.
        /// </summary>
        private const string Stock = "int\tZENTAREN.Save.BModeStock\t3";

        /// <summary>
        /// These three fields are set only by StartInB, so they stay null in tests that call Start
        /// directly.
        /// </summary>
        private DragPullGameController _pull;
        private PullAutoProgressController _auto;
        private Live2DExpressionPatternController _expressions;

        [Fact]
        public void DragPullsTheImageDownUntilItFallsAndANewImageStarts()
        {
            StartInB();
            int completed = 0;
            _pull.PullCompleted += () => completed++;
            float startY = ImageY();

            // A 10-pixel drag over a full second is rated SLOW and moves the image only 0.02 to
            // 0.25 units.
            string slow = Run("press PullDragArea", "move 234 406 1", "show");
            Assert.InRange(startY - ImageY(), 0.02f, 0.25f);
            Assert.Contains("text Text (TMP) \"SLOW\"", slow);
            // Param7 follows 30 × the current width ratio, so a ratio of 0.5 gives 15. The upper
            // bound is capped at 29 because Param7 does not exceed 29 here.
            float width = 30f * _pull.GetCurrentPullWidthRatio();
            Assert.InRange(Value(slow, "param Param7 "), width - 0.01f, Mathf.Min(width + 0.01f, 29f));
            Assert.Equal(30f, Value(slow, "param Param8 "));
            Assert.Equal(-15f, Value(slow, "param Param4 "));
            Assert.Equal(new Vector2(120f, 70f), Find<RectTransform>("DragSpeedSlider").anchoredPosition);

            // A long, quick drag pulls the image out. It is rated GOOD, the finish sound plays,
            // the stock goes from 3 to 2, the image starts falling and PullCompleted fires once.
            string pulledOut = Run("move 234 -150 0.6", "show");
            Assert.Contains("text Text (TMP) \"GOOD\"", pulledOut);
            Assert.Contains("sound pullFinishSe", pulledOut);
            Assert.Contains("StockText \"ストック:<size=160%>2</size>\"", pulledOut);
            Assert.True(_pull.IsFalling);
            Assert.Equal(1, completed);

            // One second after release, the fall is over, a new Pull_Triangle is in place with its
            // offset near 0, the rating is reset to "-", and no second completion has been
            // counted.
            string next = Run("release", "wait 1", "show");
            Assert.False(_pull.IsFalling);
            Assert.Contains("sprite PulledImage Pull_Triangle", next);
            Assert.Contains("text Text (TMP) \"-\"", next);
            Assert.InRange(_pull.CurrentPullOffsetY, -0.05f, 0f);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void AReleaseAfterTheLastImageHasFallenCountsNoSecondPull()
        {
            // The later line for the same key sets the stock to 1; the expected 0 after one pull
            // depends on that.
            StartInB("int\tZENTAREN.Save.BModeStock\t1");
            // The pointer stays pressed for 0.5 s after the image comes out, so the release that
            // follows must not finish a second pull.
            string held = Run("press PullDragArea", "move 234 50 1.5", "wait 0.5");
            string released = Run("release", "wait 0.5", "show");

            // The finish sound is counted across the held and released output together, and it
            // must appear exactly once.
            Assert.Single(Regex.Matches(held + released, "sound pullFinishSe"));
            Assert.Contains("合計:1匹", released);
            Assert.Equal(0, PlayerPrefs.GetInt("ZENTAREN.Save.BModeStock", -1));
            Assert.Equal(1, PlayerPrefs.GetInt("ZENTAREN.Demo.CompletedPullCount", 0));
        }

        [Fact]
        public void ANewImageReadsItsBottomRowWidthAtItsStart()
        {
            StartInB();
            // At 1.88 wide the line falls just under the bottom by float rounding when the image starts.
            PullOutToAReservedWidth(1.88f);

            // With 1.88 reserved against the demo's full width of 2.6, Param7 is 30 × 1.88 / 2.6 ≈
            // 21.69, within 0.3.
            Assert.Equal(30f * 1.88f / 2.6f, Value(Run("show"), "param Param7 "), 0.3f);
        }

        [Fact]
        public void ResistanceComesFromTheWidthAtTheLineAndEasesAfterASustainedHardDrag()
        {
            StartInB();
            PullOutToAReservedWidth(2.6f);

            // At the full width, a fresh probe meets just the resistance the width gives, so the
            // result is about 0.
            Assert.InRange(Probe(), -0.05f, 0.05f);

            Run("press PullDragArea", "move 234 446 0.3", "release");
            // After the 0.3 s drag, a probe meets 0.2 to 0.3 less resistance than the width alone
            // gives.
            Assert.InRange(Probe(), -0.3f, -0.2f);
        }

        [Fact]
        public void DraggingBackUpAddsNothing()
        {
            StartInB();
            Run("press PullDragArea", "move 234 406 0.1");
            float pulled = ImageY();

            // Dragging 100 px up and back to the same point moves the image by at most 0.02. Only
            // a further drag down to 356 pulls it on by more than 0.1.
            Run("move 234 506 0.1", "move 234 406 0.1");
            Assert.InRange(ImageY(), pulled - 0.02f, pulled);

            Run("move 234 356 0.1");
            Assert.True(ImageY() < pulled - 0.1f);
        }

        [Fact]
        public void DragNearTheBestSpeedGetsTheBonus()
        {
            StartInB();

            float y = ImageY();
            // The same screen distance, covered in 0.0625 s, is rated GOOD with the full bonus.
            // Covered in 0.016 s, it is rated FAST with no bonus and must move the image less than
            // 1/1.4 of the GOOD move.
            string good = Run("press PullDragArea", "move 234 406 0.0625", "show");
            float goodMove = y - ImageY();
            Assert.Contains("text Text (TMP) \"GOOD\"", good);
            Assert.Equal(1f, _pull.CurrentOptimalSpeedBonus01);

            y = ImageY();
            string fast = Run("release", "press PullDragArea", "move 234 406 0.016", "show");
            float fastMove = y - ImageY();
            Assert.Contains("text Text (TMP) \"FAST\"", fast);
            Assert.Equal(0f, _pull.CurrentOptimalSpeedBonus01);
            Assert.True(goodMove > fastMove * 1.4f, goodMove + " vs " + fastMove);

            // A longer move, to 356 in 0.083 s, is still GOOD but earns only part of the bonus,
            // 0.6 to 0.7.
            string partial = Run("release", "press PullDragArea", "move 234 356 0.083", "show");
            Assert.Contains("text Text (TMP) \"GOOD\"", partial);
            Assert.InRange(_pull.CurrentOptimalSpeedBonus01, 0.6f, 0.7f);
        }

        [Fact]
        public void ClickBoostPullsAStepAfterTheDelayAndRefusesClicksDuringTheCooldown()
        {
            StartInB();
            int boosts = 0;
            _pull.ClickBoostApplied += () => boosts++;
            Vector3 camera = Camera.main.transform.position;
            float y = ImageY();

            string clicked = Run("click ClickBoostArea", "show");
            // The gauge and its text show a cooldown of 0.6 s, counting down from the click.
            Assert.Contains("image ClickEffect ClickEffect_0 alpha 1.00", clicked);
            Assert.Contains("image ClickGauge fill 1.00", clicked);
            Assert.Contains("text ClickGaugeText \"0.6\"", clicked);
            // Each click boost adds 100 to this saved rate: 0 becomes 100 here, and 1000 becomes
            // 1100 in the long rest test.
            Assert.Equal(100f, PlayerPrefs.GetFloat("ZENTAREN.Save.LongRestResumeRate", 0f));

            // Halfway through the cooldown the gauge is at 0.50 with 0.3 left, and the second
            // click is refused: no effect is shown and the boost count stays 1. The image has
            // barely moved because the step has not landed yet.
            string cooling = Run("wait 0.3", "click ClickBoostArea", "show");
            Assert.Contains("image ClickGauge fill 0.50", cooling);
            Assert.Contains("text ClickGaugeText \"0.3\"", cooling);
            Assert.DoesNotContain("ClickEffect", cooling);
            Assert.Equal(1, boosts);
            Assert.InRange(y - ImageY(), 0f, 0.05f);

            // By 0.75 s after the click, the step lands: the sounds play, the gauge reads OK, the
            // camera shakes, and Param and Param4 change.
            string step = Run("wait 0.45", "show");
            Assert.Contains("sound clickSe", step);
            Assert.Contains("sound clickVoices", step);
            Assert.Contains("text ClickGaugeText \"OK\"", step);
            Assert.NotEqual(camera, Camera.main.transform.position);
            Assert.NotEqual(0f, Value(step, "param Param "));
            Assert.NotEqual(0f, Value(step, "param Param4 "));

            Run("wait 0.3");
            // By 1.05 s the image has moved 1.5 to 2 units, and by 1.25 s the camera is back where
            // it started.
            Assert.InRange(y - ImageY(), 1.5f, 2f);
            Run("wait 0.2");
            Assert.Equal(camera, Camera.main.transform.position);
        }

        [Fact]
        public void WithNoInputRestAndProgressPhasesPullTheImageAndPoseTheCharacter()
        {
            StartInB();
            // A short drag and a release leave the pull without input, so the auto progress
            // controller moves between progress and rest phases.
            Run("press PullDragArea", "move 234 356 0.25", "release");

            WaitUntil(() => _auto.IsProgressing);
            float y = ImageY();
            string progressing = Run("wait 0.3", "show");
            Assert.True(_auto.IsProgressing);
            Assert.True(ImageY() < y);
            // While progressing, the head angle is near -15 and the body angle near 15, each
            // within 1.5, and the power slider reads between 0.1 and 1.
            Assert.InRange(Value(progressing, "param ParamAngleY "), -16.5f, -13.5f);
            Assert.InRange(Value(progressing, "param ParamBodyAngleY "), 13.5f, 16.5f);
            Assert.InRange(Value(progressing, "slider AutoProgressPowerSlider "), 0.1f, 1f);

            WaitUntil(() => !_auto.IsProgressing);
            y = ImageY();
            string resting = Run("wait 0.3", "show");
            Assert.False(_auto.IsProgressing);
            // While resting, the image does not move and both angles sit at -5.
            Assert.Equal(y, ImageY());
            Assert.Equal(-5f, Value(resting, "param ParamAngleY "));
            Assert.Equal(-5f, Value(resting, "param ParamBodyAngleY "));
        }

        [Fact]
        public void ALongRestResumesOnAClickBoostAndCanResumeOnHover()
        {
            StartInB("float\tZENTAREN.Save.LongRestResumeRate\t1000");

            WaitUntil(() => _auto.IsLongResting);
            // Hovering the click area during a long rest plays a voice and sets the hover
            // expression. Progress has not resumed after 0.3 s but has by 1.6 s.
            string hovered = Run("enter ClickBoostArea", "wait 0.3");
            Assert.Contains("sound hoverAutoProgressVoices", hovered);
            Assert.Equal("Hover Auto Resume", _expressions.CurrentExpressionStateName);
            Assert.False(_auto.IsProgressing);
            Run("wait 1.3");
            Assert.True(_auto.IsProgressing);

            Run("exit ClickBoostArea");
            WaitUntil(() => _auto.IsLongResting);
            // A click during a long rest resumes progress at once and adds 100 to the saved rate,
            // 1000 to 1100.
            Run("click ClickBoostArea");
            Assert.True(_auto.IsProgressing);
            Assert.Equal(1100f, PlayerPrefs.GetFloat("ZENTAREN.Save.LongRestResumeRate", 0f));
        }

        [Fact]
        public void TheCharacterReactsToDragFastDragClickAndRestWithTheWidthBlendAppliedLast()
        {
            StartInB();

            // An ordinary drag sets the Drag expression with Param 10 and ParamAngleX -20; a
            // one-frame fast drag sets Fast Drag with Param 20.
            string dragging = Run("press PullDragArea", "move 234 436 0.5", "show");
            Assert.Equal("Drag", _expressions.CurrentExpressionStateName);
            Assert.Equal(10f, Value(dragging, "param Param "));
            Assert.Equal(-20f, Value(dragging, "param ParamAngleX "));

            string fast = Run("release", "press PullDragArea", "move 234 426 0.016", "wait 0.2", "show");
            Assert.Equal("Fast Drag", _expressions.CurrentExpressionStateName);
            Assert.Equal(20f, Value(fast, "param Param "));

            Run("release", "click ClickBoostArea");
            // After a click boost, the expression passes through Click Instant and later reaches
            // Rest Start.
            WaitUntil(() => _expressions.CurrentExpressionStateName == "Click Instant");
            WaitUntil(() => _expressions.CurrentExpressionStateName == "Rest Start");
        }

        [Fact]
        public void TheCharacterBreathesWhileIdle()
        {
            // Start is called without B stock, so no controller fields are set and only the
            // breathing is read.
            Start();
            // Fourteen samples 0.25 s apart span 3.5 s, over which the breath must swing between
            // 0.9 and 1.
            Assert.InRange(BreathSwing(14, "wait 0.25"), 0.9f, 1f);
        }

        [Fact]
        public void AFallBreathesHardThenChoosesTheNextImageWithAWidthFromItsRange()
        {
            // A saved level of 30 widens the range of widths for the next image.
            StartInB("int\tZENTAREN.Save.Level\t30");

            // Two click boosts 0.2 s apart pull the image out and start the fall.
            Run("click ClickBoostArea", "wait 0.2", "click ClickBoostArea");
            WaitUntil(() => _pull.IsFalling);
            Assert.Equal("Fall Start", _expressions.CurrentExpressionStateName);
            // During the fall, twelve samples 0.05 s apart span only 0.6 s and must still show a
            // full swing, so the breathing is fast.
            Assert.InRange(BreathSwing(12, "wait 0.05"), 0.9f, 1f);

            WaitUntil(() => !_pull.IsFalling);
            Assert.Equal("Next Pull Start", _expressions.CurrentExpressionStateName);
            Assert.Equal("Pull_Triangle", _pull.CurrentPullSprite.name);
            float smallest = _pull.GetMinRandomImageWorldWidthForDebug(1);
            float largest = _pull.GetMaxRandomImageWorldWidthForDebug(1);
            // Level 30 is 29 steps above the first: the smallest width is 1.8 + 0.02 × 29 = 2.38
            // and the largest is 2.6 + 0.05 × 29 = 4.05.
            Assert.Equal(1.8f + 0.02f * 29, smallest, 0.001f);
            Assert.Equal(2.6f + 0.05f * 29, largest, 0.001f);
            Assert.InRange(_pull.CurrentImageWorldWidth, smallest, largest);
        }

        private void WaitUntil(Func<bool> condition)
        {
            // This waits up to 600 × 0.05 s = 30 s, and the closing assert turns a condition that
            // never holds into a failure rather than a hang.
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Run("wait 0.05");
            }

            Assert.True(condition());
        }

        // Two click boosts pull the image out; the next one is the demo's image at the given width.
        private void PullOutToAReservedWidth(float width)
        {
            _pull.SetNextPullForDebug(1, width);
            Run("click ClickBoostArea", "wait 0.2", "click ClickBoostArea");
            WaitUntil(() => _pull.IsFalling);
            WaitUntil(() => !_pull.IsFalling);
        }

        private void StartInB(params string[] savedLines)
        {
            // The stock line goes first, then the extra saved lines in the order given.
            string[] lines = new string[savedLines.Length + 1];
            lines[0] = Stock;
            savedLines.CopyTo(lines, 1);
            Start(lines);
            // The scene runs for 2 s before the controllers are looked up.
            Run("wait 2");
            _pull = UnityEngine.Object.FindAnyObjectByType<DragPullGameController>();
            _auto = UnityEngine.Object.FindAnyObjectByType<PullAutoProgressController>();
            _expressions = UnityEngine.Object.FindAnyObjectByType<Live2DExpressionPatternController>();
        }

        // How far ParamBreath swings over the given number of waits.
        private float BreathSwing(int samples, string wait)
        {
            // The starting bounds assume ParamBreath stays within 0 to 1. If every sample is
            // equal, the swing is 0.
            float min = 1f;
            float max = 0f;
            for (int i = 0; i < samples; i++)
            {
                float breath = Value(Run(wait, "show"), "param ParamBreath ");
                min = Mathf.Min(min, breath);
                max = Mathf.Max(max, breath);
            }

            return max - min;
        }

        // A one-frame fast drag (no speed bonus) from a new press: returns the resistance it met minus the
        // one the width at the line gives (1 + 2.5 x width ratio).
        private float Probe()
        {
            // For example, a width ratio of 0.4 gives 1 + 2.5 × 0.4 = 2. A probe that moves the
            // image 0.5 units meets 1 / 0.5 = 2, so it returns 0.
            float widthResistance = 1f + 2.5f * _pull.GetCurrentPullWidthRatio();
            float y = ImageY();
            Run("press PullDragArea", "move 234 356 0.016");
            // The resistance met is the reciprocal of the distance the image moved; if it did not
            // move, this float division gives infinity.
            float met = 1f / (y - ImageY());
            Run("release");
            return met - widthResistance;
        }

        private static float ImageY()
        {
            // The pulled image's world y; it falls as the image is pulled down.
            return Find<SpriteRenderer>("PulledImage").transform.position.y;
        }

    }
}
