/*
 * Seeds saved stock and waits two seconds for the loading fade to clear. Then it performs pulls
 * and reads the printed show lines and live scene components. Level checks replay the rule that
 * leaving level n costs 100 times 1.18 to the power n minus 1. Calling Start again with no lines
 * checks what the session wrote to the saved file.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ZENTAREN.Tests
{
    // What follows a B-mode pull: experience and levels, toasts, the level-up banner, the tally,
    // sprite sequences and motion trails. Each test starts in B mode from saved stock.
    public sealed class ProgressTests : DemoTest
    {
        private const string Stock = "int\tZENTAREN.Save.BModeStock\t2";

        // One quick pull with the drag area, then the given commands.
        private string RunPull(params string[] then)
        {
            // The three fixed pull steps come first, so any extra commands are copied in from
            // index 3.
            string[] commands = new string[3 + then.Length];
            commands[0] = "press PullDragArea";
            commands[1] = "move 234 176 0.3";
            commands[2] = "release";
            then.CopyTo(commands, 3);
            return Run(commands);
        }

        [Fact]
        public void ClickBoostAndScoreTicksShowMovingFadingToastsAndAPullGivesAtLeastFiveExperience()
        {
            Start(Stock);
            Run("wait 2");

            // The click toast starts at full alpha. Half a second later it is partly faded and has
            // moved more than 50 units to the right.
            Assert.Contains("text ScoreToast \"-12\" alpha 1.00", Run("click ClickBoostArea", "show"));
            float startX = Find<RectTransform>("ScoreToast").anchoredPosition.x;
            Assert.Matches("text ScoreToast \"-12\" alpha 0\\.[1-9]", Run("wait 0.5", "show"));
            Assert.True(Find<RectTransform>("ScoreToast").anchoredPosition.x > startX + 50f);

            // After the first move and 0.3 s of holding, a positive score toast already shows. The
            // following move and release finish that same pull.
            Assert.Matches("text ScoreToast \"\\+[0-9.]+\" alpha 0.99", Run("press PullDragArea", "move 234 443 0.0167", "wait 0.3", "show"));
            string pulled = Run("move 234 176 0.3", "release", "show");
            Assert.Contains("text ExperienceToast \"EXP +5\"", pulled);
            // EXP +5 lands on a level-1 bar whose maximum is 100, which is 100 times 1.18 to the
            // power 0.
            Assert.Contains("slider ExperienceSlider 5.00 of 0.00..100.00", pulled);
            Assert.Contains("text ExperienceToast \"EXP +5\" alpha 0.00", Run("wait 1", "show"));
        }

        [Fact]
        public void AToastStartsFromItsOwnPlaceAfterARoundTripThroughAMode()
        {
            // The first pull spends the single stock, so the debug panel adds one before the
            // return to B mode.
            Start("int\tZENTAREN.Save.BModeStock\t1");
            Run("wait 2");
            RunPull("wait 1.5", "click ModeButton", "wait 2", "key F5", "click ストック+ボタン", "key F5", "click ModeButton", "wait 2");

            RunPull();
            // The second toast must start near a height of 110 to 120, not where the first toast's
            // animation ended.
            Assert.InRange(Find<RectTransform>("ExperienceToast").anchoredPosition.y, 110f, 120f);
        }

        [Fact]
        public void PullPastTheNextLevelShowsTheBannerAndTheNewLevelWhichANewStartKeeps()
        {
            Start(Stock, "int\tZENTAREN.Save.Level\t1", "float\tZENTAREN.Save.ExperienceInLevel\t97");
            Assert.Contains("slider ExperienceSlider 97.00 of 0.00..100.00", Run("wait 2", "show"));

            // Worked case: 97 plus the 5 gained reaches the level-1 cost of 100. That leaves level
            // 2 with 2 experience toward 118, which is 100 times 1.18.
            string levelUp = RunPull("wait 0.4", "show");
            Assert.Contains("sound levelUpSe", levelUp);
            Assert.Contains("text LevelText \"Lv.2\"", levelUp);
            Assert.Contains("slider ExperienceSlider 2.00 of 0.00..118.00", levelUp);
            Assert.Contains("text LevelUpText \"レベルアップ!\" alpha 1.00", levelUp);
            Assert.Contains("text LevelUpEffectText_1 \"・引き抜き画像 +1\"", levelUp);
            Assert.Contains("text LevelUpEffectText_2 \"・クリック待ち時間 0.6秒 → 0.57秒\"", levelUp);
            Assert.Contains("text LevelUpEffectText_3 \"・画像サイズ 1.82～2.65\"", levelUp);
            Assert.DoesNotContain("LevelUpEffectText_4", levelUp);
            // The banner's x is recorded so the next check can show it slid more than 100 units
            // left while fading out.
            float bannerX = Find<RectTransform>("LevelUpText").anchoredPosition.x;

            Assert.Contains("text LevelUpText \"レベルアップ!\" alpha 0.00", Run("wait 1.5", "show"));
            Assert.True(Find<RectTransform>("LevelUpText").anchoredPosition.x < bannerX - 100f);

            Start();
            string restarted = Run("wait 2", "show");
            Assert.Contains("text LevelText \"Lv.2\"", restarted);
            Assert.Contains("slider ExperienceSlider 2.00 of 0.00..118.00", restarted);
        }

        [Fact]
        public void ALongPullGainsSeveralLevelsEachNeeding100Times1Point18PowLevelMinusOne()
        {
            Start(Stock, "int\tZENTAREN.Save.Level\t1", "float\tZENTAREN.Save.ExperienceInLevel\t99");
            // Holding at the first move's point for 8 s before finishing lets a single pull earn
            // enough to pass several levels.
            Run("wait 2", "press PullDragArea", "move 234 443 0.0167", "wait 8");
            string pulled = Run("move 234 176 0.3", "release", "wait 1", "show");

            float earned = float.Parse(Regex.Match(pulled, "EXP \\+([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            // Replays the level rule on the printed gain. Example: a gain of 150 gives 249. Minus
            // 100 leaves 149 at level 2, minus 118 leaves 31 at level 3, and 31 is below 139.24,
            // so the loop stops.
            int level = 1;
            float experience = 99f + earned;
            while (experience >= 100f * Mathf.Pow(1.18f, level - 1))
            {
                experience -= 100f * Mathf.Pow(1.18f, level - 1);
                level++;
            }

            Assert.True(level >= 3, "a single pull should pass two levels, earned " + earned);
            Assert.Equal(level, PlayerPrefs.GetInt("ZENTAREN.Save.Level", 0));
            Assert.Equal(experience, PlayerPrefs.GetFloat("ZENTAREN.Save.ExperienceInLevel", 0f), 0.06f);
            Assert.Contains("text LevelText \"Lv." + level + "\"", pulled);
            // The bar's maximum is that level's cost in two decimals, such as 139.24 at level 3.
            Assert.Contains("of 0.00.." + (100f * Mathf.Pow(1.18f, level - 1)).ToString("0.00", CultureInfo.InvariantCulture), pulled);
        }

        [Fact]
        public void ASavedLevelAppliesItsPerks()
        {
            Start(Stock, "int\tZENTAREN.Save.Level\t2");
            Assert.Contains("text LevelText \"Lv.2\"", Run("wait 2", "show"));

            DragPullGameController pull = Object.FindAnyObjectByType<DragPullGameController>();
            // These values match the level-2 perk lines on the level-up banner: three selectable
            // images, a 0.57 s click wait, and widths 1.82 to 2.65 for image 0.
            Assert.Equal(3, pull.SelectablePullSpriteCount);
            Assert.Equal(0.57f, Object.FindAnyObjectByType<ClickBoostArea>().ClickCooldownSeconds, 0.001f);
            Assert.Equal(1.82f, pull.GetMinRandomImageWorldWidthForDebug(0), 0.001f);
            Assert.Equal(2.65f, pull.GetMaxRandomImageWorldWidthForDebug(0), 0.001f);
        }

        [Fact]
        public void FinishedPullsAreTalliedPerImageAndANewStartShowsTheSavedTally()
        {
            Start(Stock);
            Assert.Contains("text PullCountText \"<size=140%>合計:0匹</size>\"", Run("wait 2", "show"));

            RunPull("wait 2");
            // Captures the whole quoted tally after the second pull. Its line breaks print as a
            // backslash followed by n, which the patterns match literally.
            string tally = Regex.Match(RunPull("show"), "text PullCountText \"[^\"]*\"").Value;
            Assert.StartsWith("text PullCountText \"<size=140%>合計:2匹</size>\\nPull_", tally);
            int perImage = 0;
            foreach (Match line in Regex.Matches(tally, "\\\\nPull_\\w+:(\\d+)匹"))
            {
                perImage += int.Parse(line.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            // Whichever images were drawn, their counts must add up to the total of 2.
            Assert.Equal(2, perImage);

            Start();
            Assert.Contains(tally, Run("wait 2", "show"));
        }

        [Fact]
        public void SequencesPlayFrameByFrameOnPooledRenderersWithTheirSoundsAndHide()
        {
            Start(Stock);
            Run("wait 2");
            Assert.NotNull(Find<SpriteRenderer>("PullSequencePlayer_Instance02"));

            Assert.Contains("sound pullingSequenceSe", Run("press PullDragArea", "move 234 443 0.0167", "wait 3", "release"));

            string clickStart = Run("click ClickBoostArea", "wait 0.7", "show");
            // Order matters here: the click sound at 0.30, then an optional click voice line, then
            // the sequence sound. The \r? allows Windows line endings.
            Assert.Matches("sound clickSe volume 0.30\r?\n(sound clickVoices .*\n)?sound pullingSequenceSe", clickStart);
            Assert.Matches("sprite PullSequencePlayer\\S* Seq_Pulling[AB]_0 ", clickStart);
            Assert.Matches("sprite PullSequencePlayer\\S* Seq_Pulling[AB]_1 ", Run("wait 0.05", "show"));
            Assert.DoesNotContain("Seq_", Run("wait 0.1", "show"));

            string finished = RunPull();
            Assert.Contains("sound pullFinishSe", finished);
            Assert.Contains("sound pullFinishVoices", finished);
            string ready = Run("wait 1.5");
            Assert.Contains("sound pullStartSequenceSe", ready);
            Assert.Contains("sound pullStartVoices", ready);
            Assert.DoesNotContain("Seq_", Run("show"));
        }

        [Fact]
        public void ClickProgressAndTheFallLeaveFadingTrailCopiesOfThePulledImage()
        {
            Start(Stock);
            Run("wait 2");

            string clickStart = Run("click ClickBoostArea", "wait 0.75", "show");
            // The \1 back-reference requires the first trail to have the same scale as the
            // full-alpha line before it. The trail must also sit at x 0 with alpha 0.1 to 0.3.
            Assert.Matches("scale (\\S+) alpha 1.00\\s+sprite PulledImage_Trail_1 Pull_\\w+ at \\(0.00, [0-9.-]+\\) scale \\1 alpha 0\\.[1-3]", clickStart);
            Assert.DoesNotContain("_Trail_", Run("wait 2", "show"));

            string falling = RunPull("wait 0.1", "show");
            float imageY = float.Parse(Regex.Match(falling, "sprite PulledImage \\S+ at \\(0.00, ([0-9.-]+)\\)").Groups[1].Value, CultureInfo.InvariantCulture);
            MatchCollection trails = Regex.Matches(falling, "sprite PulledImage_Trail_\\d \\S+ at \\(0.00, ([0-9.-]+)\\)");
            // Shortly into the fall at least two trails exist, each higher than the image, so they
            // lag behind its downward motion.
            Assert.True(trails.Count >= 2);
            foreach (Match trail in trails)
            {
                Assert.True(float.Parse(trail.Groups[1].Value, CultureInfo.InvariantCulture) > imageY);
            }

            Assert.DoesNotContain("_Trail_", Run("wait 1", "show"));
        }
    }
}
