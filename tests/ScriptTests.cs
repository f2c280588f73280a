using System.IO;
using System.Linq;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using Xunit;

namespace BlacksmithProbe.Tests
{
    /// <summary>
    /// Runs the bundle that the loader returns, with the script appended, as the game would. The
    /// bundle is a small fake of the game: the services the script calls, timers and a clock that
    /// the tests drive, and the reconnect popup call.
    /// </summary>
    public class ScriptTests
    {
        private const string FakeGame = """
            var now = 0, tick = null, timers = [], popups = [];
            Date.now = function () { return now; };
            function setInterval(f, ms) { tick = f; }
            function setTimeout(f, ms) { timers.push({ f: f, ms: ms }); }
            var E_PopupChoice = { OK: "OK" };
            var PopupDataFactory = { createSystemPopupWithOKCancel: function (title, text) { return { title: title, text: text }; } };
            var stacks = { 1: 5000, 2: 50, 3: 100000 };
            var levels = { 1: 3, 2: 7, 3: 1, 4: 2 };
            var needs = { 1: [[1, 4000]], 2: [[1, 10], [2, 100]], 3: [[1, 4500]], 4: [[3, 5000]] };
            var enchantOk = true, fusionResult = null;
            var nn = {
              net: { data: { user: { isLoggedIn: true } } },
              ui: { systemPopup: { showUserSelection: function (p) { popups.push(p); return "shown"; } } },
              db: {
                locale: { getText: function (key) { return key; } },
                fusion: { get: function (tid) { return { ContentType: 4 }; } },
                stage: { container: new Map([[101, { AreaType: 2, StageType: 1, GroupID: 7, StageStep: 1, Step: 3, DungeonName: 'Cave, "North"',
                  MobSpawnCnt: 5, ClearGoldReward: 1200, ClearExpReward: 30, BossKillGold: 900, BossKillExp: 40, DropCoolTime: 60, DropRate: [5, 10], NextStageID: 102 }]]) }
              },
              services: {
                unlockCondition: { isLocked: function (content) { return false; } },
                item: { getItemName: function (tid) { return "Item" + tid; }, getStackItemCount: function (tid) { return stacks[tid]; } },
                ability: { getAbilitiesEffectText: function (type, count) { return "ATK +" + count + "\n(passive)"; } },
                tree: {
                  getGroupIds: function (kind) { return [4, 3, 2, 1]; },
                  canEnchantGroup: function (kind, group) { return true; },
                  getCurrentEnchantTreeId: function (kind, group) { return group; },
                  getTable: function (kind, tid) { return { Name: "Training " + tid }; },
                  getLevelUpMaterials: function (kind, tid) {
                    return needs[tid].map(function (n) { return { itemTid: n[0], needCnt: n[1], haveCnt: stacks[n[0]] }; });
                  },
                  getReachedLevel: function (kind, group) { return levels[group]; },
                  getReachedTable: function (kind, group) { return { AbilityType: 1, AbilityDetailCnt: levels[group] }; },
                  reqEnchantAsync: async function (kind, group) {
                    if (!enchantOk) return false;
                    needs[group].forEach(function (n) { stacks[n[0]] -= n[1]; });
                    levels[group]++;
                    return true;
                  }
                },
                workshop: {
                  isAutoFusionRunning: false,
                  reqFusionAsync: async function (fusionTid, materials) { return fusionResult; },
                  getTableInfo: function (tid, id) { return { ratingType: 3, limitLevel: 10 }; },
                  buildFusionRewards: function (data, contentType) { return data.rewards; },
                  isFusionResultSuccess: function (fusionTid, tid) { return tid === 500; }
                },
                itemMove: { _bItemRequestBusy: false, sorts: 0, sortInventory: async function () { this.sorts++; } }
              }
            };
            function combine() {
              return nn.services.workshop.reqFusionAsync(7, [{ itemTid: 1, itemId: 5n, itemCnt: 2 }]).then(function (r) { return r === fusionResult; });
            }
            function retry() {
              var popupData, choice = (
            """ + PluginTests.Popup + """
            );
              var timer = timers.shift();
              if (timer) timer.f();
              return Promise.resolve(choice).then(function (c) { return (timer ? timer.ms : 0) + ":" + c; });
            }

            """;

        private readonly GameRun run = new GameRun();
        private Engine engine;

        private void StartGame(string cfg = null)
        {
            engine = new Engine(options => options.CatchClrExceptions());
            var cs = new JsObject(engine);
            cs.Set("NTSHelper", TypeReference.CreateTypeReference(engine, typeof(NTSHelper)));
            engine.SetValue("CS", cs);
            engine.Execute(run.Start(FakeGame, cfg));
        }

        private JsValue Run(string code)
        {
            return engine.Evaluate(code).UnwrapIfPromise();
        }

