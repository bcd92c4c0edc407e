/*
 * Drives the demo through named UI objects, mostly with Japanese names. It checks the printed show
 * lines, live components and the saved file, whose lines are type, key and value separated by
 * tabs. PullOnce performs one pull, RunUntil polls in 0.1 s steps until a line appears, and
 * SavedKeys reads the keys straight from the file. Calling Start again without lines restarts on
 * the file the earlier session left, which is how saving and loading are checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ZENTAREN.Tests
{
    // The debug panel, settings and window size, help, save-data delete, the demo trial and the audio,
    // driven through the example's demo scene.
    public sealed class SystemTests : DemoTest
    {
        private const string Stock = "int\tZENTAREN.Save.BModeStock\t";

        [Fact]
        public void F5DebugPanelChangesLevelAndStockReservesTheNextImageOnceAndTogglesClickCooldown()
        {
            Start();
            Run("wait 2");
            DragPullGameController pull = UnityEngine.Object.FindAnyObjectByType<DragPullGameController>(FindObjectsInactive.Include);
            ClickBoostArea clickArea = UnityEngine.Object.FindAnyObjectByType<ClickBoostArea>(FindObjectsInactive.Include);

            // Worked case: level 1, plus 2, minus 1 gives 2. Stock 0, plus 3, minus 1 gives 2.
            string changed = Run("key F5", "click レベル+ボタン", "click レベル+ボタン", "click レベル-ボタン",
                "click ストック+ボタン", "click ストック+ボタン", "click ストック+ボタン", "click ストック-ボタン", "show");
            Assert.Contains("panel DebugPanel", changed);
            Assert.Contains("text LevelText \"Lv.2\"", changed);
            Assert.Contains("text StockText \"ストック:<size=160%>2</size>\"", changed);

            // Two steps forward select the third of four images, shown as 3/4. One size step is
            // expected to land on that image's maximum width.
            string reserved = Run("click 次引き抜き画像次ボタン", "click 次引き抜き画像次ボタン", "click 次引き抜きサイズ増ボタン",
                "click 次引き抜き予約ボタン", "click クリックCT無効ボタン", "show");
            float maxWidth = pull.GetMaxRandomImageWorldWidthForDebug(2);
            Assert.Contains("text 次引き抜き画像値 \"3/4 Pull_Narrow\"", reserved);
            Assert.Contains($"text 次引き抜きサイズ値 \"{maxWidth:0.00}\"", reserved);
            Assert.Contains("text 次引き抜き予約状態 \"次回予約済み\"", reserved);
            Assert.Contains("text Text \"クリックCT無効:ON\"", reserved);
            Assert.True(clickArea.CooldownDisabledForDebug);

            // The next new image (entering B mode) is the reserved one, at the chosen size; a click leaves no cooldown.
            string bMode = Run("key F5", "click ModeButton", "wait 1.5", "click ClickBoostArea", "show");
            Assert.DoesNotContain("DebugPanel", bMode);
            Assert.Contains("sprite PulledImage Pull_Narrow", bMode);
            // Exact equality: the reserved width is used exactly as chosen.
            Assert.Equal(maxWidth, pull.CurrentImageWorldWidth);
            Assert.Contains("image ClickEffect", bMode);
            Assert.Contains("image ClickGauge fill 0.00", bMode);

            // Only once: the image after it is the trial's fixed one again.
            Assert.Contains("sprite PulledImage Pull_Triangle", PullOnce("wait 2", "show"));

            // With the toggle back off, the click's gauge shows fill 1.00 instead of 0.00, and the
            // label reads OFF once the panel is reopened.
            string cooldownBack = Run("key F5", "click クリックCT無効ボタン", "key F5", "click ClickBoostArea", "show");
            Assert.Contains("text Text \"クリックCT無効:OFF\"", Run("key F5", "show"));
            Assert.False(clickArea.CooldownDisabledForDebug);
            Assert.Contains("image ClickGauge fill 1.00", cooldownBack);
        }

        [Fact]
        public void ADebugPanelControllerThatIsItsOwnPanelDoesNotSwitchItselfOff()
        {
            Start();
            GameObject panel = new GameObject("DebugPanelWithController");
            // AddComponent runs the controller's Awake and OnEnable at once on this active object.
            // The object still being active shows it did not switch itself off.
            panel.AddComponent<DebugPanelController>();
            Assert.True(panel.activeSelf);
        }

        [Fact]
        public void SettingsButtonOpensPanelWhoseSlidersSetVolumesSizeButtonsSetTheWindowAndQuitQuits()
        {
            Start();
            Run("wait 2");

            string opened = Run("click SettingsButton", "slide SE音量スライダー 0.8", "slide ボイス音量スライダー 0.6", "show");
            Assert.Contains("panel SettingsPanel", opened);
            Assert.Contains("slider SE音量スライダー 0.80 of 0.00..1.00", opened);
            Assert.Contains("slider ボイス音量スライダー 0.60 of 0.00..1.00", opened);
            // The sliders set the audio controller's volumes directly.
            Assert.Equal(0.8f, GameAudioController.Instance.SeVolume);
            Assert.Equal(0.6f, GameAudioController.Instance.VoiceVolume);

            // Each size click prints only its window line, trimmed of the trailing newline. The
            // button just chosen is then wider than the one chosen before it.
            Assert.Equal("window 360x640", Run("click 画面サイズ小ボタン").Trim());
            Assert.True(Width("画面サイズ小ボタン") > Width("画面サイズ中ボタン"));
            Assert.Equal("window 562x1000", Run("click 画面サイズ大ボタン").Trim());
            Assert.True(Width("画面サイズ大ボタン") > Width("画面サイズ小ボタン"));
            Assert.Equal("window 468x832", Run("click 画面サイズ中ボタン").Trim());
            Assert.True(Width("画面サイズ中ボタン") > Width("画面サイズ大ボタン"));

            // Both the close button and a second click on the settings button hide the panel.
            Assert.DoesNotContain("SettingsPanel", Run("click 閉じるボタン", "show"));
            Assert.DoesNotContain("SettingsPanel", Run("click SettingsButton", "click SettingsButton", "show"));
            Assert.Equal("quit", Run("click SettingsButton", "click 終了ボタン").Trim());
            Assert.True(PlayerHost.QuitRequested);
        }

        [Fact]
        public void HelpPanelIsHiddenAtStartAndOpensAndCloses()
        {
            Start();

            Assert.DoesNotContain("HelpPanel", Run("wait 2", "show"));
            Assert.Contains("panel HelpPanel", Run("click HelpButton", "show"));
            Assert.DoesNotContain("HelpPanel", Run("click HelpCloseButton", "show"));
        }

        [Fact]
        public void HoldingDataDeleteTwoSecondsAsksAndConfirmResetsTheSavedProgress()
        {
            // Seeds level 3, one stock, a resume rate of 0.5 and a tally of 4 Pull_Rect.
            Start("int\tZENTAREN.Save.Level\t3", Stock + "1", "float\tZENTAREN.Save.LongRestResumeRate\t0.5",
                "int\tZENTAREN.Save.PullCount.Total\t4", "string\tZENTAREN.Save.PullCount.Order\tPull_Rect",
                "int\tZENTAREN.Save.PullCount.Sprite.Pull_Rect\t4");
            Assert.Contains("text LevelText \"Lv.3\"", Run("wait 2", "click SettingsButton", "show"));

            // Pressing changes the button label while it is held. Releasing early restores the
            // label and opens no confirmation.
            Assert.Contains("text Text \"長押し\\n1.5秒\"", Run("press データ削除", "wait 0.5", "show"));
            string early = Run("release", "wait 2", "show");
            Assert.Contains("text Text \"データ削除\"", early);
            Assert.DoesNotContain("削除確認パネル", early);

            // Holding for 2.1 s passes the two seconds and brings up the question. Cancel closes
            // it without deleting anything.
            string asked = Run("press データ削除", "wait 2.1", "release", "show");
            Assert.Contains("text 確認メッセージ \"セーブデータを削除しますか？\"", asked);
            Assert.DoesNotContain("削除確認パネル", Run("click キャンセル", "show"));

            // Confirming resets every shown value and the live resume rate, locks the button and
            // removes the level key from the file.
            string deleted = Run("press データ削除", "wait 2.1", "release", "click 消す", "show");
            Assert.Contains("text 確認メッセージ \"データの削除が完了しました\"", deleted);
            Assert.Contains("button データ削除 locked", deleted);
            Assert.Contains("text Text \"削除済み\"", deleted);
            Assert.Contains("text LevelText \"Lv.1\"", deleted);
            Assert.Contains("text StockText \"ストック:<size=160%>0</size>\"", deleted);
            Assert.Contains("text PullCountText \"<size=140%>合計:0匹</size>\"", deleted);
            Assert.Equal(0f, UnityEngine.Object.FindAnyObjectByType<PullAutoProgressController>().LongRestResumeRate);
            Assert.DoesNotContain("ZENTAREN.Save.Level", System.IO.File.ReadAllText(PrefsPath));
        }

        [Fact]
        public void DataDeleteRemovesExactlyTheProgressKeysAndKeepsVolumesAndWindowSize()
        {
            // Volume and window settings, which the delete must keep.
            string[] kept =
            {
                "float\tZENTAREN.SeVolume\t0.7", "float\tZENTAREN.VoiceVolume\t0.4",
                "int\tZENTAREN.WindowWidth\t360", "int\tZENTAREN.WindowHeight\t640"
            };
            Start(kept.Concat(new[]
            {
                Stock + "2", "string\tZENTAREN.Save.PullCount.Order\tPull_Rect",
                "int\tZENTAREN.Save.PullCount.Sprite.Pull_Rect\t3", "int\tZENTAREN.Save.PullCount.Sprite.Pull_Diamond\t1",
                "int\tZENTAREN.Save.PullCount.Total\t4"
            }).ToArray());

            // A real pull saves the level, experience, stock, resume rate, tally and the trial's count.
            Run("wait 2");
            PullOnce("wait 2");
            string[] progress =
            {
                "ZENTAREN.Save.Level", "ZENTAREN.Save.ExperienceInLevel", "ZENTAREN.Save.BModeStock",
                "ZENTAREN.Save.LongRestResumeRate", "ZENTAREN.Save.PullCount.Total", "ZENTAREN.Save.PullCount.Order",
                "ZENTAREN.Save.PullCount.Sprite.Pull_Rect", "ZENTAREN.Save.PullCount.Sprite.Pull_Diamond",
                "ZENTAREN.Save.PullCount.Sprite.Pull_Triangle", "ZENTAREN.Demo.CompletedPullCount"
            };
            // The file must hold exactly the four kept keys plus the ten progress keys, so a pull
            // saves nothing else. This includes a tally key for Pull_Triangle, an image not in the
            // seeded tally.
            Assert.Equal(kept.Select(line => line.Split('\t')[1]).Concat(progress).OrderBy(key => key), SavedKeys());

            Run("click SettingsButton", "press データ削除", "wait 2.1", "release", "click 消す");
            // After the delete only the four kept lines remain, with their values unchanged.
            // Sorting makes line order irrelevant.
            Assert.Equal(kept.OrderBy(line => line), File.ReadAllLines(PrefsPath).OrderBy(line => line));
        }

        [Fact]
        public void TwoPullsOfTheFixedImageBringTheEndingWhoseQuitButtonQuitsAndANewStartShowsItAtOnce()
        {
            Start(Stock + "3");

            // The trial's first image is Pull_Triangle, and so is the one after the first pull.
            // The second pull starts the ending.
            Assert.Contains("sprite PulledImage Pull_Triangle", Run("wait 2", "show"));
            Assert.Contains("sprite PulledImage Pull_Triangle", PullOnce("wait 2", "show"));
            string fading = PullOnce("wait 0.2", "show");
            Assert.Contains("text PullCountText \"<size=140%>合計:2匹</size>\\nPull_Triangle:2匹\"", fading);
            // 0.2 s after the second pull the ending text is still fading in, with an alpha below
            // 1.
            Assert.Contains("text Loading \"体験版はここまで\" alpha 0.", fading);

            string ending = Run("wait 1", "show");
            Assert.Contains("image Fade alpha 1.00", ending);
            Assert.Contains("image Logo Logo_Rect alpha 1.00", ending);
            Assert.Contains("text Loading \"体験版はここまで\" alpha 1.00", ending);
            Assert.Contains("text Text \"QUIT GAME\" alpha 1.00", ending);
            Assert.True(ending.IndexOf("button QUITGAME interactable", StringComparison.Ordinal) > ending.IndexOf("image Fade", StringComparison.Ordinal));

            // Stock is left, but new pulls stay locked; the ending's fade panel takes the mode button's click.
            Run("click ModeButton", "wait 2");
            // Stock went from 3 to 1 over the two pulls. A further pull neither changes the tally
            // nor shows an image.
            string locked = PullOnce("wait 2", "show");
            Assert.Contains("text StockText \"ストック:<size=160%>1</size>\"", locked);
            Assert.Contains("合計:2匹", locked);
            Assert.DoesNotContain("sprite PulledImage", locked);
            Assert.Equal("quit", Run("click QUITGAME").Trim());

            Start();
            // On restart the ending shows after only 0.1 s, before the two-second loading would
            // finish, and pulls stay locked.
            string again = Run("wait 0.1", "show");
            Assert.Contains("text Loading \"体験版はここまで\"", again);
            Assert.Contains("button QUITGAME interactable", again);
            Assert.Contains("合計:2匹", PullOnce("wait 2", "show"));
        }

        [Fact]
        public void TrialCountIsKeptAcrossStarts()
        {
            // One pull is saved in the trial count. After the restart the ending stays absent
            // until one more pull brings the count to two.
            Start(Stock + "2");
            Run("wait 2");
            PullOnce("wait 2");

            Start();
            Assert.DoesNotContain("体験版はここまで", Run("wait 2", "show"));
            Assert.Contains("text Loading \"体験版はここまで\"", PullOnce("wait 1", "show"));
        }

        [Fact]
        public void AmbientLoopsFromTheStartEventsPlaySoundAndVoiceAndIdleVoicesAlternate()
        {
            Start();
            // Right after Start, with no wait, the first source already loops the ambient clip.
            AudioSource[] sources = GameAudioController.Instance.GetComponents<AudioSource>();
            Assert.True(sources[0].isPlaying && sources[0].loop);
            Assert.Equal("ambientClip", sources[0].clip.name);

            // The A sprite reaching the top plays its sound as a one-shot object and its voice, faded in.
            string top = RunUntil("sound aSpriteTopVoices", 10f);
            Assert.Contains("sound aSpriteTopSe volume 0.30", top);
            Assert.Contains("sound aSpriteTopVoices volume 0.00", top);
            Assert.NotNull(Find<AudioSource>("SE_aSpriteTopSe"));
            Run("wait 0.1");
            Assert.Equal("aSpriteTopVoices", sources[1].clip.name);
            Assert.Equal(0.3f, sources[1].volume);
            Run("wait 0.6");
            // The one-shot sound object exists only briefly and is gone 0.7 s after it was seen.
            Assert.Null(Find<AudioSource>("SE_aSpriteTopSe"));

            // Holding the A sprite still leaves only idle voices: every 8 to 18 s after the last one ends.
            Run("press 234 700");
            var idle = new List<KeyValuePair<float, string>>();
            for (float waited = 0f; waited < 60f; waited += 0.1f)
            {
                foreach (string line in Run("wait 0.1").Split('\n'))
                {
                    if (line.StartsWith("sound idleVoices", StringComparison.Ordinal))
                    {
                        // Time.time gives each idle voice's game time, and the second word of the
                        // line is its clip name.
                        idle.Add(new KeyValuePair<float, string>(Time.time, line.Split(' ')[1]));
                    }
                }
            }

            // With gaps of at most 18.6 s, 60 s must yield at least three voices. Each one must
            // differ from the one before it.
            Assert.True(idle.Count >= 3);
            for (int i = 1; i < idle.Count; i++)
            {
                Assert.InRange(idle[i].Key - idle[i - 1].Key, 8.5f, 18.6f);
                Assert.NotEqual(idle[i - 1].Value, idle[i].Value);
            }
        }

        [Fact]
        public void VolumesAndWindowSizeAreSavedAndLoadedAtTheNextStartCappedByTheDisplay()
        {
            Start();
            Run("wait 2", "click SettingsButton", "slide SE音量スライダー 0.8", "slide ボイス音量スライダー 0.6", "click 画面サイズ大ボタン");

            Start();
            string loaded = Run("wait 2", "click SettingsButton", "show");
            Assert.Contains("slider SE音量スライダー 0.80", loaded);
            Assert.Contains("slider ボイス音量スライダー 0.60", loaded);
            Assert.Equal(0.6f, GameAudioController.Instance.VoiceVolume);
            // The show output ends with the restored large window size. The saved SE volume of 0.8
            // also applies to the next top sound.
            Assert.EndsWith("window 562x1000", loaded.Trim());
            Assert.True(Width("画面サイズ大ボタン") > Width("画面サイズ中ボタン"));
            Assert.Contains("sound aSpriteTopSe volume 0.80", RunUntil("sound aSpriteTopSe", 10f));
        }

        // A real pull: press the drag area, drag down through the line, release; then the given commands.
        private string PullOnce(params string[] then)
        {
            // Unlike RunPull in the progress tests there is no hold partway: one move goes
            // straight to 234,176.
            return Run(new[] { "press PullDragArea", "move 234 176 0.3", "release" }.Concat(then).ToArray());
        }

        private string RunUntil(string expected, float maxSeconds)
        {
            // Adds up each step's output and stops once the expected text appears or after about
            // maxSeconds of 0.1 s waits. It never fails by itself, so callers assert on the
            // result.
            string printed = string.Empty;
            for (float waited = 0f; waited < maxSeconds && !printed.Contains(expected); waited += 0.1f)
            {
                printed += Run("wait 0.1");
            }

            return printed;
        }

        private IEnumerable<string> SavedKeys()
        {
            return File.ReadAllLines(PrefsPath).Select(line => line.Split('\t')[1]).OrderBy(key => key);
        }

        private static float Width(string name)
        {
            // sizeDelta.x is compared only between buttons, to tell which one is wider.
            return Find<RectTransform>(name).sizeDelta.x;
        }
    }
}
