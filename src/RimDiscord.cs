/*
 * Mirrors game activity into a chat-app rich presence. A native wrapper loads the discord-rpc
 * library, copies presence text into unmanaged UTF-8 buffers, sends it, runs callbacks and then
 * frees the buffers, and nothing is sent until Initialize has succeeded. Harmony patches on game
 * methods decide the text. Received letters become short-lived sticky states, and raid execution
 * stashes its points so a threat letter can append them. A throttled heartbeat on the tick-manager
 * update shows, in that order of priority, a long-pause notice, the sticky letter, or a colony
 * health and mood summary. The main-menu GUI hook pushes menu or new-game-wizard text only when it
 * changes, and the new-game, load and shutdown hooks reset the shared static state or close the
 * native session.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;


// =====================================================================================
// РАЗДЕЛ: Discord RPC Handler (Native P/Invoke)
// =====================================================================================
namespace RimDiscord
{
    /// <summary>
    /// Static wrapper over the native library; IsInitialized gates every public call except
    /// ResetSessionTimestamp, so a failed load or init turns all later presence updates into
    /// no-ops.
    /// </summary>
    public static class DiscordRPCHandler
    {
        // Точная, без суффикса, подключаемая зависимость.
        private const string DllName = "discord-rpc";

        // ---- Native imports (cdecl, marshal=LPStr) ----
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void Discord_Initialize(
            [MarshalAs(UnmanagedType.LPStr)] string applicationId,
            ref DiscordEventHandlers handlers,
            int autoRegister,
            [MarshalAs(UnmanagedType.LPStr)] string optionalSteamId);

        // Строки для структуры освобождаем только после Discord_RunCallbacks.
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void Discord_UpdatePresence(ref DiscordRichPresence presence);

        /// <summary>
        /// Called only from UpdatePresence, right after each presence update, so queued native work
        /// is processed before the string buffers are freed.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Discord_RunCallbacks();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Discord_Shutdown();

        /// <summary>
        /// Used only by TryLoadLibrary to load the library by full path; SetLastError lets
        /// Marshal.GetLastWin32Error report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        // ---- State ----
        private struct DiscordEventHandlers
        {
            /// <summary>
            /// These slots are callback function pointers; Initialize passes a zeroed struct, so no
            /// callbacks are registered.
            /// </summary>
            public IntPtr ready;
            public IntPtr disconnected;
            public IntPtr errored;
            public IntPtr joinGame;
            public IntPtr spectateGame;
            public IntPtr joinRequest;
        }

        /// <summary>
        /// Passed by reference to the native update call, so field order and field types must match
        /// the native struct exactly; reordering would shift every later field. Each IntPtr points
        /// to a NUL-terminated UTF-8 buffer that UpdatePresence owns and frees.
        /// </summary>
        private struct DiscordRichPresence
        {
            public IntPtr state;
            public IntPtr details;
            /// <summary>
            /// Unix seconds; the native side shows elapsed time from it, while endTimestamp stays
            /// zero.
            /// </summary>
            public long startTimestamp;
            public long endTimestamp;
            public IntPtr largeImageKey;
            public IntPtr largeImageText;
            public IntPtr smallImageKey;
            public IntPtr smallImageText;
            public IntPtr partyId;
            public int partySize;
            public int partyMax;
            public IntPtr matchSecret;
            public IntPtr joinSecret;
            public IntPtr spectateSecret;
            public sbyte instance;
        }

        /// <summary>
        /// Set on successful Initialize and reset on each new game, then sent with every update;
        /// loading a save keeps the existing value.
        /// </summary>
        public static long StartTimestamp { get; private set; }
        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Returns at once if already initialized. Otherwise the library is preloaded, then
        /// initialized with no callbacks, no auto-registration and no Steam id.
        /// </summary>
        public static void Initialize(string appId, string modRootDir = null) {
            if (IsInitialized) return;
            try
            {
                // Loading the DLL by full path first lets the DllImport declarations, which name
                // only "discord-rpc", bind to the module already in the process; if no copy loads,
                // no native call is attempted.
                if (!PreloadNativeLibrary(modRootDir))
                {
                    Log.Error("[RimDiscord] Failed to preload discord-rpc.dll; Rich Presence disabled.");
                    return;
                }
                DiscordEventHandlers handlers = new DiscordEventHandlers();
                Discord_Initialize(appId, ref handlers, 0, null);
                StartTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                IsInitialized = true;
                Log.Message("[RimDiscord] Discord RPC initialized (appId=" + appId + ")");
            }
            catch (Exception ex)
            {
                Log.Error("[RimDiscord] Discord_Initialize failed: " + ex);
                // Any exception leaves the handler uninitialized, so Shutdown and UpdatePresence
                // will return early.
                IsInitialized = false;
            }
        }

        /// <summary>
        /// Сбрасывает метку старта сессии на текущий момент. Звать при запуске
        /// новой партии.
        /// </summary>
        public static void ResetSessionTimestamp() {
            // Called from the StartedNewGame patch so the elapsed timer restarts with each new
            // colony.
            StartTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Null or empty strings are sent as null pointers. A positive partySize also sends a fixed
        /// partyId, and the native side needs one before it shows the size; with partySize 0, both
        /// the id and the counts are omitted.
        /// </summary>
        public static void UpdatePresence(string details, string state, string largeImageText = null, string smallImageKey = null, string smallImageText = null, int partySize = 0, int partyMax = 0)
        {
            if (!IsInitialized) return;

            // Освободить строки можно ТОЛЬКО ПОСЛЕ Discord_RunCallbacks().
            // Store allocated pointers for explicit free after RunCallbacks.
            List<IntPtr> allocs = new List<IntPtr>(8);

            try
            {
                // При partySize>0 ставим фиксированный partyId, чтобы Discord показал
                // размер группы.
                string stablePartyId = (partySize > 0) ? "rimdiscord-colony" : null;
                // Each AllocUtf8 call records its buffer in allocs before the next one runs, so if
                // a later step throws, the finally block still frees every buffer already
                // allocated.
                DiscordRichPresence p = new DiscordRichPresence
                {
                    details        = AllocUtf8(details, allocs),
                    state          = AllocUtf8(state, allocs),
                    startTimestamp = StartTimestamp,
                    largeImageKey  = AllocUtf8(_largeImageKey, allocs),
                    largeImageText = AllocUtf8(largeImageText, allocs),
                    smallImageKey  = AllocUtf8(smallImageKey, allocs),
                    smallImageText = AllocUtf8(smallImageText, allocs),
                    partyId        = AllocUtf8(stablePartyId, allocs),
                    partySize      = partySize,
                    partyMax       = partyMax
                };
                Discord_UpdatePresence(ref p);
                Discord_RunCallbacks();
            }
            catch (Exception ex)
            {
                Log.Error("[RimDiscord] Discord_UpdatePresence failed: " + ex);
            }
            finally
            {
                // После Discord_RunCallbacks указатели уже не нужны Discord'у — освобождаем.
                for (int i = 0; i < allocs.Count; i++)
                {
                    if (allocs[i] != IntPtr.Zero)
                        Marshal.FreeHGlobal(allocs[i]);
                }
            }
        }

        /// <summary>
        /// Sent as the large image key on every update, whatever the game state.
        /// </summary>
        private static string _largeImageKey = "rimworld_logo";

        /// <summary>
        /// The finally block clears IsInitialized even if the native shutdown throws, so no update
        /// reaches the library afterwards.
        /// </summary>
        public static void Shutdown()
        {
            if (!IsInitialized) return;
            try
            {
                Discord_Shutdown();
                Log.Message("[RimDiscord] Discord RPC shut down.");
            }
            catch (Exception ex)
            {
                Log.Error("[RimDiscord] Discord_Shutdown failed: " + ex);
            }
            finally
            {
                IsInitialized = false;
            }
        }

        // ---- Helpers ----

        // Discord treats null image keys as "no picture". Empty-string is the same as null.

        private static IntPtr AllocUtf8(string s, List<IntPtr> bag) {
            // No buffer is allocated for null or empty input, and nothing is added to the bag, so
            // the caller gets a null pointer to pass through.
            if (string.IsNullOrEmpty(s)) return IntPtr.Zero;
            byte[] utf8 = Encoding.UTF8.GetBytes(s);
            // Discord buffer = 128. Обрезка на char-boundary.
            if (utf8.Length > 127) {
                // Starts at byte 127 and steps back over UTF-8 continuation bytes (10xxxxxx), so
                // the cut never splits a character. If byte 127 begins a character, bytes 0-126
                // are kept (127 bytes). If it is the second byte of a two-byte character that
                // starts at 126, cut becomes 126 and that whole character is dropped.
                int cut = 127;
                while (cut > 0 && (utf8[cut] & 0xC0) == 0x80) cut--;
                byte[] trimmed = new byte[cut];
                Buffer.BlockCopy(utf8, 0, trimmed, 0, cut);
                utf8 = trimmed;
            }
            // One extra byte holds the NUL terminator written just below, so the result is at most
            // 128 bytes.
            IntPtr ptr = Marshal.AllocHGlobal(utf8.Length + 1);
            Marshal.Copy(utf8, 0, ptr, utf8.Length);
            Marshal.WriteByte(ptr, utf8.Length, 0);
            // Recorded so UpdatePresence can free it after the native calls; the caller must not
            // free it separately.
            bag.Add(ptr);
            return ptr;
        }

        /// <summary>
        /// Native library resolution.
        /// 1) Ожидаемый путь: &lt;modRootDir&gt;/discord-rpc/discord-rpc.dll.
        /// 2) Дополнительный запасной путь от assembly.Location (до 4 уровней вверх).
        /// 3) Скан LoadedModManager.RunningModsListForReading по RootDir.
        /// </summary>
        private static bool PreloadNativeLibrary(string modRootDir) {
            // Tries three sources in order and stops at the first copy that loads. A file that
            // exists but fails LoadLibrary is logged, and the search continues. Exceptions
            // anywhere turn into a logged false.
            try {
                if (!string.IsNullOrEmpty(modRootDir)) {
                    string dllPath = Path.Combine(modRootDir, DllName, "discord-rpc.dll");
                    if (File.Exists(dllPath) && TryLoadLibrary(dllPath)) return true;
                }

                // Assembly.Location can throw or be empty; the empty fallback makes the directory
                // walk below do nothing.
                string asmDir = string.Empty;
                try {
                    asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                } catch {}

                string dir = asmDir;
                // Checks four directories at most: the assembly folder and three parents. With the
                // assembly in <mod>/Assemblies, the second pass finds
                // <mod>/discord-rpc/discord-rpc.dll.
                for (int depth = 0; depth < 4 && !string.IsNullOrEmpty(dir); depth++) {
                    string dllPath = Path.Combine(dir, DllName, "discord-rpc.dll");
                    if (File.Exists(dllPath) && TryLoadLibrary(dllPath)) return true;
                    dir = Path.GetDirectoryName(dir);
                }

                // Last resort: checks the same subfolder under every running mod's root. A failure
                // of the scan itself only warns, so the final error and false below are still
                // reached.
                try {
                    var mods = LoadedModManager.RunningModsListForReading;
                    if (mods != null) {
                        for (int i = 0; i < mods.Count; i++) {
                            ModContentPack mod = mods[i];
                            if (mod?.RootDir == null) continue;
                            string dllPath = Path.Combine(mod.RootDir, DllName, "discord-rpc.dll");
                            if (File.Exists(dllPath) && TryLoadLibrary(dllPath)) return true;
                        }
                    }
                } catch (Exception ex) {
                    Log.Warning("[RimDiscord] Mod-list scan for discord-rpc.dll failed: " + ex.Message);
                }

                Log.Error("[RimDiscord] Could not locate discord-rpc.dll. modRootDir=" + (modRootDir ?? "<null>") + ", asmDir=" + asmDir);
                return false;
            } catch (Exception ex) {
                Log.Error("[RimDiscord] PreloadNativeLibrary threw: " + ex);
                return false;
            }
        }

        /// <summary>
        /// A zero handle from LoadLibrary means failure; the Win32 error code is read immediately
        /// so no other call overwrites it.
        /// </summary>
        private static bool TryLoadLibrary(string path) {
            if (LoadLibrary(path) == IntPtr.Zero) {
                int err = Marshal.GetLastWin32Error();
                Log.Error("[RimDiscord] LoadLibrary failed for " + path + " (Win32 error " + err + ")");
                return false;
            }
            Log.Message("[RimDiscord] Loaded native library: " + path);
            return true;
        }

    }
}

// =====================================================================================
// РАЗДЕЛ: game state watcher
// =====================================================================================
namespace RimDiscord
{
    /// <summary>
    /// Holds static state shared by the Harmony patches below: pending raid points, the sticky
    /// letter state with its tick and duration, pause start, and throttle timestamps for the
    /// heartbeat and the menu.
    /// </summary>
    internal static class GameStateWatcher
    {
        // Threat letters with raid: include point count in state label (if enabled in settings).
        private static int? pendingRaidPoints = null;
        private const int StickyTicksThreat = 10000; // ~167s at 60 TPS
        private const int StickyTicksOrdinary = 3000; // для неугрозных писем
        /// <summary>
        /// Clears the pending value before checking settings, so stashed points are used at most
        /// once even when display is off. Example: parms.points 1234.6 is stored as 1235 and yields
        /// " ⚡1235".
        /// </summary>
        private static string ConsumeRaidPointsSuffix() {
            if (!pendingRaidPoints.HasValue) return string.Empty;
            int p = pendingRaidPoints.Value;
            pendingRaidPoints = null;
            if (!RimDiscordMod.Settings.showRaidPoints) return string.Empty;
            if (p <= 0) return string.Empty;
            return " ⚡" + p;
        }

        /// <summary>
        /// События-не угрозы: караван / торговец / задание. Классификация по
        /// имени типа letter и по ключевым словам в заголовке.
        /// </summary>
        private static string ClassifySpecial(Letter let, string label) {
            // Checks, in order, caravan, trader, then quest, each matched against the letter's
            // runtime type name or keywords in the lower-cased label. The first match wins, so a
            // label containing both "caravan" and "quest" becomes Caravan. Returns null when
            // nothing matches.
            string typeName = let.GetType().Name ?? string.Empty;
            string lower = label.ToLowerInvariant();

            if (typeName.IndexOf("Caravan", StringComparison.OrdinalIgnoreCase) >= 0
                || lower.Contains("караван") || lower.Contains("caravan")
                || lower.Contains("экспедиц"))
                return L10n.Caravan;

            if (typeName.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) >= 0
                || lower.Contains("торговец") || lower.Contains("торгов") || lower.Contains("trader"))
                return L10n.Trader;

            if (typeName.IndexOf("Quest", StringComparison.OrdinalIgnoreCase) >= 0
                || lower.Contains("задание") || lower.Contains("задача") || lower.Contains("quest"))
                return L10n.Quest;

            return null;
        }

        /// <summary>
        /// Clamps the setting to 2-60 seconds: 0 becomes 2, and 90 becomes 60.
        /// </summary>
        private static TimeSpan HeartbeatInterval {
            get { return TimeSpan.FromSeconds(Math.Max(2, Math.Min(60, RimDiscordMod.Settings.heartbeatSeconds))); }
        }
        /// <summary>
        /// Records the first heartbeat at which the game was seen paused; it is null whenever the
        /// game is unpaused or pause detection is off.
        /// </summary>
        private static DateTime? pauseStartedUtc = null;

        /// <summary>
        /// Clamps the menu refresh setting to 1-15 seconds.
        /// </summary>
        private static TimeSpan MenuUpdateInterval {
            get { return TimeSpan.FromSeconds(Math.Max(1, Math.Min(15, RimDiscordMod.Settings.menuRefreshSeconds))); }
        }

        /// <summary>
        /// Far below any real tick, so the sticky window test in HeartbeatUpdate fails until a
        /// letter sets a real tick.
        /// </summary>
        private static int lastIncidentTick = -999999;
        private static string lastIncidentState = null;
        private static int lastIncidentSticky = 0; // 0 = no incident sticky

        /// <summary>
        /// MinValue makes the first menu GUI call pass the throttle immediately.
        /// </summary>
        private static DateTime lastMenuUpdate = DateTime.MinValue;
        /// <summary>
        /// Holds "details|state" of the last menu push, used to skip identical pushes.
        /// </summary>
        private static string lastMenuStatePushed = null;
        /// <summary>
        /// MinValue makes the next heartbeat run immediately; the new-game and load patches reset
        /// it for that reason.
        /// </summary>
        private static DateTime lastHeartbeatUtc = DateTime.MinValue;

        // -------------------- LetterStack.ReceiveLetter --------------------

        [HarmonyPatch]
        internal static class Patch_LetterStack_ReceiveLetter
        {
            /// <summary>
            /// Picks, among ReceiveLetter overloads whose first parameter is a Letter, the one with
            /// the fewest parameters, and logs its signature. It returns null when no overload
            /// matches.
            /// </summary>
            [HarmonyTargetMethod]
            public static MethodBase TargetMethod() {
                // LetterStack.ReceiveLetter имеет несколько overload'ов с разным хвостом.
                // Фильтруем по первому параметру = Letter.
                var candidates = typeof(LetterStack)
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "ReceiveLetter"
                                && m.GetParameters().Length > 0
                                && m.GetParameters()[0].ParameterType == typeof(Letter))
                    .OrderBy(m => m.GetParameters().Length) // берём самый короткий
                    .ToArray();

                if (candidates.Length == 0) {
                    Log.Error("[RimDiscord] No LetterStack.ReceiveLetter(Letter, ...) overload found.");
                    return null;
                }

                var chosen = candidates[0];
                Log.Message("[RimDiscord] Patching LetterStack.ReceiveLetter("
                            + string.Join(", ", chosen.GetParameters().Select(p => p.ParameterType.Name)) + ")");
                return chosen;
            }

            /// <summary>
            /// Harmony binds postfix arguments by parameter name, so let receives the patched
            /// overload's Letter argument. The label has the faction name replaced first, then is
            /// classified, stored as the sticky state and pushed at once instead of waiting for the
            /// next heartbeat.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Letter let) {
                if (let == null) return;
                try {
                    string label = let.Label;
                    // Letters without a label leave the current sticky state and presence
                    // untouched.
                    if (string.IsNullOrEmpty(label)) return;
                    LetterDef def = let.def;

                    // Заменяем имя фракции в заголовке на label её def.
                    label = ReplaceFactionNameWithDefLabel(label, let.relatedFaction);

                    // Классификация в порядке специфичности — караван/торговец/квест/угроза/смерть.
                    string special = ClassifySpecial(let, label);

                    string state;
                    int sticky;

                    // Special kinds are tested before the threat defs, so a threat letter
                    // classified as caravan, trader or quest gets no raid-point suffix and leaves
                    // pendingRaidPoints for the raid postfix to clear.
                    if (special != null) {
                        state = special;
                        sticky = StickyTicksOrdinary;
                    } else if (def == LetterDefOf.ThreatBig) {
                        state = "⚔️ " + label + ConsumeRaidPointsSuffix();
                        sticky = StickyTicksThreat;
                    } else if (def == LetterDefOf.ThreatSmall) {
                        state = "⚠️ " + label + ConsumeRaidPointsSuffix();
                        sticky = StickyTicksThreat;
                    } else if (def == LetterDefOf.Death) {
                        state = "💀 " + label;
                        sticky = StickyTicksOrdinary;
                    } else if (def == LetterDefOf.PositiveEvent) {
                        state = "✨ " + label;
                        sticky = StickyTicksOrdinary;
                    } else {
                        // Прочие письма — заголовок как есть, обычный sticky.
                        state = label;
                        sticky = StickyTicksOrdinary;
                    }

                    // The sticky duration is measured in game ticks from GetCurrentTick;
                    // HeartbeatUpdate keeps showing this state until that many ticks have passed.
                    lastIncidentState = state;
                    lastIncidentTick = GetCurrentTick();
                    lastIncidentSticky = sticky;
                    PushMapPresence(state);
                } catch (Exception ex) {
                    Log.Error("[RimDiscord] Patch_LetterStack_ReceiveLetter failed: " + ex);
                }
            }
        }

        // -------------------- IncidentWorker_Raid --------------------

        [HarmonyPatch(typeof(IncidentWorker_Raid), "TryExecuteWorker")]
        internal static class Patch_IncidentWorker_Raid_TryExecuteWorker
        {
            /// <summary>
            /// Stashes the raid's points, rounded to an int, while the raid worker runs; values of
            /// zero or below are not stored, and exceptions are ignored.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(IncidentParms parms) {
                try {
                    if (parms != null && parms.points > 0) {
                        pendingRaidPoints = (int)Math.Round(parms.points);
                    }
                } catch { }
            }

            /// <summary>
            /// Clears any points that no threat letter consumed, so the suffix can only attach to a
            /// threat letter handled while this worker runs.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() {
                pendingRaidPoints = null;
            }
        }

        // -------------------- TickManager.TickManagerUpdate (heartbeat) --------------------

        [HarmonyPatch(typeof(TickManager), "TickManagerUpdate")]
        internal static class Patch_TickManager_Heartbeat
        {
            /// <summary>
            /// Throttles by wall-clock time: the timestamp is updated before HeartbeatUpdate, so a
            /// throwing update is retried only after a full interval, not on every call.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() {
                try {
                    DateTime now = DateTime.UtcNow;
                    if (now - lastHeartbeatUtc < HeartbeatInterval) return;
                    lastHeartbeatUtc = now;
                    HeartbeatUpdate();
                } catch (Exception ex) {
                    Log.Error("[RimDiscord] Patch_TickManager_Heartbeat failed: " + ex);
                }
            }
        }

        // -------------------- new game / load --------------------

        [HarmonyPatch(typeof(GameComponentUtility), "StartedNewGame")]
        internal static class Patch_GameComponentUtility_StartedNewGame
        {
            /// <summary>
            /// A new game restarts the session timer and clears the sticky, heartbeat and menu
            /// state, then pushes new-game text directly.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() {
                try {
                    // Новая партия → свежий session start, плюс сброс sticky-state
                    // с прошлого раза.
                    DiscordRPCHandler.ResetSessionTimestamp();
                    lastIncidentState = null;
                    lastIncidentTick = -999999;
                    lastIncidentSticky = 0;
                    // Forces the next heartbeat to run at once instead of waiting out an interval
                    // from the previous session.
                    lastHeartbeatUtc = DateTime.MinValue;
                    // Clearing the menu key makes the menu presence push again on a later return
                    // to the main menu; otherwise a matching key would suppress it after in-game
                    // pushes.
                    lastMenuStatePushed = null;
                    PushUpdate(L10n.DetailsNewGame, L10n.StateNewGame);
                } catch (Exception ex) {
                    Log.Error("[RimDiscord] Patch_GameComponentUtility_StartedNewGame failed: " + ex);
                }
            }
        }

        [HarmonyPatch(typeof(GameComponentUtility), "LoadedGame")]
        internal static class Patch_GameComponentUtility_LoadedGame
        {
            /// <summary>
            /// Same reset as for a new game, but the session timestamp is kept.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() {
                try {
                    lastIncidentState = null;
                    lastIncidentTick = -999999;
                    lastIncidentSticky = 0;
                    lastHeartbeatUtc = DateTime.MinValue;
                    lastMenuStatePushed = null;
                    // DO NOT call UpdatePresence here — the next TickManagerUpdate postfix
                    // will push the actual map state once CurrentMap is initialized.
                } catch (Exception ex) {
                    Log.Error("[RimDiscord] Patch_GameComponentUtility_LoadedGame failed: " + ex);
                }
            }
        }

        // -------------------- game shutdown (Root.Shutdown) --------------------

        [HarmonyPatch(typeof(Root), "Shutdown")]
        internal static class Patch_Root_Shutdown
        {
            /// <summary>
            /// Closes the native session when the game root shuts down; exceptions are logged.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() {
                try {
                    DiscordRPCHandler.Shutdown();
                } catch (Exception ex) {
                    Log.Error("[RimDiscord] Patch_Root_Shutdown failed: " + ex);
                }
            }
        }

        // -------------------- UI entry root (main menu OnGUI) --------------------

        [HarmonyPatch(typeof(UIRoot_Entry), "UIRootOnGUI")]
        internal static class Patch_UIRoot_Entry_OnGUI
        {
            /// <summary>
            /// Runs only when no game exists, throttled by MenuUpdateInterval; UpdateMenuPresence
            /// then drops pushes whose text has not changed.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() {
                try {
                    if (Current.Game != null) return; // in-game - skip
                    DateTime now = DateTime.UtcNow;
                    if (now - lastMenuUpdate < MenuUpdateInterval) return;
                    lastMenuUpdate = now;
                    UpdateMenuPresence();
                } catch (Exception ex) {
                    Log.Error("[RimDiscord] Patch_UIRoot_Entry_OnGUI failed: " + ex);
                }
            }
        }

        // -------------------- heartbeat: poll the colony state ~ every few seconds --------------------

        private static void HeartbeatUpdate() {
            // Needs a game and a current map; without them nothing is pushed. Priority is the
            // long-pause notice, then the sticky letter state, then the computed colony state.
            if (Current.Game == null) return;
            Map map = Find.CurrentMap;
            if (map == null) return;

            string state;
            if (RimDiscordMod.Settings.detectLongPause) {
                bool paused = Find.TickManager?.Paused == true;
                if (paused) {
                    // The pause start is the first heartbeat that sees the pause, so the measured
                    // duration can fall short by up to one heartbeat interval.
                    if (!pauseStartedUtc.HasValue) pauseStartedUtc = DateTime.UtcNow;
                    double secs = (DateTime.UtcNow - pauseStartedUtc.Value).TotalSeconds;
                    // A threshold under one minute becomes 60 seconds; 0 minutes therefore means
                    // 60 seconds and 3 means 180.
                    int thresholdSec = Math.Max(60, RimDiscordMod.Settings.pauseThresholdMinutes * 60);
                    if (secs >= thresholdSec) {
                        // The minute count is truncated: 150 seconds shows as 2. The return skips
                        // both the sticky letter and the colony summary.
                        PushMapPresence(L10n.Paused((int)(secs / 60.0)));
                        return;
                    }
                } else {
                    // Unpausing resets the measurement so the next pause starts from zero.
                    pauseStartedUtc = null;
                }
            } else {
                pauseStartedUtc = null;
            }

            // Если sticky-state от письма активен — показываем его до истечения таймера.
            if (lastIncidentState != null && GetCurrentTick() - lastIncidentTick < lastIncidentSticky) {
                state = lastIncidentState;
            } else {
                // Once the window has expired, the sticky state is dropped so later heartbeats go
                // straight to the colony summary.
                lastIncidentState = null;
                state = ComputeColonyState(map);
            }

            PushMapPresence(state);
        }

        /// <summary>
        /// Scans the current map's free colonists. The first wounded colonist settles the result,
        /// then sickness, then average mood.
        /// </summary>
        private static string ComputeColonyState(Map map) {
            try {
                // Colony snapshot — count free colonists only.
                var pawns = map.mapPawns?.FreeColonists;
                if (pawns != null && pawns.Count > 0) {
                    bool anyWounded = false;
                    bool anySick = false;
                    float moodSum = 0; int moodCount = 0;
                    for (int i = 0; i < pawns.Count; i++) {
                        Pawn p = pawns[i];
                        // Null, dead or health-less pawns are skipped entirely and do not count
                        // toward the mood average.
                        if (p == null || p.Dead || p.health == null) continue;

                        // Each flag stops being checked once set, but the loop continues to gather
                        // mood from every colonist.
                        if (!anyWounded && p.health.HasHediffsNeedingTend(false)) anyWounded = true;
                        if (!anySick && p.health.hediffSet != null && p.health.hediffSet.AnyHediffMakesSickThought) anySick = true;

                        var mood = p.needs?.mood;
                        if (mood != null) { moodSum += mood.CurLevelPercentage; moodCount++; }
                    }

                    // Precedence: WOUNDED > SICK > UNHAPPY/PROSPERING > normal.
                    if (anyWounded) return L10n.Wounded;
                    if (anySick)    return L10n.Sick;
                    if (moodCount > 0) {
                        // Mood levels are fractions 0-1: colonists at 0.3 and 0.5 average 0.4,
                        // which is neither below 0.35 nor above 0.80, so the result falls through
                        // to AllClear.
                        float avg = moodSum / moodCount;
                        if (avg < 0.35f) return L10n.Unhappy;
                        if (avg > 0.80f) return L10n.Prospering;
                    }
                }
            } catch (Exception ex) {
                Log.Error("[RimDiscord] ComputeColonyState failed: " + ex);
            }
            // Also reached with no colonists, no mood data or after an exception.
            return L10n.AllClear;
        }

        /// <summary>
        /// Shows wizard text while a Page window is open, otherwise main-menu text with an optional
        /// running-mod count.
        /// </summary>
        private static void UpdateMenuPresence() {
            // Контекст-зависимый details для меню. Триггерится каждые MenuUpdateInterval
            // при активном Main Menu. Узнаём «мы в New Game Wizard» через открытое Page-окно в WindowStack.
            string details;
            string state;
            // FindOpenPage returns null when no page is open, and the type test is false for null,
            // so that case takes the main-menu branch.
            if (FindOpenPage() is Page) {
                state = L10n.StateNewGameWizard;
                details = L10n.DetailsNewGameWizard;
            } else {
                state = L10n.StateMainMenu;
                bool showMods = RimDiscordMod.Settings.showModsCountInMenu;
                // With the setting off, or with a count of 0, the mod count is left out of
                // details.
                int mods = showMods ? CountActiveMods() : 0;
                details = mods > 0
                    ? L10n.DetailsMainMenu + " • " + L10n.ModsCount(mods)
                    : L10n.DetailsMainMenu;
            }

            // Joining details and state gives one key that changes when either part changes.
            string key = details + "|" + state;
            // Писать только когда состояние изменилось.
            if (key == lastMenuStatePushed) return;
            lastMenuStatePushed = key;
            PushUpdate(details, state);
        }

        // Ищем Page-окно в стеке окон. null = мы в основном меню.
        private static Page FindOpenPage() {
            // Scans from the end of the window list and returns the first Page found; any
            // exception is swallowed and counts as no page.
            try {
                var wnds = Find.WindowStack;
                if (wnds == null) return null;
                var list = wnds.Windows;
                if (list == null) return null;
                // Пробежаемся сверху вниз — реальная страница обычно на самом верху
                for (int i = list.Count - 1; i >= 0; i--) {
                    if (list[i] is Page p) return p;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Sends only the two text lines, with no tooltip, storyteller icon or party size.
        /// </summary>
        private static void PushUpdate(string details, string state) {
            // Menu state — без статуса колонии и population-party бара (нет колонии).
            DiscordRPCHandler.UpdatePresence(details, state, /* largeImageText */ null, null, null, 0, 0);
        }

        // -------------------- helpers --------------------

        /// <summary>
        /// Собирает presence для колонии и пушит в Discord с учётом
        /// <see cref="RimDiscordSettings"/>.
        ///
        /// Если карты нет (map == null), пушит details главного меню с переданным state.
        /// </summary>
        private static void PushMapPresence(string state) {
            // Without a current map, main-menu details are sent with the given state. Otherwise it
            // builds colony details and a storyteller/difficulty tooltip, and optionally the
            // colonist count as party size.
            Map map = Find.CurrentMap;
            if (map == null) { PushUpdate(L10n.DetailsMainMenu, state); return; }

            RimDiscordSettings s = RimDiscordMod.Settings;

            // details: location title + включённые в настройках поля.
            string details = BuildColonyDetails(map);

            // Tooltip: рассказчик и/или сложность (только то, что включено в настройках).
            string largeText = null;
            string smallKey = null;
            string smallText = null;
            string tip = BuildStorytellerTooltip(s);

            // Маленькая иконка — рассказчик, её подсказка — tooltip.
            if (s.showStoryteller) {
                smallKey = GetStorytellerIconKey();
                smallText = tip;
            }
            // The same tooltip also serves as the large image text whenever it is non-empty, even
            // when the storyteller icon is off.
            if (!string.IsNullOrEmpty(tip)) largeText = tip;

            int partySize = 0, partyMax = 0;
            // partyMax equals partySize, so the native side shows n of n; a colony with 0
            // colonists sends no party at all, and an exception leaves both at 0.
            if (s.showColonistsAsParty) {
                try {
                    partySize = map.mapPawns?.FreeColonistsCount ?? 0;
                    partyMax = partySize; // bar показывает p/p
                } catch {}
            }

            DiscordRPCHandler.UpdatePresence(details, state, largeText, smallKey, smallText, partySize, partyMax);
        }

        /// <summary>
        /// Joins the enabled parts with " • "; if only one part is non-empty it is returned alone,
        /// and with both disabled the result is empty.
        /// </summary>
        private static string BuildStorytellerTooltip(RimDiscordSettings s) {
            string teller = s.showStoryteller ? FormatStoryteller() : string.Empty;
            string diff = s.showDifficulty ? FormatDifficulty() : string.Empty;
            if (!string.IsNullOrEmpty(teller) && !string.IsNullOrEmpty(diff)) return teller + " • " + diff;
            if (!string.IsNullOrEmpty(teller)) return teller;
            return diff;
        }

        /// Ключ иконки — defName рассказчика в нижнем регистре, только [a-z0-9_-].
        /// Если рассказчика нет — null.
        private static string GetStorytellerIconKey() {
            // The key is the storyteller's defName after SanitizeDiscordKey; null when there is no
            // storyteller, no def, a sanitized name of nothing, or an exception.
            try {
                StorytellerDef def = Find.Storyteller?.def;
                if (def == null) return null;
                return SanitizeDiscordKey(def.defName);
            } catch { return null; }
        }

        /// <summary>
        /// Lower-cases ASCII letters and keeps only a-z, 0-9, '_' and '-'. Example: "Ab C-1!"
        /// becomes "abc-1". Input that leaves nothing gives null, not an empty string.
        /// </summary>
        private static string SanitizeDiscordKey(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s) {
                // Only A-Z is shifted; other characters keep their value and are then filtered
                // below.
                char lc = (char)(ch >= 'A' && ch <= 'Z' ? ch + ('a' - 'A') : ch);
                if ((lc >= 'a' && lc <= 'z') || (lc >= '0' && lc <= '9') || lc == '_' || lc == '-') {
                    sb.Append(lc);
                }
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static string BuildColonyDetails() {
            return BuildColonyDetails(Find.CurrentMap);
        }

        /// <summary>
        /// Starts with the map parent's label and appends enabled fields joined by " • " in this
        /// order: playtime, season and year, weather, wealth. Empty formatter results are skipped.
        /// </summary>
        private static string BuildColonyDetails(Map map) {
            if (map == null) return L10n.DetailsMainMenu;

            RimDiscordSettings s = RimDiscordMod.Settings;
            string title = map.info?.parent?.Label;
            // A dash stands in when the map has no labelled parent.
            if (string.IsNullOrEmpty(title)) title = "—";

            var sb = new StringBuilder(128);
            sb.Append(title);

            // Реальное время игры.
            if (s.showPlaytime) {
                string played = FormatRealPlaytime();
                if (!string.IsNullOrEmpty(played)) sb.Append(" • ").Append(played);
            }

            // Сезон и год из GenLocalDate.
            if (s.showSeasonYear) {
                string sy = FormatSeasonAndYear(map);
                if (!string.IsNullOrEmpty(sy)) sb.Append(" • ").Append(sy);
            }

            if (s.showWeather) {
                string w = FormatWeather(map);
                if (!string.IsNullOrEmpty(w)) sb.Append(" • ").Append(w);
            }

            // Богатство колонии в тысячах.
            if (s.showWealth) {
                // WealthTotal is shown in thousands: 12,600 rounds to 13. Unlike the other fields,
                // this one is appended even when reading fails, as 0.
                int wealthK = 0;
                try {
                    var ww = map.wealthWatcher;
                    if (ww != null) wealthK = (int)Math.Round(ww.WealthTotal / 1000f);
                } catch {}
                sb.Append(" • ").Append(L10n.WealthK(wealthK));
            }

            return sb.ToString();
        }

        // =====================================================================================
        // Formatters
        // =====================================================================================
        private static string FormatStoryteller()
        {
            // Returns the storyteller def's capitalized label, or empty when there is none or on
            // an exception.
            try {
                var teller = Find.Storyteller;
                if (teller?.def == null) return string.Empty;
                return teller.def.LabelCap;
            } catch { return string.Empty; }
        }

        private static string FormatDifficulty()
        {
            try {
                var diff = Find.Storyteller?.difficultyDef;
                if (diff == null) return string.Empty;
                return diff.LabelCap;
            } catch { return string.Empty; }
        }

        /// <summary>
        /// Counts every running mod as reported by the mod manager; 0 on null or an exception.
        /// </summary>
        private static int CountActiveMods()
        {
            try {
                var mods = LoadedModManager.RunningModsListForReading;
                return mods?.Count ?? 0;
            } catch { return 0; }
        }

        /// <summary>
        /// Year and season come from the map's local date; an empty season label leaves only the
        /// year, and an exception gives an empty string.
        /// </summary>
        private static string FormatSeasonAndYear(Map map)
        {
            try {
                int year = GenLocalDate.Year(map);
                string season = GenLocalDate.Season(map).LabelCap();
                if (string.IsNullOrEmpty(season)) return year.ToString();
                return season + " " + year;
            } catch { return string.Empty; }
        }

        /// map.weatherManager.curWeather даёт LabelCap напрямую.
        private static string FormatWeather(Map map)
        {
            // Empty when the map has no weather manager or current weather, or on an exception.
            try {
                var wd = map.weatherManager?.curWeather;
                if (wd == null) return string.Empty;
                return wd.LabelCap;
            } catch { return string.Empty; }
        }

        // Часы и минуты реального времени игры, форматируются через L10n.Duration.
        private static string FormatRealPlaytime()
        {
            // Uses interactive real playtime in seconds. Example: 5025 seconds gives 1 hour and 23
            // minutes (5025 / 3600 = 1, 1425 / 60 = 23). Zero or negative time yields an empty
            // string, so nothing is appended.
            try {
                var info = Current.Game?.Info;
                if (info == null) return string.Empty;
                float s = info.RealPlayTimeInteracting;
                if (s <= 0f) return string.Empty;
                int total = (int)s;
                int hours = total / 3600;
                int minutes = (total % 3600) / 60;
                return L10n.Duration(hours, minutes);
            } catch { return string.Empty; }
        }

        /// <summary>
        /// Заменяет имя фракции в заголовке письма на `faction.def.label`.
        /// </summary>
        private static string ReplaceFactionNameWithDefLabel(string label, Faction faction) {
            // Example: the label "Raid from Red Fang" with a faction named "Red Fang" whose def
            // label is "pirates" becomes "Raid from pirates". The search is case-sensitive, every
            // occurrence is replaced, and the label is unchanged when either name is empty or both
            // match ignoring case.
            try {
                if (string.IsNullOrEmpty(label) || faction == null || faction.def == null) return label;
                string factionName = faction.Name;     // имя фракции
                string defLabel = faction.def.label;   // label её def
                if (string.IsNullOrEmpty(factionName) || string.IsNullOrEmpty(defLabel)) return label;
                // Если def.label совпадает с Name — оставляем как есть (нечего менять).
                if (string.Equals(factionName, defLabel, StringComparison.OrdinalIgnoreCase)) return label;
                if (label.IndexOf(factionName, StringComparison.Ordinal) < 0) return label;
                return label.Replace(factionName, defLabel);
            } catch { return label; }
        }

        /// <summary>
        /// Returns 0 when there is no tick manager, so sticky timing then measures against tick 0.
        /// </summary>
        private static int GetCurrentTick() {
            return Find.TickManager?.TicksGame ?? 0;
        }
    }
}

