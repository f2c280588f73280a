/*
 * Patches the game's script loader with Harmony so the main script bundle is rewritten after it is
 * read and before the game runs it. Plugin binds the configuration entries first, then adds a
 * postfix to the loader's ReadFile. ScriptPatcher's postfix reads those static entries each time a
 * file is read. It swaps exact code fragments in the bundle for edited ones and appends a
 * JavaScript block. The block's settings are baked in as literals from the current config values,
 * so later config changes reach the script only when the bundle is read again.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace BlacksmithProbe
{
    /// <summary>
    /// BepInEx entry point. Its static config entries are shared with ScriptPatcher, which reads
    /// them whenever the loader returns a file.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in PatchScriptLoader.
        /// </summary>
        public const string PluginGuid = "blacksmith.probe";
        public const string PluginName = "BlacksmithProbe";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Set once by BindConfig and read by ScriptPatcher. They stay null until Load has run. A
        /// read before that throws inside the postfix, where the exception is swallowed and the
        /// file is left unedited.
        /// </summary>
        internal static ConfigEntry<bool> AutoCombineUnlock;
        /// <summary>
        /// Its text is spliced into the bundle as E_RatingType.&lt;value&gt;, so the accepted-value
        /// list limits it to the five names offered.
        /// </summary>
        internal static ConfigEntry<string> AutoCombineMaxRating;
        internal static ConfigEntry<bool> AutoCombineIncludeStorage;
        /// <summary>
        /// Drives two things: the popup rewrite in ReadFilePostfix and the retry logic in the
        /// appended script. The script is appended whenever this is on.
        /// </summary>
        internal static ConfigEntry<bool> AutoReconnect;
        /// <summary>
        /// Becomes the script's reconnectDelayMs after clamping to at least 5 and multiplying by
        /// 1000. Retry n waits the delay times 2 to the power n-1, capped at 5 minutes. With 15
        /// seconds, retries wait 15, 30, 60, 120 and 240 seconds, then 300 from the sixth on.
        /// </summary>
        internal static ConfigEntry<int> AutoReconnectDelaySec;
        /// <summary>
        /// The script counts calls to its reconnect hook. Once the count passes this value, it
        /// logs, resets the count and shows the popup. The count also resets when more than 10
        /// minutes pass between failures, so failures spaced that far apart never reach the limit.
        /// </summary>
        internal static ConfigEntry<int> AutoReconnectMax;
        internal static ConfigEntry<bool> AutoSortInventory;
        /// <summary>
        /// Multiplied by 1000 for the script. The sort is only checked on the script's tick. With
        /// 60 seconds and a 1500 ms tick, it runs on the first tick at least 60 seconds after the
        /// last sort. The first sort comes one interval after the script starts, and a sort is
        /// skipped while the item-move service reports a request in progress.
        /// </summary>
        internal static ConfigEntry<int> AutoSortIntervalSec;
        /// <summary>
        /// The script levels up only when logged in and the content is unlocked. It records each
        /// material's stack count before the request and again after success, then logs the level
        /// change with old and new counts and the amount spent. A failed request logs nothing.
        /// </summary>
        internal static ConfigEntry<bool> AutoTraining;
        /// <summary>
        /// Clamped to zero or more. The script skips a training group if any of its level-up
        /// materials would drop below this count, not only gold, because every material's have
        /// minus need is compared with it.
        /// </summary>
        internal static ConfigEntry<long> AutoTrainingReserveGold;
        /// <summary>
        /// Also the period of the script's only timer, so sorting, combine-log hooking and stage
        /// export are checked at this rate too. Each tick makes at most one training level-up. It
        /// picks the group whose summed material need is lowest, and on a tie the earlier group
        /// wins.
        /// </summary>
        internal static ConfigEntry<int> AutoTrainingIntervalMs;
        /// <summary>
        /// The combine hook is installed whenever the script runs. This flag only decides inside
        /// the hook whether a line is written; the hooked call's result is returned unchanged
        /// either way.
        /// </summary>
        internal static ConfigEntry<bool> CombineLog;
        /// <summary>
        /// The script writes the CSV at most once per run, on the first tick after login that finds
        /// a non-empty stage table. It marks the export done even if the write fails, so it is not
        /// retried.
        /// </summary>
        internal static ConfigEntry<bool> DumpStages;

        /// <summary>
        /// Config must be bound before patching so the entries exist by the time the first patched
        /// ReadFile returns.
        /// </summary>
        public override void Load()
        {
            BindConfig();
            PatchScriptLoader();
        }

        /// <summary>
        /// Each Bind reads the value from the plugin's config file, or writes the default there.
        /// The acceptable-value ranges bound what BepInEx accepts, and BuildInjectedScript clamps
        /// the numbers again before splicing them into the script.
        /// </summary>
        private void BindConfig()
        {
            AutoCombineUnlock = Config.Bind(
                "Auto Combine",
                "UnlockHigherTier",
                true,
                "Raise the Auto Combine tier limit (the game default is Magic / tier 2). Choose the tier in the in-game Auto Combine settings.");

            AutoCombineMaxRating = Config.Bind(
                "Auto Combine",
                "MaxRating",
                "Myth",
                new ConfigDescription(
                    "Highest tier shown in the Auto Combine dropdown.",
                    new AcceptableValueList<string>(new[] { "Magic", "Rare", "Hero", "Legend", "Myth" })));

            AutoCombineIncludeStorage = Config.Bind(
                "Auto Combine",
                "IncludeStorage",
                false,
                "true = Auto Combine also uses items in Storage. false = Inventory only (game default). Locked, equipped and market-listed items are never used.");

            AutoReconnect = Config.Bind(
                "Auto Reconnect",
                "Enabled",
                true,
                "When the reconnect-failed popup (Retry/Exit) appears, choose Retry automatically.");

            AutoReconnectDelaySec = Config.Bind(
                "Auto Reconnect",
                "DelaySec",
                15,
                new ConfigDescription(
                    "Delay before the first retry in seconds. Each following retry waits twice as long, up to 5 minutes.",
                    new AcceptableValueRange<int>(5, 300)));

            AutoReconnectMax = Config.Bind(
                "Auto Reconnect",
                "MaxRetry",
                20,
                new ConfigDescription(
                    "Maximum consecutive retries. After that the popup is shown as usual.",
                    new AcceptableValueRange<int>(1, 100)));

            AutoSortInventory = Config.Bind(
                "Auto Sort",
                "Enabled",
                true,
                "Press Sort in the Inventory periodically. Note: the game's sort also clears the 'New' marker on items.");

            AutoSortIntervalSec = Config.Bind(
                "Auto Sort",
                "IntervalSec",
                60,
                new ConfigDescription(
                    "Delay between sorts in seconds. Minimum 10.",
                    new AcceptableValueRange<int>(10, 86400)));

            AutoTraining = Config.Bind(
                "Auto Training",
                "Enabled",
                true,
                "Automatically level up Training whenever there is enough gold, always picking the cheapest first.");

            AutoTrainingReserveGold = Config.Bind(
                "Auto Training",
                "ReserveGold",
                0L,
                "Minimum gold to keep after a level up.");

            AutoTrainingIntervalMs = Config.Bind(
                "Auto Training",
                "IntervalMs",
                1500,
                new ConfigDescription(
                    "Delay between level ups in milliseconds. Minimum 1000, the same as the game's own auto delay.",
                    new AcceptableValueRange<int>(1000, 60000)));

            CombineLog = Config.Bind(
                "Logging",
                "CombineLog",
                true,
                "Write every combine (auto and manual) to BepInEx/WoGAuto_Combine.log. Auto Training is logged to BepInEx/WoGAuto_Training.log.");

            DumpStages = Config.Bind(
                "Stage Export",
                "DumpStageTable",
                true,
                "Export the stage table (gold/exp per mob and boss) to BepInEx/WoGAuto_Stages.csv once per session.");
        }

        /// <summary>
        /// Finds the loader's ReadFile by name and attaches ScriptPatcher.ReadFilePostfix after it.
        /// If the type or method is missing, or patching throws, nothing is patched and the plugin
        /// stays inactive without error.
        /// </summary>
        private static void PatchScriptLoader()
        {
            // The plus sign is how AccessTools names a nested type: NTSLoader inside NTSEnv.
            var loader = AccessTools.TypeByName("NTSEnv+NTSLoader");
            var target = loader != null ? AccessTools.Method(loader, "ReadFile") : null;
            if (target == null)
            {
                return;
            }

            try
            {
                var postfix = new HarmonyMethod(AccessTools.Method(typeof(ScriptPatcher), nameof(ScriptPatcher.ReadFilePostfix)));
                new Harmony(PluginGuid).Patch(target, postfix: postfix);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Edits the text of the script bundle. Each edit matches an exact fragment of the bundle. If a
    /// fragment is not present, that edit is skipped and the rest still apply.
    /// </summary>
    internal static class ScriptPatcher
    {
        /// <summary>
        /// The original maps a None rating to the cap, which would select the raised tier once the
        /// cap is raised. The safe form sends None to Magic and still clamps anything above the
        /// cap.
        /// </summary>
        private const string CapRatingOriginal = "capAutoFusionRating(rating){return rating===E_RatingType.None||rating>AUTO_FUSION_MAX_RATING?AUTO_FUSION_MAX_RATING:rating}";
        private const string CapRatingSafe = "capAutoFusionRating(rating){return rating===E_RatingType.None?E_RatingType.Magic:rating>AUTO_FUSION_MAX_RATING?AUTO_FUSION_MAX_RATING:rating}";
        /// <summary>
        /// Matches the assignment of the cap constant, whatever tier name it currently holds.
        /// </summary>
        private static readonly Regex MaxRatingPattern = new Regex(@"AUTO_FUSION_MAX_RATING=E_RatingType\.\w+");

        /// <summary>
        /// The two fragments differ only in the third argument: !1 (false) becomes !0 (true), the
        /// flag that lets candidate collection include stored items.
        /// </summary>
        private const string StorageOriginal = "collectAutoRegisterCandidates(\"Fusion\",(itemTid,itemId)=>!this.isFusionStaged(itemId)&&this.canUseAsAutoFusionMaterial(contentType,itemTid,itemId),!1,{";
        private const string StorageIncluded = "collectAutoRegisterCandidates(\"Fusion\",(itemTid,itemId)=>!this.isFusionStaged(itemId)&&this.canUseAsAutoFusionMaterial(contentType,itemTid,itemId),!0,{";

        private const string ReconnectPopupOriginal = "popupData=PopupDataFactory.createSystemPopupWithOKCancel(nn.db.locale.getText(\"Net_Error_Fail_Reconnect\"),nn.db.locale.getText(\"Net_Error_Check_Connection\")),nn.ui.systemPopup.showUserSelection(popupData)";
        /// <summary>
        /// Routes the popup through globalThis.__wogReconnect when the appended script has defined
        /// it, passing E_PopupChoice.OK as the choice to return; otherwise the popup is shown as
        /// before. The hook either shows the popup or returns a promise that resolves to that OK
        /// choice after the backoff delay.
        /// </summary>
        private const string ReconnectPopupAuto = "popupData=PopupDataFactory.createSystemPopupWithOKCancel(nn.db.locale.getText(\"Net_Error_Fail_Reconnect\"),nn.db.locale.getText(\"Net_Error_Check_Connection\")),(globalThis.__wogReconnect?globalThis.__wogReconnect(popupData,E_PopupChoice.OK,p=>nn.ui.systemPopup.showUserSelection(p)):nn.ui.systemPopup.showUserSelection(popupData))";

        /// <summary>
        /// Harmony postfix: __args holds ReadFile's arguments and __result its returned text, which
        /// is replaced in place. Only files whose first argument contains main.bundle are edited.
        /// Each step reassigns __result, so if a later step throws, the earlier edits stay and the
        /// exception is swallowed so loading continues.
        /// </summary>
        internal static void ReadFilePostfix(object[] __args, ref string __result)
        {
            try
            {
                // Null or empty text has nothing to patch and is returned as is.
                if (string.IsNullOrEmpty(__result))
                {
                    return;
                }

                // The first argument is taken as the path. A missing or null argument becomes an
                // empty string, which never matches.
                var path = __args != null && __args.Length > 0 ? (__args[0] ?? "").ToString() : "";
                if (!path.Contains("main.bundle"))
                {
                    return;
                }

                if (Plugin.AutoCombineUnlock.Value)
                {
                    __result = UnlockAutoCombineTier(__result);
                }

                if (Plugin.AutoCombineIncludeStorage.Value)
                {
                    __result = ReplaceIfFound(__result, StorageOriginal, StorageIncluded);
                }

                if (Plugin.AutoReconnect.Value)
                {
                    // If the exact popup call is absent, the hook is never called, so no retries
                    // happen even though the script is still appended.
                    __result = ReplaceIfFound(__result, ReconnectPopupOriginal, ReconnectPopupAuto);
                }

                // The script is appended after the edits. The reconnect fragment above refers to a
                // global that the script defines when it runs.
                if (NeedsInjectedScript())
                {
                    __result = __result + "\n" + BuildInjectedScript();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// AutoReconnect is included because the popup rewrite depends on the global that the
        /// script defines.
        /// </summary>
        private static bool NeedsInjectedScript()
        {
            return Plugin.AutoTraining.Value || Plugin.CombineLog.Value || Plugin.DumpStages.Value || Plugin.AutoSortInventory.Value || Plugin.AutoReconnect.Value;
        }

        /// <summary>
        /// Replaces every occurrence of original; text without it is returned unchanged.
        /// </summary>
        private static string ReplaceIfFound(string source, string original, string replacement)
        {
            return source.Contains(original) ? source.Replace(original, replacement) : source;
        }

        /// <summary>
        /// Both the cap assignment and the exact cap function must be present, otherwise nothing
        /// changes. This way the tier is never raised without the None mapping also being swapped.
        /// </summary>
        private static string UnlockAutoCombineTier(string source)
        {
            if (!MaxRatingPattern.IsMatch(source) || !source.Contains(CapRatingOriginal))
            {
                return source;
            }

            source = source.Replace(CapRatingOriginal, CapRatingSafe);
            // Only the first match is rewritten. With the default setting,
            // AUTO_FUSION_MAX_RATING=E_RatingType.Magic becomes
            // AUTO_FUSION_MAX_RATING=E_RatingType.Myth.
            return MaxRatingPattern.Replace(source, "AUTO_FUSION_MAX_RATING=E_RatingType." + Plugin.AutoCombineMaxRating.Value, 1);
        }

        /// <summary>
        /// Fills the placeholders in the script template with current config values. Numbers are
        /// clamped to their minimums and seconds are turned into milliseconds, so a sort interval
        /// of 60 becomes 60000. The Replace calls run in sequence, so no placeholder may appear
        /// inside another; the current names satisfy this.
        /// </summary>
        private static string BuildInjectedScript()
        {
            // Backslashes become forward slashes so the paths can sit inside JavaScript
            // double-quoted strings without being read as escape sequences.
            var root = BepInEx.Paths.BepInExRootPath.Replace('\\', '/');
            return InjectedScript
                .Replace("__TRAINING__", JsBool(Plugin.AutoTraining.Value))
                .Replace("__RESERVE__", System.Math.Max(0L, Plugin.AutoTrainingReserveGold.Value).ToString())
                .Replace("__INTERVAL__", System.Math.Max(1000, Plugin.AutoTrainingIntervalMs.Value).ToString())
                .Replace("__COMBINELOG__", JsBool(Plugin.CombineLog.Value))
                .Replace("__DUMPSTAGES__", JsBool(Plugin.DumpStages.Value))
                .Replace("__SORTINV__", JsBool(Plugin.AutoSortInventory.Value))
                .Replace("__SORTINTERVAL__", (System.Math.Max(10, Plugin.AutoSortIntervalSec.Value) * 1000).ToString())
                .Replace("__RECONNECT__", JsBool(Plugin.AutoReconnect.Value))
                .Replace("__RECONNECTDELAY__", (System.Math.Max(5, Plugin.AutoReconnectDelaySec.Value) * 1000).ToString())
                .Replace("__RECONNECTMAX__", System.Math.Max(1, Plugin.AutoReconnectMax.Value).ToString())
                .Replace("__TRAINING_LOG__", root + "/WoGAuto_Training.log")
                .Replace("__COMBINE_LOG__", root + "/WoGAuto_Combine.log")
                .Replace("__RECONNECT_LOG__", root + "/WoGAuto_Reconnect.log")
                .Replace("__STAGES_CSV__", root + "/WoGAuto_Stages.csv");
        }

        /// <summary>
        /// Gives JavaScript boolean literals. bool.ToString would give True and False, which the
        /// script would read as identifiers.
        /// </summary>
        private static string JsBool(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Template for the appended script, wrapped in a function that runs at once so its
        /// variables stay private; only __wogReconnect is put on globalThis. The leading semicolon
        /// ends any unterminated last statement of the bundle. The file logger loads an existing
        /// log once, keeps at most 5000 lines in memory, drops the oldest and rewrites the whole
        /// file for each line. formatNumber floors and adds thousands separators, so 1234567.9
        /// gives 1,234,567. csvValue quotes values containing commas, quotes or newlines, doubles
        /// inner quotes and joins arrays with a bar.
        /// </summary>
        private static readonly string[] InjectedScriptParts = new[]
        {
            ";(function () {",
            "  var CFG = {",
            "    training: __TRAINING__,",
            "    reserve: __RESERVE__,",
            "    interval: __INTERVAL__,",
            "    combineLog: __COMBINELOG__,",
            "    dumpStages: __DUMPSTAGES__,",
            "    sortInventory: __SORTINV__,",
            "    sortIntervalMs: __SORTINTERVAL__,",
            "    autoReconnect: __RECONNECT__,",
            "    reconnectDelayMs: __RECONNECTDELAY__,",
            "    reconnectMax: __RECONNECTMAX__,",
            "    reconnectLogPath: \"__RECONNECT_LOG__\",",
            "    stagesPath: \"__STAGES_CSV__\",",
            "    trainingLogPath: \"__TRAINING_LOG__\",",
            "    combineLogPath: \"__COMBINE_LOG__\"",
            "  };",
            "",
            "  var TREE_PASSIVE_SKILL = 1;",
            "  var CONTENT_TRAINING = 13;",
            "  var NET_SUCCESS = 1000;",
            "  var MAX_LOG_LINES = 5000;",
            "  var RECONNECT_MAX_DELAY_MS = 5 * 60 * 1000;",
            "  var RECONNECT_RESET_MS = 10 * 60 * 1000;",
            "  var RATING = [\"None\", \"Normal\", \"Magic\", \"Rare\", \"Hero\", \"Legend\", \"Myth\", \"Ancient\", \"Primordial\", \"Transcendent\", \"Divine\"];",
            "  var AREA = [\"None\", \"Normal\", \"Hard\", \"Nightmare\", \"Hell\", \"Inferno\", \"Chaos\", \"Abyss\", \"Transcendent\", \"Divine\", \"Eternal\"];",
            "",
            "  function pad(n) { return (n < 10 ? \"0\" : \"\") + n; }",
            "",
            "  function timestamp() {",
            "    var d = new Date();",
            "    return d.getFullYear() + \"-\" + pad(d.getMonth() + 1) + \"-\" + pad(d.getDate()) + \" \" +",
            "      pad(d.getHours()) + \":\" + pad(d.getMinutes()) + \":\" + pad(d.getSeconds());",
            "  }",
            "",
            "  function formatNumber(n) {",
            "    var s = String(Math.floor(Number(n)));",
            "    var negative = s.charAt(0) === \"-\";",
            "    if (negative) s = s.substring(1);",
            "    var out = \"\";",
            "    while (s.length > 3) {",
            "      out = \",\" + s.substring(s.length - 3) + out;",
            "      s = s.substring(0, s.length - 3);",
            "    }",
            "    return (negative ? \"-\" : \"\") + s + out;",
            "  }",
            "",
            "  function createFileLogger(path) {",
            "    var lines = null;",
            "    return function (line) {",
            "      try {",
            "        if (lines === null) {",
            "          var existing = null;",
            "          try { existing = CS.NTSHelper.ReadAllText(path); } catch (e) { }",
            "          lines = existing ? String(existing).split(\"\\n\").filter(function (l) { return l.length > 0; }) : [];",
            "        }",
            "        lines.push(\"[\" + timestamp() + \"] \" + line);",
            "        if (lines.length > MAX_LOG_LINES) lines.splice(0, lines.length - MAX_LOG_LINES);",
            "        CS.NTSHelper.WriteAllText(path, lines.join(\"\\n\") + \"\\n\");",
            "      } catch (e) { }",
            "    };",
            "  }",
            "",
            "  var logTraining = createFileLogger(CFG.trainingLogPath);",
            "  var logCombine = createFileLogger(CFG.combineLogPath);",
            "  var logReconnect = createFileLogger(CFG.reconnectLogPath);",
            "",
            "  function game() { return globalThis.nn; }",
            "",
            "  function isLoggedIn() {",
            "    var nn = game();",
            "    return !!(nn && nn.net && nn.net.data && nn.net.data.user && nn.net.data.user.isLoggedIn);",
            "  }",
            "",
            "  function services() {",
            "    var nn = game();",
            "    return nn && nn.services;",
            "  }",
            "",
            "  function itemName(tid) {",
            "    try { return services().item.getItemName(tid) || (\"#\" + tid); } catch (e) { return \"#\" + tid; }",
            "  }",
            "",
            "  function stackCount(tid) {",
            "    try { return Number(services().item.getStackItemCount(tid)); } catch (e) { return NaN; }",
            "  }",
            "",
            "  function trainingName(tree, group) {",
            "    var tid = tree.getCurrentEnchantTreeId(TREE_PASSIVE_SKILL, group);",
            "    var table = tree.getTable(TREE_PASSIVE_SKILL, tid);",
            "    try {",
            "      if (table && table.Name) return game().db.locale.getText(table.Name) || (\"Group \" + group);",
            "    } catch (e) { }",
            "    return \"Group \" + group;",
            "  }",
            "",
            "  function findCheapestTraining(tree) {",
            "    var best = null;",
            "    var bestCost = Infinity;",
            "    var groups = tree.getGroupIds(TREE_PASSIVE_SKILL) || [];",
            "    for (var i = 0; i < groups.length; i++) {",
            "      var group = groups[i];",
            "      if (!tree.canEnchantGroup(TREE_PASSIVE_SKILL, group)) continue;",
            "      var tid = tree.getCurrentEnchantTreeId(TREE_PASSIVE_SKILL, group);",
            "      var materials = tree.getLevelUpMaterials(TREE_PASSIVE_SKILL, tid) || [];",
            "      var cost = 0;",
            "      var keepsReserve = true;",
            "      for (var j = 0; j < materials.length; j++) {",
            "        cost += Number(materials[j].needCnt);",
            "        if (Number(materials[j].haveCnt) - Number(materials[j].needCnt) < CFG.reserve) keepsReserve = false;",
            "      }",
            "      if (keepsReserve && cost < bestCost) {",
            "        bestCost = cost;",
            "        best = { group: group, materials: materials };",
            "      }",
            "    }",
            "    return best;",
            "  }",
            "",
            "  async function runAutoTraining() {",
            "    if (!CFG.training || !isLoggedIn()) return;",
            "    var svc = services();",
            "    var tree = svc && svc.tree;",
            "    if (!tree || !svc.unlockCondition || svc.unlockCondition.isLocked(CONTENT_TRAINING)) return;",
            "",
            "    var target = findCheapestTraining(tree);",
            "    if (!target) return;",
            "",
            "    var name = trainingName(tree, target.group);",
            "    var levelBefore = tree.getReachedLevel(TREE_PASSIVE_SKILL, target.group);",
            "    var costs = target.materials.map(function (m) {",
            "      return { tid: m.itemTid, need: Number(m.needCnt), have: stackCount(m.itemTid) };",
            "    });",
            "",
            "    if (!await tree.reqEnchantAsync(TREE_PASSIVE_SKILL, target.group)) return;",
            "",
            "    var levelAfter = tree.getReachedLevel(TREE_PASSIVE_SKILL, target.group);",
            "    var effect = \"\";",
            "    try {",
            "      var reached = tree.getReachedTable(TREE_PASSIVE_SKILL, target.group);",
            "      if (reached) effect = svc.ability.getAbilitiesEffectText(reached.AbilityType, reached.AbilityDetailCnt);",
            "    } catch (e) { }",
            "",
            "    var costText = costs.map(function (c) {",
            "      return itemName(c.tid) + \" \" + formatNumber(c.have) + \" -> \" + formatNumber(stackCount(c.tid)) + \" (-\" + formatNumber(c.need) + \")\";",
            "    }).join(\", \");",
            "",
            "    logTraining(name + \" Lv.\" + levelBefore + \" -> Lv.\" + levelAfter +",
            "      (effect ? \" [\" + String(effect).replace(/\\n/g, \" \") + \"]\" : \"\") + \" | \" + costText);",
            "  }",
            "",
            "  function describeItem(workshop, itemTid, itemId, count) {",
            "    var info = null;",
            "    try { info = workshop.getTableInfo(itemTid, itemId || 0n); } catch (e) { }",
            "    var text = itemName(itemTid);",
            "    if (info) {",
            "      var level = info.limitLevel != null ? info.limitLevel : info.baseLimitLevel;",
            "      text += \" (T\" + info.ratingType + \" \" + (RATING[info.ratingType] || \"\") + \", Lv.\" + level + \")\";",
            "    }",
            "    return count > 1 ? text + \" x\" + count : text;",
            "  }",
            "",
            "  function hookCombineLog() {",
            "    var svc = services();",
            "    var workshop = svc && svc.workshop;",
            "    if (!workshop || workshop.__wogHooked || typeof workshop.reqFusionAsync !== \"function\") return;",
            "",
            "    var original = workshop.reqFusionAsync;",
            "    workshop.reqFusionAsync = async function (fusionTid, materials) {",
            "      var source = this.isAutoFusionRunning ? \"[AUTO]\" : \"[MANUAL]\";",
            "      var materialText = \"\";",
            "      try {",
            "        materialText = (materials || []).map(function (m) {",
            "          return describeItem(workshop, m.itemTid, m.itemId, Number(m.itemCnt || 1));",
            "        }).join(\", \");",
            "      } catch (e) { }",
            "",
            "      var res = await original.apply(this, arguments);",
            "      if (!CFG.combineLog) return res;",
            "",
            "      try {",
            "        if (!res || res.NetResult !== NET_SUCCESS) {",
            "          logCombine(source + \" REQUEST ERROR (NetResult=\" + (res ? res.NetResult : \"null\") + \") | Materials: \" + materialText);",
            "          return res;",
            "        }",
            "        var fusion = game().db.fusion.get(fusionTid);",
            "        var contentType = fusion ? fusion.ContentType : 0;",
            "        var rewards = res.Data ? this.buildFusionRewards(res.Data, contentType) : [];",
            "        var main = rewards[0];",
            "        var resultText = \"NO RESULT\";",
            "        if (main) {",
            "          var success = false;",
            "          try { success = this.isFusionResultSuccess(fusionTid, main.tid); } catch (e) { }",
            "          resultText = (success ? \"SUCCESS\" : \"FAILED\") + \" -> \" + describeItem(this, main.tid, 0n, 1);",
            "        }",
            "        var bonus = rewards.slice(1).map(function (r) { return itemName(r.tid) + \" x\" + r.cntOrLevel; }).join(\", \");",
            "        logCombine(source + \" \" + resultText + \" | Materials: \" + materialText + (bonus ? \" | Bonus: \" + bonus : \"\"));",
            "      } catch (e) { }",
            "      return res;",
            "    };",
            "    workshop.__wogHooked = true;",
            "  }",
            "",
            "  var stagesExported = false;",
            "",
            "  function csvValue(v) {",
            "    if (v == null) return \"\";",
            "    if (Array.isArray(v)) v = v.join(\"|\");",
            "    v = String(v);",
            "    return /[\",\\n]/.test(v) ? '\"' + v.replace(/\"/g, '\"\"') + '\"' : v;",
            "  }",
            "",
            "  function exportStageTable() {",
            "    if (stagesExported || !CFG.dumpStages || !isLoggedIn()) return;",
            "    var nn = game();",
            "    var stages = nn.db && nn.db.stage && nn.db.stage.container;",
            "    if (!stages || !stages.size) return;",
            "",
            "    var rows = [\"StageID,Area,AreaType,StageType,GroupID,StageStep,Step,Name,MobSpawnCnt,ClearGoldReward,ClearExpReward,BossKillGold,BossKillExp,DropCoolTime,DropRate,NextStageID\"];",
            "    stages.forEach(function (t, id) {",
            "      var name = \"\";",
            "      try { if (t.DungeonName) name = nn.db.locale.getText(t.DungeonName) || \"\"; } catch (e) { }",
            "      rows.push([id, AREA[t.AreaType] || t.AreaType, t.AreaType, t.StageType, t.GroupID, t.StageStep, t.Step, name,",
            "        t.MobSpawnCnt, t.ClearGoldReward, t.ClearExpReward, t.BossKillGold, t.BossKillExp,",
            "        t.DropCoolTime, t.DropRate, t.NextStageID].map(csvValue).join(\",\"));",
            "    });",
            "",
            "    try { CS.NTSHelper.WriteAllText(CFG.stagesPath, rows.join(\"\\n\") + \"\\n\"); } catch (e) { }",
            "    stagesExported = true;",
            "  }",
            "",
            "  var lastSortAt = Date.now();",
            "",
            "  async function runAutoSort() {",
            "    if (!CFG.sortInventory || Date.now() - lastSortAt < CFG.sortIntervalMs || !isLoggedIn()) return;",
            "    var svc = services();",
            "    var itemMove = svc && svc.itemMove;",
            "    if (!itemMove || typeof itemMove.sortInventory !== \"function\" || itemMove._bItemRequestBusy) return;",
            "    lastSortAt = Date.now();",
            "    await itemMove.sortInventory();",
            "  }",
            "",
            "  var reconnectAttempt = 0;",
            "  var lastReconnectAt = 0;",
            "",
            "  globalThis.__wogReconnect = function (popupData, retryChoice, showPopup) {",
            "    if (!CFG.autoReconnect) return showPopup(popupData);",
            "",
            "    var now = Date.now();",
            "    if (now - lastReconnectAt > RECONNECT_RESET_MS) reconnectAttempt = 0;",
            "    lastReconnectAt = now;",
            "    reconnectAttempt++;",
            "",
            "    if (reconnectAttempt > CFG.reconnectMax) {",
            "      logReconnect(\"Failed \" + CFG.reconnectMax + \" times in a row. Auto reconnect stopped, showing popup.\");",
            "      reconnectAttempt = 0;",
            "      return showPopup(popupData);",
            "    }",
            "",
            "    var delay = Math.min(CFG.reconnectDelayMs * Math.pow(2, reconnectAttempt - 1), RECONNECT_MAX_DELAY_MS);",
            "    logReconnect(\"Disconnected. Auto retry #\" + reconnectAttempt + \" in \" + Math.round(delay / 1000) + \" seconds.\");",
            "    return new Promise(function (resolve) {",
            "      setTimeout(function () { resolve(retryChoice); }, delay);",
            "    });",
            "  };",
            "",
            "  var busy = false;",
            "",
            "  async function tick() {",
            "    if (busy) return;",
            "    busy = true;",
            "    try {",
            "      hookCombineLog();",
            "      exportStageTable();",
            "      await runAutoTraining();",
            "      await runAutoSort();",
            "    } catch (e) {",
            "    } finally {",
            "      busy = false;",
            "    }",
            "  }",
            "",
            "  setInterval(tick, CFG.interval);",
            "})();",
            "",
        };

        /// <summary>
        /// Rebuilt from the parts on every read, with newlines between them. The timer does not
        /// wait for async work, so tick uses a busy flag: a tick that starts while the previous one
        /// is still awaiting training or sorting returns at once. Each tick hooks combine logging
        /// if not yet done, tries the stage export, then runs one training level-up and any sort
        /// that is due. Errors are swallowed.
        /// </summary>
        private static string InjectedScript
        {
            get { return string.Join("\n", InjectedScriptParts); }
        }
    }
}
