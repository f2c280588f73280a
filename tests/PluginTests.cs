using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BlacksmithProbe.Tests
{
    /// <summary>
    /// The bundle rewrite, through Plugin.Load and the game's loader, on the exact fragments that
    /// Plugin.cs matches.
    /// </summary>
    public class PluginTests
    {
        private const string MaxRating = "AUTO_FUSION_MAX_RATING=E_RatingType.Magic;";
        private const string Cap = "capAutoFusionRating(rating){return rating===E_RatingType.None||rating>AUTO_FUSION_MAX_RATING?AUTO_FUSION_MAX_RATING:rating}";
        private const string Storage = "collectAutoRegisterCandidates(\"Fusion\",(itemTid,itemId)=>!this.isFusionStaged(itemId)&&this.canUseAsAutoFusionMaterial(contentType,itemTid,itemId),!1,{";
        internal const string Popup = "popupData=PopupDataFactory.createSystemPopupWithOKCancel(nn.db.locale.getText(\"Net_Error_Fail_Reconnect\"),nn.db.locale.getText(\"Net_Error_Check_Connection\")),nn.ui.systemPopup.showUserSelection(popupData)";
        private const string Bundle = MaxRating + Cap + "\n" + Storage + "\n" + Popup + "\n";

        [Fact]
        public void LoadWritesTheSettingsAndReadFileUsesTheEditedValues()
        {
            var run = new GameRun();
            Assert.Contains("AUTO_FUSION_MAX_RATING=E_RatingType.Myth;", run.Start(Bundle));

            var cfg = File.ReadAllText(run.CfgPath);
            Assert.Equal(13, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            foreach (var line in new[]
            {
                "[Auto Combine]", "UnlockHigherTier = true", "MaxRating = Myth", "IncludeStorage = false",
                "[Auto Reconnect]", "Enabled = true", "DelaySec = 15", "MaxRetry = 20",
                "[Auto Sort]", "IntervalSec = 60", "[Auto Training]", "ReserveGold = 0", "IntervalMs = 1500",
                "[Logging]", "CombineLog = true", "[Stage Export]", "DumpStageTable = true",
            })
            {
                Assert.Contains(line + "\n", cfg);
            }

            File.WriteAllText(run.CfgPath, cfg.Replace("MaxRating = Myth", "MaxRating = Legend"));
            Assert.Contains("AUTO_FUSION_MAX_RATING=E_RatingType.Legend;", run.Start(Bundle));
        }

        [Fact]
        public void TierUnlockNeedsBothFragmentsAndTheSetting()
        {
            Assert.StartsWith(
                "AUTO_FUSION_MAX_RATING=E_RatingType.Myth;capAutoFusionRating(rating){return rating===E_RatingType.None?E_RatingType.Magic:rating>AUTO_FUSION_MAX_RATING?AUTO_FUSION_MAX_RATING:rating}\n",
                new GameRun().Start(Bundle));
            Assert.StartsWith(Cap + "\n", new GameRun().Start(Cap + "\n"));
            Assert.StartsWith(MaxRating + "\n", new GameRun().Start(MaxRating + "\n"));
            Assert.StartsWith(MaxRating + Cap + "\n", new GameRun().Start(MaxRating + Cap + "\n", "[Auto Combine]\nUnlockHigherTier = false\n"));
        }

        [Fact]
        public void IncludeStorageLetsCandidatesComeFromStorage()
        {
            Assert.Contains(Storage, new GameRun().Start(Bundle));
            var text = new GameRun().Start(Bundle, "[Auto Combine]\nIncludeStorage = true\n");
            Assert.Contains(Storage.Replace("!1,{", "!0,{"), text);
            Assert.DoesNotContain(Storage, text);
        }

        [Fact]
        public void AutoReconnectRoutesThePopupThroughTheHook()
        {
            Assert.Contains(
                "(globalThis.__wogReconnect?globalThis.__wogReconnect(popupData,E_PopupChoice.OK,p=>nn.ui.systemPopup.showUserSelection(p)):nn.ui.systemPopup.showUserSelection(popupData))",
                new GameRun().Start(Bundle));
            Assert.Contains(Popup + "\n", new GameRun().Start(Bundle, "[Auto Reconnect]\nEnabled = false\n"));
        }

        [Fact]
        public void ScriptIsAppendedWithTheSettingsBakedIn()
        {
            var run = new GameRun();
            var text = run.Start(Popup, "[Auto Training]\nReserveGold = -5\nIntervalMs = 2500\n[Auto Reconnect]\nDelaySec = 1\n");
            Assert.EndsWith("\n  setInterval(tick, CFG.interval);\n})();\n", text);
            foreach (var setting in new[]
            {
                "\n;(function () {", "reserve: 0,", "interval: 2500,", "sortIntervalMs: 60000,", "reconnectDelayMs: 5000,",
                "stagesPath: \"" + run.Root.Replace('\\', '/') + "/WoGAuto_Stages.csv\"",
            })
            {
                Assert.Contains(setting, text);
            }

            var allOff = "[Auto Reconnect]\nEnabled = false\n[Auto Sort]\nEnabled = false\n[Auto Training]\nEnabled = false\n"
                + "[Logging]\nCombineLog = false\n[Stage Export]\nDumpStageTable = false\n";
            Assert.Equal(Popup, new GameRun().Start(Popup, allOff));
        }

        [Fact]
        public void OtherFilesAndEmptyTextAreReturnedUnedited()
        {
            Assert.Equal(Bundle, new GameRun().Start(Bundle, file: "other.js"));
            Assert.Equal("", new GameRun().Start(""));
        }
    }
}