// =====================================================================================
// РАЗДЕЛ: Mod entry point (RimDiscordMod)
// =====================================================================================
namespace RimDiscord
{
    /// <summary>
    /// The game constructs this once at start: settings are loaded, every Harmony patch in this
    /// assembly is applied, then the native library is loaded and initialized.
    /// </summary>
    public class RimDiscordMod : Mod
    {
        // Discord application id (Developer Portal → Applications); replace with your own.
        private const string DiscordAppId = "000000000000000000";

        public static RimDiscordSettings Settings;

        public RimDiscordMod(ModContentPack content) : base(content) {
            Settings = GetSettings<RimDiscordSettings>();
            try {
                new Harmony("rimdiscord.richpresence").PatchAll(Assembly.GetExecutingAssembly());
                Log.Message("[RimDiscord] Harmony patches applied.");
            } catch (Exception ex) {
                Log.Error("[RimDiscord] Harmony PatchAll failed: " + ex);
            }
            DiscordRPCHandler.Initialize(DiscordAppId, content.RootDir);
        }

        public override string SettingsCategory() {
            return "RimDiscord";
        }

        /// <summary>
        /// One checkbox per switch and one slider per interval, over the ranges GameStateWatcher
        /// clamps to.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect) {
            RimDiscordSettings s = Settings;
            var list = new Listing_Standard();
            list.Begin(inRect);
            list.CheckboxLabeled("Show storyteller", ref s.showStoryteller);
            list.CheckboxLabeled("Show difficulty", ref s.showDifficulty);
            list.CheckboxLabeled("Show colonists as party size", ref s.showColonistsAsParty);
            list.CheckboxLabeled("Show playtime", ref s.showPlaytime);
            list.CheckboxLabeled("Show season and year", ref s.showSeasonYear);
            list.CheckboxLabeled("Show weather", ref s.showWeather);
            list.CheckboxLabeled("Show colony wealth", ref s.showWealth);
            list.CheckboxLabeled("Show raid points", ref s.showRaidPoints);
            list.CheckboxLabeled("Show mod count in main menu", ref s.showModsCountInMenu);
            list.CheckboxLabeled("Detect long pauses", ref s.detectLongPause);
            list.Label("Heartbeat interval: " + s.heartbeatSeconds + " s");
            s.heartbeatSeconds = (int)Math.Round(list.Slider(s.heartbeatSeconds, 2f, 60f));
            list.Label("Main menu refresh: " + s.menuRefreshSeconds + " s");
            s.menuRefreshSeconds = (int)Math.Round(list.Slider(s.menuRefreshSeconds, 1f, 15f));
            list.Label("Long pause after: " + s.pauseThresholdMinutes + " min");
            s.pauseThresholdMinutes = (int)Math.Round(list.Slider(s.pauseThresholdMinutes, 1f, 60f));
            list.End();
        }
    }
}

