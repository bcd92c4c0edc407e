/*
 * Starts with no saved file and checks the loading screen, then the started state. A dot is added
 * to the loading text within 0.3 s, and loading and fade are gone after 1.8 s in total. The mode
 * button then offers B mode, stock is zero, the window is 468x832, and the helper components are
 * in the scene.
 */
using Xunit;

namespace ZENTAREN.Tests
{
    public sealed class StartupTests : DemoTest
    {
        [Fact]
        public void FreshSaveShowsLoadingThenStartsInAModeWithInstallersInPlace()
        {
            Start();

            string loading = Run("show");
            Assert.Contains("text Loading \"Loading\" alpha 1.00", loading);
            Assert.Contains("image Fade alpha 1.00", loading);
            Assert.Contains("text Loading \"Loading.\"", Run("wait 0.3", "show"));

            string started = Run("wait 1.5", "show");
            Assert.DoesNotContain("Loading", started);
            Assert.DoesNotContain("Fade", started);
            Assert.Contains("text Text \"Bモードへ\"", started);
            Assert.Contains("text StockText \"ストック:<size=160%>0</size>\"", started);
            Assert.Contains("window 468x832", started);

            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<WindowAspectRatioKeeper>());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<DemoTrialController>());
            Assert.NotNull(Find<SaveDataDeleteController>("データ削除"));
            Assert.NotNull(Find<ClickCooldownDebugToggleButton>("クリックCT無効ボタン"));
        }
    }
}
