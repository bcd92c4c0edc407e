/*
 * Drives the demo's A mode with scripted pointer input and waits, then checks the printed scene
 * state, the saved preferences file and Time.timeScale. The tests cover the A sprite's drag limits
 * and line crossing, its rise to the top, the movement gauge filling and draining, the B stock a
 * full gauge earns, and switching modes, including a refused switch with no stock and a switch
 * that waits for the current pull to end. Each test calls Start, some of them with tab-separated
 * saved lines, and reads numbers out of the show text by the words that precede them.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ZENTAREN.Tests
{
    // A mode: the A sprite, its line and top reactions, the movement gauge, B stock and the mode switch.
    public sealed class AModeTests : DemoTest
    {
        /// <summary>
        /// Tab-separated "int" lines with this key are passed to Start as saved stock and are
        /// looked for in the file at PrefsPath after a save.
        /// </summary>
        private const string StockKey = "ZENTAREN.Save.BModeStock";
        /// <summary>
        /// The screen pixels per world unit that the test assumes when it turns a wanted sprite
        /// height into a pointer position.
        /// </summary>
        private const float PixelsPerUnit = 83.2f;

        [Fact]
        public void DragMovesTheASpriteVerticallyWithinItsLimitsAndTheLineSetsParam7OnlyWhereItCrossesTheSprite()
        {
            Start();
            // Before any drag the line does not cross the sprite, so Param7 reads 0.
            Assert.Equal(0f, Value(Run("wait 1.2", "show"), "param Param7 "));
            Run("wait 0.3", "press 234 416", "wait 0.02");
            float startY = Find<Transform>("ASprite").position.y;
            Assert.True(startY > -1.5f);

            // A drag far below stops the sprite at its lower limit of -4.50, where Param7 is still
            // 0.
            string down = Run("move 400 -400 0.5", "show");
            Assert.Contains("sprite ASprite ASprite_Triangle at (0.00, -4.50)", down);
            Assert.Equal(0f, Value(down, "param Param7 "));

            // This moves the pointer by the wanted sprite height change in pixels: with startY
            // -1.5, (-2.98 + 1.5) × 83.2 = -123.136, so the pointer goes to y 292.864.
            float lineY = 416f + (-2.98f - startY) * PixelsPerUnit;
            string up = Run("move 234 " + lineY.ToString(CultureInfo.InvariantCulture) + " 0.3", "show");
            Assert.Contains("sprite ASprite ASprite_Triangle at (0.00, -2.98)", up);
            Assert.Contains("sound aSpriteLinePassSe", up);
            Assert.Contains("sound aSpriteLinePassVoices", up);
            // Where the line crosses the sprite, the pass sound and voice play and Param7 is 15,
            // checked to one decimal place.
            Assert.Equal(15f, Value(up, "param Param7 "), 1);

            Run("release", "wait 0.3");
            // After release the sprite rises back above -2.5 within 0.3 s.
            Assert.True(Find<Transform>("ASprite").position.y > -2.5f);
        }

        [Fact]
        public void RisingToTheTopPushesParam4AndPlaysATopPatternWithSoundAndSequence()
        {
            Start();
            string rising = Run("wait 2.2", "show");
            // After 2.2 s with no input, the sprite has risen to between 2.7 and 3.5, Param4 is
            // pushed to between 1 and 15, and the top sound, voice and pulling sequence start.
            Assert.InRange(Value(rising, "sprite ASprite ASprite_Triangle at (0.00, "), 2.7f, 3.5f);
            Assert.InRange(Value(rising, "param Param4 "), 1f, 15f);
            Assert.Contains("sound aSpriteTopSe", rising);
            Assert.Contains("sound aSpriteTopVoices", rising);
            Assert.Contains("sprite PullSequencePlayer Seq_Pulling", rising);

            // The trailing space keeps this prefix from matching Param4 or Param7.
            Assert.Equal(20f, Value(Run("wait 0.1", "show"), "param Param "), 0);

            string held = Run("wait 0.6", "show");
            Assert.Contains("sprite ASprite ASprite_Triangle at (0.00, 3.50)", held);
            // Held at the top limit of 3.50, Param4 returns to 0.
            Assert.Equal(0f, Value(held, "param Param4 "));
        }

        [Fact]
        public void FullGaugeFlashesTrailsMovesToTheTopPlaysTheTopSequenceAndDrainsOverTwoSeconds()
        {
            Start();
            int filled = 0;
            Find<AModeMovementGaugeController>("AModeGauge").GaugeFilled += () => filled++;
            // At 3.7 s the gauge reads between 0.8 and 0.99 and GaugeFilled has not fired; 0.15 s
            // later it has fired exactly once.
            Assert.InRange(Value(Run("wait 3.7", "show"), "slider A_Slider "), 0.8f, 0.99f);
            Assert.Equal(0, filled);

            string full = Run("wait 0.15", "show");
            Assert.Equal(1, filled);
            Assert.Contains("sound gaugeMaxSe", full);
            Assert.Contains("sound gaugeMaxVoices", full);
            Assert.InRange(Value(full, "sprite flash_0 Flash_White at (0.00, 0.00) scale 18.00 alpha "), 0.05f, 0.35f);
            Assert.Contains("sprite ASprite_Trail_1 ASprite_Triangle", full);

            string top = Run("wait 0.17", "show");
            Assert.Contains("sprite ASprite ASprite_Triangle at (0.00, 3.50)", top);
            Assert.Contains("sprite PullSequencePlayer_OneShot", top);
            Assert.Contains("Seq_GaugeTop", top);
            // During the gauge top sequence Param is -20, the opposite of the 20 seen in the
            // ordinary top reaction.
            Assert.Equal(-20f, Value(top, "param Param "));

            // The drain takes about two seconds: near half after 0.9 s, then 0 after 1.9 s, with
            // the sprite back at -1.50 and no second GaugeFilled.
            Assert.InRange(Value(Run("wait 0.9", "show"), "slider A_Slider "), 0.4f, 0.6f);
            string drained = Run("wait 1", "show");
            Assert.Equal(0f, Value(drained, "slider A_Slider "));
            Assert.Contains("sprite ASprite ASprite_Triangle at (0.00, -1.50)", drained);
            Assert.Equal(1, filled);

            // Destroying the trail emitter removes its trail sprites within 0.1 s.
            Object.Destroy(Find<SpriteMotionTrailEmitter>("ASprite"));
            Run("wait 0.1");
            Assert.Null(Find<SpriteRenderer>("ASprite_Trail_1"));
        }

        [Fact]
        public void FullGaugeAddsSavedStockAndTheModeButtonFadesToBMode()
        {
            Start();
            string filled = Run("wait 4", "show");
            // The stock is read as the number after the size tag and cast to an int, truncating
            // any fraction.
            int stock = (int)Value(filled, "text StockText \"ストック:<size=160%>");
            Assert.InRange(stock, 1, 3);
            Assert.Contains("int\t" + StockKey + "\t" + stock, File.ReadAllText(PrefsPath));
            Assert.DoesNotContain("ArtMesh19", filled);

            // While the fade runs, Time.timeScale is 0; after a second it is back at 1, the A mode
            // objects are gone, and the B mode objects are shown.
            string fading = Run("click ModeButton", "wait 0.1", "show");
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("image Fade alpha", fading);

            string b = Run("wait 1", "show");
            Assert.Equal(1f, Time.timeScale);
            Assert.DoesNotContain("Fade", b);
            Assert.DoesNotContain("ASprite", b);
            Assert.DoesNotContain("A_Slider", b);
            Assert.Contains("sprite PulledImage", b);
            Assert.Contains("image PullDragArea", b);
            Assert.Contains("text Text \"Aモードへ\"", b);
            Assert.Contains("sprite ArtMesh19", b);
        }

        [Fact]
        public void SwitchToBIsRefusedWithNoStock()
        {
            Start();
            // With no stock saved, the click leaves A mode in place and only shows the refusal
            // text.
            string refused = Run("wait 1.5", "click ModeButton", "wait 0.5", "show");
            Assert.Contains("text PendingText \"ストックがないためBモードへ切り替えできません\"", refused);
            Assert.Contains("text Text \"Bモードへ\"", refused);
            Assert.Contains("sprite ASprite", refused);
            Assert.DoesNotContain("PulledImage", refused);
            Assert.DoesNotContain("Fade", refused);
        }

        [Fact]
        public void SwitchToADuringAPullWaitsForThePullThenUsesOneStockSlidesTheSpriteInAndStockStaysAtMostTen()
        {
            // Ten saved stock make the game start in B mode.
            Start("int\t" + StockKey + "\t10");
            Assert.Contains("sprite PulledImage", Run("wait 1.5", "show"));

            string pending = Run("click ModeButton", "wait 0.5", "show");
            Assert.Contains("text Text \"切替待機中\"", pending);
            Assert.Contains("text PendingText \"現在の引っ張りが終わったらAモードへ切り替えます\"", pending);
            Assert.Contains("sprite PulledImage", pending);
            Assert.DoesNotContain("ASprite", pending);

            // The click during a pull only marks the switch as pending; the switch happens once
            // this drag finishes the pull.
            string finished = Run("press PullDragArea", "move 234 50 1", "release", "wait 0.3", "show");
            Assert.Contains("sound pullFinishSe", finished);
            // Switching uses one stock, so 10 becomes 9, both on screen and in the saved file.
            Assert.Contains("text StockText \"ストック:<size=160%>9</size>\"", finished);
            Assert.Contains("int\t" + StockKey + "\t9", File.ReadAllText(PrefsPath));
            Assert.Contains("text Text \"Bモードへ\"", finished);
            Assert.DoesNotContain("PulledImage", finished);
            // The sprite enters from below, between -7.9 and -2, and 0.4 s later it is near its
            // rest height, between -1.7 and -1.3.
            Assert.InRange(Value(finished, "sprite ASprite ASprite_Triangle at (0.00, "), -7.9f, -2f);
            Assert.InRange(Value(Run("wait 0.4", "show"), "sprite ASprite ASprite_Triangle at (0.00, "), -1.7f, -1.3f);

            int filled = 0;
            Find<AModeMovementGaugeController>("AModeGauge").GaugeFilled += () => filled++;
            // Two gauge fills in 8 s would take 9 to 11, but the stock stays at 10.
            string capped = Run("wait 8", "show");
            Assert.Equal(2, filled);
            Assert.Contains("text StockText \"ストック:<size=160%>10</size>\"", capped);
            Assert.Contains("int\t" + StockKey + "\t10", File.ReadAllText(PrefsPath));
        }

    }
}
