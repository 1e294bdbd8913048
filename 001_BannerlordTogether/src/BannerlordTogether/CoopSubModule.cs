/*
 * Starts the co-op mod when the game loads this submodule. It applies every Harmony patch class in
 * the assembly plus a fixed list of manual patches. It then reads the co-op role and test flags
 * from the command line, adds co-op entries to the main menu, and starts Steam lobby hooks and
 * Discord presence. OnSubModuleLoad runs these steps in that order, and later steps read
 * CoopSession state set by earlier ones. Patch counts are kept in static fields so the internal
 * properties can report them after load. OnSubModuleUnloaded resets session state, detaches the
 * Steam lobby handlers, shuts Steam down and disposes the Discord client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using HarmonyLib;
using BannerlordTogether.Packets;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Spectating;

namespace BannerlordTogether
{
    public partial class CoopSubModule : MBSubModuleBase
    {
        /// <summary>
        /// The threshold and the number written into the warning text below are the same value, so
        /// changing one means changing the other.
        /// </summary>
        private const int SpectatorWarningThreshold = 8;
        private const string SpectatorOverEightWarning = "Warning, having more than 8 spectators could cause issues and crashes, only join if your Bannerlord Together instance is prepared for that";

        /// <summary>
        /// One Harmony instance owns every patch this class applies; its Id is what
        /// TryApplyFocusChangePatch checks to confirm its own prefix landed.
        /// </summary>
        private Harmony _harmony;
        private DiscordRpcClient _discordRichPresence;
        /// <summary>
        /// True only while the Steam lobby event handlers are attached, so ShutdownRuntimeServices
        /// detaches and shuts down Steam at most once per successful InitSteam.
        /// </summary>
        private bool _steamInitialized;
        /// <summary>
        /// Set false on load and true on unload, before any runtime services are torn down.
        /// </summary>
        private bool _isShuttingDown;
        private int _steamLobbyBrowserPageIndex;
        private bool _steamLobbyBrowserSearchInProgress;
        private int _steamLobbyBrowserSearchBucketsComplete;
        private int _steamLobbyBrowserSearchBucketCount;
        private static MethodInfo _campaignRealTick;
        private static MethodInfo _campaignTick;
        /// <summary>
        /// Stored by OnSubModuleLoad once ApplyHarmonyPatches returns, and read by the static
        /// Harmony* properties below.
        /// </summary>
        private static HarmonyPatchSummary _lastHarmonyPatchBootstrapResult;
        /// <summary>
        /// Stays false if the Harmony bootstrap throws, because it is set only after
        /// ApplyHarmonyPatches returns.
        /// </summary>
        private static bool _harmonyPatchBootstrapComplete;
        /// <summary>
        /// Written by TryApplyFocusChangePatch from what Harmony reports after patching, not from
        /// whether Patch returned.
        /// </summary>
        private static bool _focusPatchApplied;
        private bool _testAutoLoadAttempted;
        private float _testAutoLoadElapsed;
        private static FreshSandboxHostStart _pendingFreshSandboxHostStart;
        private ScreenBase _pendingHostSaveLoadScreen;
        private float _pendingHostSaveLoadCancelElapsed;
        private const float HostSaveLoadCancelDebounceSeconds = 0.75f;
        private bool _mainMenuHostSaveLoadCancelSuiteStarted;
        private bool _mainMenuHostSaveLoadCancelSuiteFinished;
        private int _mainMenuHostSaveLoadCancelSuiteStep;
        private float _mainMenuHostSaveLoadCancelSuiteElapsed;
        private int _mainMenuHostSaveLoadCancelSuitePassed;
        private int _mainMenuHostSaveLoadCancelSuiteFailed;
        private int _mainMenuHostSaveLoadCancelSuiteTotal;
        private const int BackgroundTickMaxConsecutiveFailures = 3;
        private const int ClientBattlePresenceInactiveRetryCount = 3;
        private const int SteamLobbyBrowserPageSize = 10;
        private const int MockSteamLobbyCount = 125;
        private const string StoryModeNewGameOptionId = "StoryModeNewGame";
        private const string SandBoxNewGameOptionId = "SandBoxNewGame";
        private const string ContinueCampaignOptionId = "ContinueCampaign";
        private const string CustomBattleOptionId = "CustomBattle";
        private const string JoinModePlayer = "player";
        private const string JoinModeSpectator = "spectator";
        private const string JoinModeCompanion = "companion";
        private const string DiscordPresenceLine3Battle = "In Co-op Battle";
        private const string DiscordPresenceLine3Default = "Bannerlord With Friends!";
        private const string DiscordPresenceLine3Exploring = "Exploring Calradia Together";
        private const string DiscordInviteUrl = "https://invite.example/coop-community";

        protected override void OnSubModuleLoad()
        {
            _isShuttingDown = false;
            // Command-line flags are applied before anything else, so ShowVerboseInGameMessages
            // and the Harmony perf-group switches read later already reflect them.
            CoopSession.ApplyCommandLineFlags(Environment.GetCommandLineArgs());
            base.OnSubModuleLoad();
            if (CoopSession.ShowVerboseInGameMessages)
            {
                InformationManager.DisplayMessage(new InformationMessage("BannerlordTogether: SubModule loading...", Colors.Green));
            }

            try
            {
                _harmony = new Harmony("BannerlordTogether.mod");
                // Each patch class and each manual patch is attempted on its own, so one failing
                // patch does not stop the rest; only an exception outside those per-patch guards
                // lands in the catch below.
                HarmonyPatchSummary harmonyResult = ApplyHarmonyPatches(_harmony);
                _lastHarmonyPatchBootstrapResult = harmonyResult;
                _harmonyPatchBootstrapComplete = true;
                // Green only when RetryCount (failed patch classes) and SendCount (failed manual
                // patches) are both zero; any failure turns the summary red.
                Color harmonyColor = harmonyResult.RetryCount == 0 && harmonyResult.SendCount == 0
                    ? Colors.Green
                    : Colors.Red;
                // The labels follow what ApplyHarmonyPatches counts: FailureCount holds applied
                // classes, RetryCount failed classes, InactiveCount applied manual patches and
                // SendCount failed manual patches.
                InformationManager.DisplayMessage(new InformationMessage(
                    "BannerlordTogether: Harmony patches applied" +
                    $" classes={harmonyResult.FailureCount}" +
                    $" failed={harmonyResult.RetryCount}" +
                    $" manual={harmonyResult.InactiveCount}" +
                    $" manualFailed={harmonyResult.SendCount}",
                    harmonyColor));
            }
            catch (Exception ex)
            {
                // On this path the summary is not stored and the bootstrap flag keeps its previous
                // value, but loading carries on with role parsing and menu setup.
                DiagnosticLog2.Log($"[HARMONY] BootstrapFatal error={ex}");
                InformationManager.DisplayMessage(new InformationMessage("BannerlordTogether error: " + ex.Message, Colors.Red));
            }

            // Order matters: ParseCoopRole sets CoopSession.IsHost and starts the host or client,
            // and InitSteam then reads IsHost and HostMode to decide whether to open a Steam
            // lobby.
            ParseCoopRole();
            RegisterMainMenuOptions();
            InitSteam();
            InitializeDiscordPresence();
        }

        private void InitializeDiscordPresence()
        {
            try
            {
                // Any previous client is disposed first, so calling this again does not leave a
                // second connection open.
                _discordRichPresence?.Dispose();
                _discordRichPresence = new DiscordRpcClient();
                // A failed first connect is only logged; the client object is kept, so
                // EnsureDiscordPresence can retry it later.
                if (!_discordRichPresence.Connect())
                {
                    DiagnosticLog2.Log("[DISCORD-RPC] Initial connection attempt failed.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[DISCORD-RPC] InitializationFailed error={ex.GetType().Name}: {ex.Message}");
            }
        }

        private void InitSteam()
        {
            // If Steam fails to start, no handlers are attached and _steamInitialized stays false,
            // which also makes ShutdownRuntimeServices skip the Steam teardown.
            _steamInitialized = SteamLobbyManager.Initialize();
            if (!_steamInitialized)
                return;

            SteamLobbyManager.OnLobbyCreated += OnSteamLobbyCreated;
            SteamLobbyManager.OnLobbyListReceived += OnSteamLobbiesFound;
            SteamLobbyManager.OnBucketProgress += OnSteamLobbyBucketQueryProgress;
            SteamLobbyManager.OnLobbyEntered += OnSteamLobbyJoined;

            // A Steam lobby is opened here only for a host whose HostMode is Both.
            if (CoopSession.IsHost && CoopSession.HostMode == CoopHostMode.Both)
            {
                // A null Server makes this false, the same as a relay that fails to start, so both
                // cases take the warning branch.
                bool usedRelay = CoopSession.Server?.StartSteamRelay() == true;
                if (usedRelay)
                {
                    SteamLobbyManager.CreateHostLobby(CoopSession.HostMode, NetworkDefaults.Public, "", true);
                }
                else
                {
                    DiagnosticLog2.Warn("[HOST STEAM] Lobby startup skipped; relay unavailable and IP metadata fallback is disabled.");
                }
            }
        }

        private void EnsureDiscordPresence()
        {
            // Does nothing until InitializeDiscordPresence has created a client, or after shutdown
            // has cleared it.
            if (_discordRichPresence == null)
                return;
            if (_discordRichPresence.IsConnected)
                return;

            if (DateTime.UtcNow < _nextDiscordPresenceRetryUtc)
                return;

            // The next retry time is set before Connect is called, so a failing connect is retried
            // at most once per DiscordPresenceReconnectInterval however often this method runs.
            _nextDiscordPresenceRetryUtc = DateTime.UtcNow.Add(DiscordPresenceReconnectInterval);
            if (!_discordRichPresence.Connect())
            {
                DiagnosticLog2.Log("[DISCORD-RPC] Reconnect attempt failed.");
            }
        }

        protected override void OnSubModuleUnloaded()
        {
            _isShuttingDown = true;
            ShutdownRuntimeServices();
            base.OnSubModuleUnloaded();
        }

        /// <summary>
        /// Tears down in a fixed order: session state, then Steam, then Discord. A failure in the
        /// session reset is logged and does not stop the Steam and Discord cleanup.
        /// </summary>
        private void ShutdownRuntimeServices()
        {
            try
            {
                NetworkStatsLogger.ResetStats();
                ResetMainMenuSessionState("OnSubModuleUnloaded");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[SHUTDOWN] Runtime reset failed error={ex.GetType().Name}: {ex.Message}");
            }

            if (_steamInitialized)
            {
                // Handlers are detached before SteamLobbyManager.Shutdown so that no lobby
                // callback reaches this module after Steam has stopped.
                SteamLobbyManager.OnLobbyCreated -= OnSteamLobbyCreated;
                SteamLobbyManager.OnLobbyListReceived -= OnSteamLobbiesFound;
                SteamLobbyManager.OnBucketProgress -= OnSteamLobbyBucketQueryProgress;
                SteamLobbyManager.OnLobbyEntered -= OnSteamLobbyJoined;
                SteamLobbyManager.Shutdown();
                // Cleared so that a second call finds nothing to detach.
                _steamInitialized = false;
            }

            try
            {
                _discordRichPresence?.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[DISCORD-RPC] Shutdown failed error={ex.GetType().Name}: {ex.Message}");
            }
            // Cleared even if Dispose threw, so EnsureDiscordPresence sees no client and stops
            // retrying.
            _discordRichPresence = null;
        }

        /// <summary>
        /// Win32 call that sets a window caption. SetLastError lets a failure code be read with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool SetWindowText(IntPtr hWnd, string lpString);

        private bool _windowTitleSet;

        /// <summary>
        /// Used as a Harmony prefix on the engine's focus-change handler. Returning false makes
        /// Harmony skip the original, so the original runs only when this prefix receives true.
        /// </summary>
        private static bool FocusChangePatch(bool focusGained)
        {
            return focusGained;
        }

        /// <summary>
        /// These properties expose the last bootstrap summary. Before a bootstrap has completed
        /// they read whatever the static summary field holds by default.
        /// </summary>
        internal static bool HarmonyPatchBootstrapComplete => _harmonyPatchBootstrapComplete;
        /// <summary>
        /// Reads FailureCount, which ApplyHarmonyPatches increments for each patch class that
        /// patched without throwing.
        /// </summary>
        internal static int HarmonyPatchedPatchClasses => _lastHarmonyPatchBootstrapResult.FailureCount;
        internal static int HarmonyFailedPatchClasses => _lastHarmonyPatchBootstrapResult.RetryCount;
        /// <summary>
        /// Reads ReconnectCount, which counts patch classes skipped because their perf group is
        /// disabled.
        /// </summary>
        internal static int HarmonySkippedPatchClasses => _lastHarmonyPatchBootstrapResult.ReconnectCount;
        internal static int HarmonyPatchedManualPatches => _lastHarmonyPatchBootstrapResult.InactiveCount;
        internal static int HarmonyFailedManualPatches => _lastHarmonyPatchBootstrapResult.SendCount;
        /// <summary>
        /// Reads SuppressedCount, the total of the replacement methods returned by every applied
        /// patch class.
        /// </summary>
        internal static int HarmonyReplacementMethods => _lastHarmonyPatchBootstrapResult.SuppressedCount;
        internal static bool HarmonyFocusPatchApplied => _focusPatchApplied;

        /// <summary>
        /// Finds every type in this assembly marked with HarmonyPatch, including the attribute when
        /// inherited. It sorts them by ordinal full name so classes are patched in the same order
        /// on every run. Each class is skipped for its perf group, applied, or recorded as failed.
        /// The manual patches then run in the fixed order below, all counted into the same summary.
        /// </summary>
        private static HarmonyPatchSummary ApplyHarmonyPatches(Harmony harmony)
        {
            var result = new HarmonyPatchSummary();
            Type[] patchTypes = GetTypesSafely(Assembly.GetExecutingAssembly())
                .Where(type => type.IsDefined(typeof(HarmonyPatch), true))
                .OrderBy(type => type.FullName, StringComparer.Ordinal)
                .ToArray();

            foreach (Type patchType in patchTypes)
            {
                // Skipped classes are counted apart from failures, so turning off a perf group
                // never turns the load summary red.
                if (TryGetDisabledHarmonyPerfGroup(patchType, out string disabledGroup))
                {
                    result.ReconnectCount++;
                    DiagnosticLog2.Log($"[HARMONY] PatchClassSkippedForPerf group={disabledGroup} type={patchType.FullName}");
                    continue;
                }
                try
                {
                    // The class is counted as applied only if Patch returns; an exception jumps to
                    // the catch and is counted in RetryCount.
                    List<MethodInfo> replacements = harmony.CreateClassProcessor(patchType).Patch();
                    result.FailureCount++;
                    // A null replacement list adds zero.
                    result.SuppressedCount += replacements?.Count ?? 0;
                    DiagnosticLog2.Log($"[HARMONY] PatchClassApplied type={patchType.FullName} replacements={replacements?.Count ?? 0}");
                }
                catch (Exception ex)
                {
                    result.RetryCount++;
                    DiagnosticLog2.Log($"[HARMONY] PatchClassFailed type={patchType.FullName} error={ex.GetType().Name}: {ex.Message} detail={ex}");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "BannerlordTogether Harmony patch failed: " + patchType.FullName,
                        Colors.Red));
                }
            }

            // Manual patches are passed as delegates so that ApplyManualHarmonyPatch can count and
            // report each one the same way whether it returns false or throws.
            ApplyManualHarmonyPatch("focus-pause", TryApplyFocusChangePatch, harmony, ref result);
            ApplyManualHarmonyPatch("settlement-nameplate-force-dirty", BannerlordTogether.Patches.SettlementNameplateForceDirtyPatch.TryApply, harmony, ref result);
            ApplyManualHarmonyPatch("settlement-nameplate-refresh-bridge", BannerlordTogether.Patches.SettlementNameplateRefreshBridgePatch.TryApply, harmony, ref result);
            ApplyManualHarmonyPatch("party-nameplate-refresh-bridge", BannerlordTogether.Patches.PartyNameplateRefreshBridgePatch.TryApply, harmony, ref result);
            ApplyManualHarmonyPatch("shared-mode-ghost-tracker-visibility", BannerlordTogether.Patches.SharedModeGhostTrackerVisibilityPatch.TryApply, harmony, ref result);
            ApplyManualHarmonyPatch("rot-event-popup-guard", BannerlordTogether.Patches.RotEventPopupGuardPatch.TryApply, harmony, ref result);
            ApplyManualHarmonyPatch("rot-character-creation-clan-name-guard", BannerlordTogether.Patches.RotCharacterCreationClanNameGuardPatch.TryApply, harmony, ref result);

            // Harmony.GetAllPatchedMethods reports methods patched by every Harmony instance in
            // the process, so this total can exceed the sum of this module's own counts.
            int allPatchedMethods = Harmony.GetAllPatchedMethods().Count();
            DiagnosticLog2.Log($"[HARMONY] BootstrapComplete patchClasses={result.FailureCount} failedPatchClasses={result.RetryCount} skippedPatchClasses={result.ReconnectCount} " +
                  $"manual={result.InactiveCount} failedManual={result.SendCount} replacements={result.SuppressedCount} " +
                  $"allPatchedMethods={allPatchedMethods}");
            return result;
        }

        /// <summary>
        /// Checks the four perf groups in a fixed order, and the first group that is disabled and
        /// matches wins. For example, with DisableHarmonyFinanceHooksForPerf set, a type named
        /// CoopFinanceWagePatch returns true with group "finance-hooks". A type matching no
        /// disabled group returns false with an empty group.
        /// </summary>
        private static bool TryGetDisabledHarmonyPerfGroup(Type type, out string group)
        {
            string name = type.Name ?? "";
            // Type.FullName can be null, for example for generic parameters, so the short name is
            // used in its place.
            string fullName = type.FullName ?? name;
            if (CoopSession.DisableHarmonyEncounterSuppressionForPerf &&
                IsHarmonyEncounterSuppressionPatch(name, fullName))
            {
                group = "encounter-suppression";
                return true;
            }

            if (CoopSession.DisableHarmonyMapEventGuardsForPerf &&
                IsHarmonyMapEventGuardPatch(name, fullName))
            {
                group = "map-event-guards";
                return true;
            }

            if (CoopSession.DisableHarmonyFinanceHooksForPerf &&
                IsHarmonyFinancePatch(name, fullName))
            {
                group = "finance-hooks";
                return true;
            }

            if (CoopSession.DisableHarmonyWorldPartySuppressionForPerf &&
                IsHarmonyWorldPartySuppressionPatch(name, fullName))
            {
                group = "worldparty-suppression";
                return true;
            }

            group = "";
            return false;
        }

        private static bool IsHarmonyEncounterSuppressionPatch(string name, string fullName)
        {
            // Matching on the full name also catches nested types, whose full names read like
            // Outer+Inner, declared inside a ClientEncounterSuppressionPatches container.
            return fullName.Contains("ClientEncounterSuppressionPatches") ||
                   name == "SuppressClientMirroredPartyHandleEncounterPatch" ||
                   name == "SuppressClientMirroredPartySettlementEncounterPatch";
        }

        private static bool IsHarmonyMapEventGuardPatch(string name, string fullName)
        {
            // Prefix matching takes in every type whose name begins with SuppressMirroredRaid,
            // plus five types listed by exact name.
            return name.StartsWith("SuppressMirroredRaid", StringComparison.Ordinal) ||
                   name == "BlockMidBattleJoinPatch" ||
                   name == "FreezeJoinBattleMapEventPatch" ||
                   name == "FreezeClientTakeoverFinishBattlePatch" ||
                   name == "FreezeClientTakeoverFinishBattleAndKeepSiegeEventPatch" ||
                   name == "FreezeClientTakeoverFinalizeEventPatch";
        }

        private static bool IsHarmonyFinancePatch(string name, string fullName)
        {
            // Three kinds of match: any type nested in or named after CoopFinancePatches, any name
            // starting with CoopFinance, and one exact name.
            return fullName.Contains("CoopFinancePatches") ||
                   name.StartsWith("CoopFinance", StringComparison.Ordinal) ||
                   name == "CoopSyncedCaravanDesertionGuardPatch";
        }

        private static bool IsHarmonyWorldPartySuppressionPatch(string name, string fullName)
        {
            // Every test here is an ordinal prefix match on the short type name. A new suppression
            // patch joins this perf group only if its name starts with one of these prefixes.
            return name.StartsWith("SuppressClientPatrol", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientVillager", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientNpcCaravan", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientInfluenceGain", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientMilitias", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientGarrison", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientRebellions", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientFactionDiscontinuation", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientLordDefection", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientDiplomaticBarters", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientKingdomDecisionProposal", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientAlliance", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientVillageGoodProduction", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientVillageHeal", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientMergedSiegeDefender", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientCrafting", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientBuildings", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientTownSecurity", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientPregnancy", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientAiParty", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientAging", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientRomance", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientCompanions", StringComparison.Ordinal) ||
                   name.StartsWith("SuppressClientMarriageOffer", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns every type in the assembly that could be loaded. If some types fail to load, the
        /// loader errors are logged and the rest are still returned, so patch discovery goes on.
        /// </summary>
        private static Type[] GetTypesSafely(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                DiagnosticLog2.Log($"[HARMONY] AssemblyTypeLoadPartial assembly={assembly.FullName} loaderErrors={ex.LoaderExceptions?.Length ?? 0}");
                if (ex.LoaderExceptions != null)
                    foreach (var loaderException in ex.LoaderExceptions)
                        DiagnosticLog2.Log("[HARMONY] AssemblyTypeLoadError error=" + loaderException.GetType().Name + ": " + loaderException.Message);
                // ReflectionTypeLoadException.Types holds null at the slots of the types that
                // failed to load, so those entries are dropped.
                return ex.Types.Where(type => type != null).Cast<Type>().ToArray();
            }
        }

        /// <summary>
        /// Runs one manual patch and adds its result to the caller's summary, which is passed by
        /// ref. A true return counts in InactiveCount. A false return and an exception both count
        /// in SendCount and show the same red message in game.
        /// </summary>
        private static void ApplyManualHarmonyPatch(
            string name,
            Func<Harmony, bool> apply,
            Harmony harmony,
            ref HarmonyPatchSummary result)
        {
            try
            {
                if (apply(harmony))
                {
                    result.InactiveCount++;
                    DiagnosticLog2.Log($"[HARMONY] ManualPatchApplied name={name}");
                }
                else
                {
                    result.SendCount++;
                    DiagnosticLog2.Log($"[HARMONY] ManualPatchFailed name={name} reason=not-found-or-rejected");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "BannerlordTogether Harmony manual patch failed: " + name,
                        Colors.Red));
                }
            }
            catch (Exception ex)
            {
                result.SendCount++;
                DiagnosticLog2.Log($"[HARMONY] ManualPatchFailed name={name} error={ex.GetType().Name}: {ex.Message} detail={ex}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "BannerlordTogether Harmony manual patch failed: " + name,
                    Colors.Red));
            }
        }

        /// <summary>
        /// Resolves the engine's focus-change method and attaches FocusChangePatch as a prefix. It
        /// reports success only if Harmony's patch info then lists a prefix owned by this Harmony
        /// Id. The result is also stored in _focusPatchApplied for HarmonyFocusPatchApplied.
        /// </summary>
        private static bool TryApplyFocusChangePatch(Harmony harmony)
        {
            MethodInfo targetMethod = ResolveFocusChangeMethod();
            if (targetMethod == null)
            {
                DiagnosticLog2.Log("[HARMONY] FocusPatchFailed reason=method-not-found");
                return false;
            }

            MethodInfo prefix = typeof(CoopSubModule).GetMethod(
                nameof(FocusChangePatch),
                BindingFlags.NonPublic | BindingFlags.Static);
            if (prefix == null)
            {
                DiagnosticLog2.Log("[HARMONY] FocusPatchFailed reason=prefix-not-found");
                return false;
            }

            harmony.Patch(targetMethod, prefix: new HarmonyMethod(prefix));
            // Patch info can be null when the method has no patches at all; that counts as not
            // applied.
            bool applied = Harmony.GetPatchInfo(targetMethod)?.Prefixes.Any(p => p.owner == harmony.Id) ?? false;
            DiagnosticLog2.Log($"[HARMONY] FocusPatch status={(applied ? "applied" : "missing-after-patch")} original={targetMethod.DeclaringType?.FullName}.{targetMethod.Name}");
            _focusPatchApplied = applied;
            if (applied)
            {
                InformationManager.DisplayMessage(new InformationMessage("BannerlordTogether: Focus-pause suppressed.", Colors.Green));
            }
            return applied;
        }

        /// <summary>
        /// Tries the assembly-qualified type name first, then searches every loaded assembly for
        /// the type. It returns the static OnGameWindowFocusChange method that takes exactly one
        /// bool, public or not, or null if the type or method is not found.
        /// </summary>
        private static MethodInfo ResolveFocusChangeMethod()
        {
            Type screenManagerType = Type.GetType(
                "TaleWorlds.ScreenSystem.ScreenManager, TaleWorlds.ScreenSystem") ??
                AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("TaleWorlds.ScreenSystem.ScreenManager", false))
                    .FirstOrDefault(type => type != null);
            if (screenManagerType == null)
            {
                return null;
            }

            return screenManagerType.GetMethod(
                "OnGameWindowFocusChange",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new Type[] { typeof(bool) },
                null);
        }

        /// <summary>
        /// Reads the raw command line for the role and test flags. Flags that take a value read the
        /// next argument but do not skip it, so the loop also looks at that value as its own flag.
        /// </summary>
        private void ParseCoopRole()
        {
            string[] args = Environment.GetCommandLineArgs();
            bool isClient = false;
            bool isSpectator = false;
            string clientHostIp = "";
            string spectatorHostIp = "";

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--coop-host")
                {
                    CoopSession.IsHost = true;
                }
                else if (args[i] == "--coop-client")
                {
                    isClient = true;
                    // The host address is taken only if the next argument does not start with
                    // "--". Otherwise HostIp keeps the value it already had.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                        clientHostIp = args[i + 1];
                }
                else if (args[i] == "--coop-spectator")
                {
                    isSpectator = true;
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                        spectatorHostIp = args[i + 1];
                }
                else if (args[i] == "--coop-test")
                {
                    CoopSession.IsTestMode = true;
                }
                else if (args[i] == "--coop-test-output" && i + 1 < args.Length)
                {
                    CoopSession.TestOutputPath = args[i + 1];
                }
                else if (args[i] == "--coop-test-auto-run")
                {
                    CoopSession.TestAutoRun = true;
                }
                else if (args[i] == "--coop-test-auto-delay-seconds" &&
                         i + 1 < args.Length &&
                         float.TryParse(args[i + 1], out float autoDelay))
                {
                    // A negative delay is clamped to 0. A value float.TryParse cannot read leaves
                    // the setting unchanged.
                    CoopSession.TestAutoDelaySeconds = Math.Max(0f, autoDelay);
                }
                else if (args[i] == "--coop-test-ready-timeout-seconds" &&
                         i + 1 < args.Length &&
                         float.TryParse(args[i + 1], out float readyTimeout))
                {
                    // Clamped to at least 1 second. For example,
                    // "--coop-test-ready-timeout-seconds 0.2" yields 1.
                    CoopSession.TestReadyTimeoutSeconds = Math.Max(1f, readyTimeout);
                }
                else if (args[i] == "--coop-test-suite" && i + 1 < args.Length)
                {
                    CoopSession.TestSuiteName = args[i + 1];
                }
                else if (args[i] == "--coop-test-autoload-save" && i + 1 < args.Length)
                {
                    CoopSession.TestAutoLoadSaveName = args[i + 1];
                }
                else if (args[i] == "--coop-test-spectator-takeover-soak")
                {
                    CoopSession.TestSpectatorTakeoverSoak = true;
                }
            }

            // If both --coop-spectator and --coop-client are given, spectator wins and the client
            // address is ignored.
            if (isSpectator)
            {
                CoopSession.IsClient = true;
                CoopSession.RequestedSessionRole = CoopSessionRole.Spectator;
                if (!string.IsNullOrWhiteSpace(spectatorHostIp))
                    CoopSession.HostIp = spectatorHostIp;
            }
            else if (isClient)
            {
                CoopSession.IsClient = true;
                CoopSession.RequestedSessionRole = CoopSessionRole.GameplayClient;
                if (!string.IsNullOrWhiteSpace(clientHostIp))
                    CoopSession.HostIp = clientHostIp;
            }

            // Host is checked first, so with both --coop-host and --coop-client set, IsClient is
            // still true but only the host is started.
            if (CoopSession.IsHost)
            {
                CoopSession.SharedSaveMode = true; // Host in shared mode is default
                CoopSession.State = CoopSessionState.Hosting_NoSave;
                // The host starts in DirectIp mode here. InitSteam, which runs next, reads
                // CoopSession.HostMode to decide on a Steam lobby.
                CoopSession.StartHost(CoopHostMode.DirectIp);
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Host listening on port {47770}",
                    Colors.Green));
            }
            else if (CoopSession.IsClient)
            {
                // Spectators join without shared-save mode, while gameplay clients use it.
                CoopSession.SharedSaveMode = CoopSession.RequestedSessionRole != CoopSessionRole.Spectator;
                CoopSession.State = CoopSessionState.Client_WaitingSave;
                // Starts the connection with the address and role set above. With no address on
                // the command line, HostIp keeps its earlier value.
                CoopSession.StartClient(CoopSession.HostIp, CoopSession.RequestedSessionRole);
                InformationManager.DisplayMessage(new InformationMessage(
                    CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                        ? "[BT] Connecting as spectator by Direct IP..."
                        : "[BT] Connecting by Direct IP...",
                    Colors.Green));
            }
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();
            // Also called from OnSubModuleLoad. The vanilla options are hidden on both calls,
            // while the co-op entries are guarded against being added twice.
            RegisterMainMenuOptions();
        }
        private void RegisterMainMenuOptions()
        {
            HideVanillaMainMenuOptions();

            // The Host Co-op id serves as a marker: if it is present, all four co-op entries were
            // added on an earlier call.
            if (TaleWorlds.MountAndBlade.Module.CurrentModule.GetInitialStateOptions()
                .Any(option => option.Id == "BT_HostCoop"))
            {
                return;
            }

            // The four co-op entries get order values 9995 to 9998 in the sequence they are added,
            // and all share IsCoopMenuDisabled as their disable check.
            TaleWorlds.MountAndBlade.Module.CurrentModule.AddInitialStateOption(new InitialStateOption(
                "BT_HostCoop",
                new TaleWorlds.Localization.TextObject("{=bt_host_coop}Host Co-op"),
                9995,
                () => StartHostMenuFlow(),
                IsCoopMenuDisabled));

            TaleWorlds.MountAndBlade.Module.CurrentModule.AddInitialStateOption(new InitialStateOption(
                "BT_JoinCoop",
                new TaleWorlds.Localization.TextObject("{=bt_join_coop}Join Co-op"),
                9996,
                () => StartJoinMenuFlow(),
                IsCoopMenuDisabled));

            TaleWorlds.MountAndBlade.Module.CurrentModule.AddInitialStateOption(new InitialStateOption(
                "BT_Credits",
                new TaleWorlds.Localization.TextObject("{=bt_credits}Bannerlord Together Credits"),
                9997,
                () => OpenCreditsScreen(),
                IsCoopMenuDisabled));

            TaleWorlds.MountAndBlade.Module.CurrentModule.AddInitialStateOption(new InitialStateOption(
                "BT_DiscordInvite",
                new TaleWorlds.Localization.TextObject("{=bt_join_discord}Join The Discord!"),
                9998,
                () => OpenDiscordInvite(),
                IsCoopMenuDisabled));
        }

        /// <summary>
        /// Passes four vanilla entries to HideVanillaMainMenuOption, each with its option id, its
        /// engine localization text and an order value: 2, 3, 1 and 5000.
        /// </summary>
        private static void HideVanillaMainMenuOptions()
        {
            HideVanillaMainMenuOption(
                StoryModeNewGameOptionId,
                new TaleWorlds.Localization.TextObject("{=sf_menu_storymode_new_game}New Campaign"),
                2);
            HideVanillaMainMenuOption(
                SandBoxNewGameOptionId,
                new TaleWorlds.Localization.TextObject("{=171fTtIN}SandBox"),
                3);
            HideVanillaMainMenuOption(
                ContinueCampaignOptionId,
                new TaleWorlds.Localization.TextObject("{=0tJ1oarX}Continue Campaign"),
                1);
            HideVanillaMainMenuOption(
                CustomBattleOptionId,
                new TaleWorlds.Localization.TextObject("{=4gOGGbeQ}Custom Battle"),
                5000);
        }
    }
}