// =====================================================================================
// РАЗДЕЛ: Mod settings (RimDiscordSettings)
// =====================================================================================
namespace RimDiscord
{
    /// <summary>
    /// Everything is shown and long pauses are detected by default; the game keeps the values
    /// through ExposeData.
    /// </summary>
    public class RimDiscordSettings : ModSettings
    {
        public bool showStoryteller = true;
        public bool showDifficulty = true;
        public bool showColonistsAsParty = true;
        public bool showPlaytime = true;
        public bool showSeasonYear = true;
        public bool showWeather = true;
        public bool showWealth = true;
        public bool showRaidPoints = true;
        public bool showModsCountInMenu = true;
        public bool detectLongPause = true;
        public int heartbeatSeconds = 10;
        public int menuRefreshSeconds = 5;
        public int pauseThresholdMinutes = 5;

        public override void ExposeData() {
            base.ExposeData();
            Scribe_Values.Look(ref showStoryteller, "showStoryteller", true);
            Scribe_Values.Look(ref showDifficulty, "showDifficulty", true);
            Scribe_Values.Look(ref showColonistsAsParty, "showColonistsAsParty", true);
            Scribe_Values.Look(ref showPlaytime, "showPlaytime", true);
            Scribe_Values.Look(ref showSeasonYear, "showSeasonYear", true);
            Scribe_Values.Look(ref showWeather, "showWeather", true);
            Scribe_Values.Look(ref showWealth, "showWealth", true);
            Scribe_Values.Look(ref showRaidPoints, "showRaidPoints", true);
            Scribe_Values.Look(ref showModsCountInMenu, "showModsCountInMenu", true);
            Scribe_Values.Look(ref detectLongPause, "detectLongPause", true);
            Scribe_Values.Look(ref heartbeatSeconds, "heartbeatSeconds", 10);
            Scribe_Values.Look(ref menuRefreshSeconds, "menuRefreshSeconds", 5);
            Scribe_Values.Look(ref pauseThresholdMinutes, "pauseThresholdMinutes", 5);
        }
    }
}

// =====================================================================================
// РАЗДЕЛ: Texts (L10n)
// =====================================================================================
namespace RimDiscord
{
    /// <summary>
    /// Plain English presence texts and formats.
    /// </summary>
    internal static class L10n
    {
        public static string AllClear => "All clear";
        public static string Wounded => "Tending the wounded";
        public static string Sick => "Colonists are sick";
        public static string Unhappy => "Colonists are unhappy";
        public static string Prospering => "Colony prospering";
        public static string Caravan => "Caravan on the move";
        public static string Trader => "Trader visiting";
        public static string Quest => "New quest";
        public static string DetailsMainMenu => "In the main menu";
        public static string StateMainMenu => "Choosing what to play";
        public static string DetailsNewGameWizard => "Setting up a new colony";
        public static string StateNewGameWizard => "Picking scenario and colonists";
        public static string DetailsNewGame => "Starting a new colony";
        public static string StateNewGame => "Landing";

        public static string ModsCount(int count) => count + " mods";
        public static string WealthK(int thousands) => thousands + "k wealth";
        public static string Duration(int hours, int minutes) => hours + "h " + minutes + "m";
        public static string Paused(int minutes) => "Paused for " + minutes + " min";
    }
}