        private string[] LogLines(string file)
        {
            return File.ReadAllLines(Path.Combine(run.Root, file)).Select(line => line.Substring(line.IndexOf("] ") + 2)).ToArray();
        }

        [Fact]
        public void TrainingLevelsTheCheapestGroupThatKeepsTheReserve()
        {
            StartGame("[Auto Training]\nReserveGold = 1000\n");
            Run("enchantOk = false; tick()");
            Assert.False(File.Exists(Path.Combine(run.Root, "WoGAuto_Training.log")));

            Run("enchantOk = true; tick()");
            Assert.Equal(4, Run("levels[1]").AsNumber());
            Assert.Equal(new[] { "Training 1 Lv.3 -> Lv.4 [ATK +4 (passive)] | Item1 5,000 -> 1,000 (-4,000)" }, LogLines("WoGAuto_Training.log"));
        }

        [Fact]
        public void CombineLogRecordsEveryCombineAndReturnsTheResult()
        {
            StartGame();
            Run("tick()");
            Assert.True(Run("fusionResult = { NetResult: 1000, Data: { rewards: [{ tid: 500 }, { tid: 3, cntOrLevel: 2 }] } }; combine()").AsBoolean());
            Assert.True(Run("nn.services.workshop.isAutoFusionRunning = true; fusionResult = { NetResult: 1000, Data: { rewards: [{ tid: 501 }] } }; combine()").AsBoolean());
            Assert.True(Run("fusionResult = { NetResult: 2001 }; combine()").AsBoolean());
            Assert.Equal(new[]
            {
                "[MANUAL] SUCCESS -> Item500 (T3 Rare, Lv.10) | Materials: Item1 (T3 Rare, Lv.10) x2 | Bonus: Item3 x2",
                "[AUTO] FAILED -> Item501 (T3 Rare, Lv.10) | Materials: Item1 (T3 Rare, Lv.10) x2",
                "[AUTO] REQUEST ERROR (NetResult=2001) | Materials: Item1 (T3 Rare, Lv.10) x2",
            }, LogLines("WoGAuto_Combine.log"));
        }

        [Fact]
        public void CombineLogOffWritesNothing()
        {
            StartGame("[Logging]\nCombineLog = false\n");
            Run("tick()");
            Assert.True(Run("fusionResult = { NetResult: 1000, Data: { rewards: [{ tid: 500 }] } }; combine()").AsBoolean());
            Assert.False(File.Exists(Path.Combine(run.Root, "WoGAuto_Combine.log")));
        }

        [Fact]
        public void StageTableIsExportedOnce()
        {
            StartGame();
            Run("tick()");
            var csv = Path.Combine(run.Root, "WoGAuto_Stages.csv");
            Assert.Equal(
                "StageID,Area,AreaType,StageType,GroupID,StageStep,Step,Name,MobSpawnCnt,ClearGoldReward,ClearExpReward,BossKillGold,BossKillExp,DropCoolTime,DropRate,NextStageID\n"
                + "101,Hard,2,1,7,1,3,\"Cave, \"\"North\"\"\",5,1200,30,900,40,60,5|10,102\n",
                File.ReadAllText(csv));

            File.Delete(csv);
            Run("tick()");
            Assert.False(File.Exists(csv));
        }

        [Fact]
        public void InventoryIsSortedEachIntervalWhileNoItemRequestIsBusy()
        {
            StartGame("[Auto Sort]\nIntervalSec = 10\n");
            Run("now = 9999; tick()");
            Assert.Equal(0, Run("nn.services.itemMove.sorts").AsNumber());
            Run("now = 10000; tick()");
            Assert.Equal(1, Run("nn.services.itemMove.sorts").AsNumber());
            Run("now = 30000; nn.services.itemMove._bItemRequestBusy = true; tick()");
            Assert.Equal(1, Run("nn.services.itemMove.sorts").AsNumber());
            Run("nn.services.itemMove._bItemRequestBusy = false; tick()");
            Assert.Equal(2, Run("nn.services.itemMove.sorts").AsNumber());
        }

        [Fact]
        public void ReconnectWaitsDoublingDelaysThenShowsThePopup()
        {
            StartGame("[Auto Reconnect]\nDelaySec = 100\nMaxRetry = 3\n");
            var choices = Enumerable.Range(0, 5).Select(_ => Run("retry()").AsString()).ToArray();
            Assert.Equal(new[] { "100000:OK", "200000:OK", "300000:OK", "0:shown", "100000:OK" }, choices);
            Assert.Equal(1, Run("popups.length").AsNumber());
            Assert.Equal("200000:OK", Run("retry()").AsString());
            Assert.Equal("100000:OK", Run("now += 600001; retry()").AsString());

            var log = LogLines("WoGAuto_Reconnect.log");
            Assert.Equal("Disconnected. Auto retry #1 in 100 seconds.", log[0]);
            Assert.Equal("Failed 3 times in a row. Auto reconnect stopped, showing popup.", log[3]);
        }
    }
}
