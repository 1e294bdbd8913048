/*
 * Finds, creates, joins and leaves Steam matchmaking lobbies for the co-op mode, and publishes the
 * host's lobby metadata: occupancy, password salt and hash, and a search bucket. Public calls only
 * start Steam requests. Their CallResult handlers run inside SteamAPI.RunCallbacks, which
 * SteamLobbies pumps, so SteamLobbies has to be polled regularly or no result arrives. Lobby
 * creation succeeds or fails through flags that the same poll then applies, and the results reach
 * callers through the static events. Searching either sends one filtered request or walks 64
 * hashed buckets one request at a time, optionally followed by an unfiltered pass. Everything
 * lives in static fields shared by all callers, with at most one create, one list and one join
 * request open at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Diagnostics;
using Steamworks;

namespace Spectating;

internal static class SteamLobbyManager
{
    /// <summary>
    /// Every lobby this code creates carries this key and value, and every search filters on them,
    /// so only lobbies of this mod are listed.
    /// </summary>
    private const string LobbyGameKey = "game";
    private const string LobbyGameValue = "BannerlordTogether";
    /// <summary>
    /// These shard keys let a host's lobby be found by an exact string match on its bucket. The
    /// version value must match on both sides, otherwise bucket searches skip the lobby.
    /// </summary>
    internal const string SearchShardVersionKey = "searchShardVersion";
    internal const string SearchShardVersion = "1";
    internal const string SearchShardCountKey = "searchShardCount";
    internal const string SearchBucketKey = "searchBucket";
    private static bool isReady;
    /// <summary>
    /// A zero m_SteamID means no lobby. currentLobbyId is the lobby this client is in.
    /// pendingLobbyId holds a freshly created lobby until SteamLobbies promotes it.
    /// </summary>
    private static CSteamID currentLobbyId;
    private static CSteamID pendingLobbyId;
    private static Callback<GameLobbyJoinRequested_t>? joinRequestedCallback;
    private static CallResult<LobbyCreated_t>? createLobbyCall;
    private static CallResult<LobbyMatchList_t>? lobbyListCall;
    private static CallResult<LobbyEnter_t>? joinLobbyCall;
    /// <summary>
    /// These two flags are set by OnLobbyCreatedResult and consumed by the next SteamLobbies poll,
    /// which finishes the create and raises OnLobbyCreated.
    /// </summary>
    private static bool lobbyCreatedPending;
    private static bool lobbyCreateFailedPending;
    private static bool runCallbacksFailureLogged;
    /// <summary>
    /// Holds the autoJoinRole argument while a join is in flight. OnLobbyEnterResult moves it into
    /// joinAutoRole, which JoinAutoRole reports.
    /// </summary>
    private static bool pendingAutoJoinRole;
    /// <summary>
    /// Set only for lobbies this client created. LeaveLobby uses it to decide whether to publish
    /// closed metadata before leaving.
    /// </summary>
    private static bool activeLobbyOwned;
    private static bool pendingLobbyOwned;
    /// <summary>
    /// This is the state of a bucket search. nextBucket is the next index to request (0..64),
    /// completedBuckets counts finished bucket callbacks, and the legacy flags track the optional
    /// unfiltered pass that follows the last bucket.
    /// </summary>
    private static bool bucketQueryActive;
    private static bool bucketQueryIncludeLegacy;
    private static bool legacyQueryPending;
    private static bool legacyQueryInFlight;
    private static int completedBuckets;
    private static int nextBucket;
    private static string currentBucketLabel = "";
    /// <summary>
    /// Earliest time a non-forced occupancy publish may write again. PublishOccupancy pushes it 2
    /// seconds ahead after each write.
    /// </summary>
    private static DateTime nextOccupancyPublishUtc = DateTime.MinValue;
    /// <summary>
    /// Collects the lobbies from all bucket callbacks, possibly with duplicates. DistinctLobbies
    /// removes them before anything is reported.
    /// </summary>
    private static readonly List<SteamLobby> bucketResults = [];
    /// <summary>
    /// Creation settings held between CreateHostLobby and PublishHostLobbyData. They are reset to
    /// FriendsOnly, "" and false once they are used or the create fails.
    /// </summary>
    private static NetworkDefaults pendingVisibility = NetworkDefaults.FriendsOnly;
    private static string pendingPassword = "";
    public static event Action<bool>? OnLobbyCreated;
    public static event Action<SteamLobby[]>? OnLobbyListReceived;
    /// <summary>
    /// Raised after each bucket result with the distinct lobbies found so far, the completed bucket
    /// count and the total (64).
    /// </summary>
    public static event Action<SteamLobby[], int, int>? OnBucketProgress;
    public static event Action<SteamLobby>? OnLobbyEntered;

    private static bool joinAutoRole;
    private static bool pendingSupportsRelay;

    internal const int MaxSearchResults = 50;
    internal const int SearchBucketCount = 64;
    internal const int MaxGameplayPlayers = 2;
    internal const int MaxSpectators = 32;
    /// <summary>
    /// The member limit is 2 + 32 = 34. It is passed to CreateLobby and also republished as lobby
    /// data.
    /// </summary>
    internal const int MaxLobbyMembers = MaxGameplayPlayers + MaxSpectators;

    public static bool JoinAutoRole()
    {
        return joinAutoRole;
    }

    /// <summary>
    /// Calling this more than once is harmless: once ready it returns true without registering the
    /// join callback again. A zero local Steam ID or any exception leaves IsReady false, and every
    /// other public call then does nothing or reports an empty result.
    /// </summary>
    public static bool Initialize()
    {
        if (IsReady)
        {
            return true;
        }

        try
        {
            var localSteamId = SteamUser.GetSteamID();
            if (localSteamId.m_SteamID == 0)
            {
                DiagnosticLog2.Info("[STEAM] SteamUser.GetSteamID returned 0; Steam lobby discovery disabled.");
                return false;
            }

            // Registers the handler for join requests coming from the Steam overlay. Shutdown
            // disposes this object.
            joinRequestedCallback = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            IsReady = true;
            DiagnosticLog2.Info("[STEAM] Steam lobby discovery initialized steamId=" + localSteamId.m_SteamID);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[STEAM] Init failed; Steam lobby discovery disabled. error=" + ex);
            return false;
        }
    }

    public static bool IsReady
    {
        get { return isReady; }
        private set { isReady = value; }
    }

    /// <summary>
    /// Starts an asynchronous lobby creation. The outcome is reported through OnLobbyCreated,
    /// possibly from a later SteamLobbies poll. When not ready, or when a lobby or create is
    /// already active, the call returns without raising the event. A request without relay support
    /// fails at once with OnLobbyCreated(false).
    /// </summary>
    public static void CreateHostLobby(BannerlordTogether.CoopHostMode hostMode, NetworkDefaults visibility = NetworkDefaults.FriendsOnly, string password = "", bool supportsRelay = false)
    {
        if (!IsReady)
        {
            return;
        }

        if (!supportsRelay)
        {
            DiagnosticLog2.Warning("[HOST STEAM] Create lobby skipped; Steam relay is unavailable and lobby IP fallback is disabled.");
            OnLobbyCreated?.Invoke(false);
            return;
        }

        // Only one lobby at a time: a joined lobby, a created-but-unpromoted lobby, or an open
        // create request all block a new create.
        if (currentLobbyId.m_SteamID != 0 || pendingLobbyId.m_SteamID != 0 || createLobbyCall != null)
        {
            DiagnosticLog2.Info("[HOST STEAM] Create lobby skipped; lobby create already active.");
            return;
        }

        try
        {
            // These settings are stored now because the lobby metadata can only be written once
            // Steam returns the lobby ID. PublishHostLobbyData reads them at that point.
            PendingVisibility = visibility;
            PendingPassword = password ?? "";
            PendingSupportsRelay = supportsRelay;
            pendingLobbyOwned = true;
            var call = SteamMatchmaking.CreateLobby(visibility == NetworkDefaults.Public ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly, MaxLobbyMembers);
            createLobbyCall = CallResult<LobbyCreated_t>.Create(OnLobbyCreatedResult);
            createLobbyCall.Set(call);
            // Clears flags left by an earlier attempt. The new call's result is dispatched only
            // during RunCallbacks, so clearing after Set does not lose it.
            lobbyCreatedPending = false;
            lobbyCreateFailedPending = false;
            DiagnosticLog2.Info($"[HOST STEAM] Creating lobby hostMode={hostMode} visibility={visibility} hasPassword={!string.IsNullOrWhiteSpace(PendingPassword)} supportsRelay={supportsRelay}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[HOST STEAM] Create lobby failed before callback. error=" + ex);
            PendingVisibility = NetworkDefaults.FriendsOnly;
            PendingPassword = "";
            PendingSupportsRelay = false;
            pendingLobbyOwned = false;
            OnLobbyCreated?.Invoke(false);
        }
    }

    /// <summary>
    /// Sends a single request limited to MaxSearchResults lobbies with no bucket filter. Any bucket
    /// search in progress is cancelled first, because both share lobbyListCall.
    /// </summary>
    public static void QueryLobbies()
    {
        if (!IsReady)
        {
            OnLobbyListReceived?.Invoke(Array.Empty<SteamLobby>());
            return;
        }

        CancelCallResult(ref lobbyListCall, "query");
        ResetBucketQuery();

        try
        {
            AddBaseLobbyFilters();
            var call = SteamMatchmaking.RequestLobbyList();
            lobbyListCall = CallResult<LobbyMatchList_t>.Create(OnLobbyListResult);
            lobbyListCall.Set(call);
            DiagnosticLog2.Info("[STEAM] Querying BannerlordTogether lobbies.");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[STEAM] Lobby query failed before callback. error=" + ex);
            OnLobbyListReceived?.Invoke(Array.Empty<SteamLobby>());
        }
    }

    /// <summary>
    /// Walks all 64 buckets in sequence, one request at a time. With includeLegacy, an unfiltered
    /// pass follows the last bucket, which can also find lobbies that lack shard keys. The
    /// deduplicated list arrives once through OnLobbyListReceived, with OnBucketProgress raised
    /// after each bucket.
    /// </summary>
    public static void QueryLobbyBuckets(bool includeLegacy = true)
    {
        if (!IsReady)
        {
            OnLobbyListReceived?.Invoke(Array.Empty<SteamLobby>());
            return;
        }

        CancelCallResult(ref lobbyListCall, "query");
        bucketResults.Clear();
        bucketQueryActive = true;
        bucketQueryIncludeLegacy = includeLegacy;
        legacyQueryPending = includeLegacy;
        legacyQueryInFlight = false;
        completedBuckets = 0;
        nextBucket = 0;
        DiagnosticLog2.Info($"[STEAM] Querying BannerlordTogether lobby buckets count={SearchBucketCount} includeLegacy={includeLegacy}.");
        RequestNextBucket();
    }

    /// <summary>
    /// Drops the open list request, so its callback never fires, and clears the bucket state. No
    /// list event is raised.
    /// </summary>
    public static void CancelQuery()
    {
        CancelCallResult(ref lobbyListCall, "query");
        ResetBucketQuery();
    }

    /// <summary>
    /// Only one join can be open at a time; further requests are ignored until OnLobbyEnterResult
    /// clears joinLobbyCall. Success or failure arrives through OnLobbyEntered, and
    /// SteamLobby.Empty signals failure.
    /// </summary>
    public static void JoinLobby(ulong lobbyId, bool autoJoinRole = false)
    {
        if (!IsReady)
        {
            return;
        }

        if (joinLobbyCall != null)
        {
            DiagnosticLog2.Info("[CLIENT STEAM] Join lobby skipped; join already active.");
            return;
        }

        try
        {
            var call = SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
            joinLobbyCall = CallResult<LobbyEnter_t>.Create(OnLobbyEnterResult);
            joinLobbyCall.Set(call);
            pendingAutoJoinRole = autoJoinRole;
            DiagnosticLog2.Info($"[CLIENT STEAM] Joining lobby={lobbyId} autoRole={autoJoinRole}");
        }
        catch (Exception ex)
        {
            // The requested auto-role is still recorded so JoinAutoRole reflects this attempt, as
            // it does after a failed callback.
            joinAutoRole = autoJoinRole;
            pendingAutoJoinRole = false;
            DiagnosticLog2.Info("[CLIENT STEAM] Join lobby failed before callback lobby=" + lobbyId + " error=" + ex);
            OnLobbyEntered?.Invoke(SteamLobby.Empty);
        }
    }

    /// <summary>
    /// Reads from the lobby this client is in. Without a lobby, and for missing keys, the result is
    /// an empty string.
    /// </summary>
    public static string GetLobbyData(string key)
    {
        if (currentLobbyId.m_SteamID == 0)
        {
            return "";
        }

        return SteamMatchmaking.GetLobbyData(currentLobbyId, key) ?? "";
    }

    /// <summary>
    /// Must be polled, for example once per frame, since Steam callbacks are dispatched only here.
    /// A create result takes priority and ends the poll. Otherwise the host's occupancy is
    /// refreshed, which is throttled to once every 2 seconds.
    /// </summary>
    public static void SteamLobbies()
    {
        if (!IsReady)
        {
            return;
        }

        try
        {
            SteamAPI.RunCallbacks();
        }
        catch (Exception ex)
        {
            // The failure is logged only once per process so that a broken Steam API does not
            // flood the log on every poll.
            if (!runCallbacksFailureLogged)
            {
                runCallbacksFailureLogged = true;
                DiagnosticLog2.Info("[STEAM] RunCallbacks failed; Steam lobby callbacks may not fire. error=" + ex);
            }
        }

        if (lobbyCreateFailedPending)
        {
            lobbyCreateFailedPending = false;
            pendingLobbyId = default;
            PendingVisibility = NetworkDefaults.FriendsOnly;
            PendingPassword = "";
            PendingSupportsRelay = false;
            pendingLobbyOwned = false;
            OnLobbyCreated?.Invoke(false);
            return;
        }

        // Promotes the created lobby to the current one. The current ID and ownership must be set
        // before PublishHostLobbyData, which writes to currentLobbyId and returns early while it
        // is zero.
        if (lobbyCreatedPending)
        {
            lobbyCreatedPending = false;
            currentLobbyId = pendingLobbyId;
            pendingLobbyId = default;
            activeLobbyOwned = pendingLobbyOwned;
            pendingLobbyOwned = false;
            PublishHostLobbyData();
            OnLobbyCreated?.Invoke(true);
            return;
        }

        RefreshOccupancy();
    }

    /// <summary>
    /// Takes a snapshot of both lobby IDs and their ownership, then cancels every open request.
    /// Otherwise a late create or join result could set pendingLobbyId or currentLobbyId again
    /// after they are cleared below.
    /// </summary>
    public static void LeaveLobbies()
    {
        var activeLobby = currentLobbyId;
        var activeLobbyHostClaimed = activeLobbyOwned;
        var pendingLobby = pendingLobbyId;
        var pendingLobbyHostClaimed = pendingLobbyOwned;
        CancelAllCallResults();

        if (activeLobby.m_SteamID != 0)
        {
            LeaveLobby(activeLobby, activeLobbyHostClaimed, "active");
        }

        // A pending lobby equal to the active one is skipped, so the same lobby is never left
        // twice.
        if (pendingLobby.m_SteamID != 0 && pendingLobby.m_SteamID != activeLobby.m_SteamID)
        {
            LeaveLobby(pendingLobby, pendingLobbyHostClaimed, "pending");
        }

        currentLobbyId = default;
        pendingLobbyId = default;
        lobbyCreatedPending = false;
        lobbyCreateFailedPending = false;
        pendingAutoJoinRole = false;
        joinAutoRole = false;
        activeLobbyOwned = false;
        pendingLobbyOwned = false;
        nextOccupancyPublishUtc = DateTime.MinValue;
        PendingVisibility = NetworkDefaults.FriendsOnly;
        PendingPassword = "";
        PendingSupportsRelay = false;
    }

    /// <summary>
    /// Clears readiness after leaving, so a later Initialize registers the overlay callback again.
    /// </summary>
    public static void Shutdown()
    {
        LeaveLobbies();
        joinRequestedCallback?.Dispose();
        joinRequestedCallback = null;
        IsReady = false;
    }

    private static void CancelAllCallResults()
    {
        CancelCallResult(ref createLobbyCall, "create");
        CancelCallResult(ref lobbyListCall, "query");
        CancelCallResult(ref joinLobbyCall, "join");
        ResetBucketQuery();
    }

    /// <summary>
    /// The field is cleared before Cancel, so the slot is free for a new request even if Cancel or
    /// Dispose throws.
    /// </summary>
    private static void CancelCallResult<T>(ref CallResult<T>? result, string label)
    {
        var current = result;
        result = null;
        if (current == null)
        {
            return;
        }

        try
        {
            current.Cancel();
            current.Dispose();
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[STEAM] Cancel " + label + " call result failed. error=" + ex.Message);
        }
    }

    /// <summary>
    /// closeLobby is true only for lobbies this client created. Their closed markers are written
    /// before LeaveLobby, while this client is still a member that can write lobby data.
    /// </summary>
    private static void LeaveLobby(CSteamID lobbyId, bool closeLobby, string label)
    {
        try
        {
            if (closeLobby)
            {
                PublishLobbyClosed(lobbyId);
            }

            SteamMatchmaking.LeaveLobby(lobbyId);
            DiagnosticLog2.Info($"[STEAM] Left {label} lobby={lobbyId.m_SteamID} closedByHost={closeLobby}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info($"[STEAM] Leave {label} lobby failed lobby={lobbyId.m_SteamID} error={ex.Message}");
        }
    }

    /// <summary>
    /// Besides marking the lobby unjoinable in Steam, the string flags that ReadLobby reads are set
    /// to "false", so clients see it as closed even from cached data.
    /// </summary>
    private static void PublishLobbyClosed(CSteamID lobbyId)
    {
        try
        {
            SteamMatchmaking.SetLobbyJoinable(lobbyId, false);
            SteamMatchmaking.SetLobbyData(lobbyId, "sessionJoinable", "false");
            SteamMatchmaking.SetLobbyData(lobbyId, "gameplayJoinable", "false");
            SteamMatchmaking.SetLobbyData(lobbyId, "spectatorJoinable", "false");
            SteamMatchmaking.SetLobbyData(lobbyId, "activeTransport", "closed");
            SteamMatchmaking.SetLobbyData(lobbyId, "closedAtUtc", DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info($"[HOST STEAM] Publish lobby closed data failed lobby={lobbyId.m_SteamID} error={ex.Message}");
        }
    }

    /// <summary>
    /// Invites are ignored while a co-op session is active or a join is already in flight. Accepted
    /// invites join with automatic role selection.
    /// </summary>
    private static void OnJoinRequested(GameLobbyJoinRequested_t callback)
    {
        if (BannerlordTogether.CoopSession.IsActive || joinLobbyCall != null)
        {
            return;
        }

        DiagnosticLog2.Info($"[STEAM] Overlay join requested lobby={callback.m_steamIDLobby.m_SteamID}");
        JoinLobby(callback.m_steamIDLobby.m_SteamID, autoJoinRole: true);
    }

    /// <summary>
    /// Runs inside RunCallbacks, and only sets flags. SteamLobbies applies them and raises
    /// OnLobbyCreated after RunCallbacks returns.
    /// </summary>
    private static void OnLobbyCreatedResult(LobbyCreated_t callback, bool ioFailure)
    {
        createLobbyCall = null;
        if (ioFailure || callback.m_eResult != EResult.k_EResultOK)
        {
            DiagnosticLog2.Info($"[HOST STEAM] Lobby creation failed ioFailure={ioFailure} result={callback.m_eResult}");
            lobbyCreateFailedPending = true;
            return;
        }

        pendingLobbyId = new CSteamID(callback.m_ulSteamIDLobby);
        lobbyCreatedPending = true;
        DiagnosticLog2.Info($"[HOST STEAM] Lobby created id={pendingLobbyId.m_SteamID}; publishing relay-only metadata.");
    }

    /// <summary>
    /// Steam's result is followed by reading each lobby by index; GetLobbyByIndex refers to the
    /// most recent list result, so this has to happen inside the callback.
    /// </summary>
    private static void OnLobbyListResult(LobbyMatchList_t callback, bool ioFailure)
    {
        lobbyListCall = null;
        if (ioFailure)
        {
            DiagnosticLog2.Info("[STEAM] Lobby query IO failure.");
            OnLobbyListReceived?.Invoke(Array.Empty<SteamLobby>());
            return;
        }

        var count = (int)callback.m_nLobbiesMatching;
        var lobbies = new SteamLobby[count];
        for (var index = 0; index < count; index++)
        {
            var lobbyId = SteamMatchmaking.GetLobbyByIndex(index);
            lobbies[index] = ReadLobby(lobbyId);
        }

        DiagnosticLog2.Info($"[STEAM] Lobby query returned count={count}");
        OnLobbyListReceived?.Invoke(lobbies);
    }

    /// <summary>
    /// Results that arrive after a cancel or reset are dropped. A failed bucket is counted as done
    /// and the walk continues, so one failure does not end the search.
    /// </summary>
    private static void OnLobbyBucketResult(LobbyMatchList_t callback, bool ioFailure)
    {
        lobbyListCall = null;
        if (!bucketQueryActive)
        {
            return;
        }

        var bucket = currentBucketLabel;
        if (ioFailure)
        {
            DiagnosticLog2.Info("[STEAM] Lobby bucket query IO failure bucket=" + bucket + "; continuing.");
            AdvanceBucketProgress();
            RequestNextBucket();
            return;
        }

        var count = (int)callback.m_nLobbiesMatching;
        for (var index = 0; index < count; index++)
        {
            var lobbyId = SteamMatchmaking.GetLobbyByIndex(index);
            bucketResults.Add(ReadLobby(lobbyId));
        }

        DiagnosticLog2.Info($"[STEAM] Lobby bucket query returned bucket={bucket} count={count}");
        AdvanceBucketProgress();
        RequestNextBucket();
    }

    /// <summary>
    /// The auto-role flag is taken over before the result is checked, so JoinAutoRole reports the
    /// last attempt whether or not it succeeded.
    /// </summary>
    private static void OnLobbyEnterResult(LobbyEnter_t callback, bool ioFailure)
    {
        joinLobbyCall = null;
        var autoJoinRole = pendingAutoJoinRole;
        joinAutoRole = autoJoinRole;
        pendingAutoJoinRole = false;

        if (ioFailure || callback.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            DiagnosticLog2.Info($"[CLIENT STEAM] Lobby join failed ioFailure={ioFailure} response={callback.m_EChatRoomEnterResponse}");
            OnLobbyEntered?.Invoke(SteamLobby.Empty);
            return;
        }

        currentLobbyId = new CSteamID(callback.m_ulSteamIDLobby);
        // A joined lobby is not owned, so leaving it later will not write closed markers into the
        // host's data.
        activeLobbyOwned = false;
        var lobby = ReadLobby(currentLobbyId);
        DiagnosticLog2.Info($"[CLIENT STEAM] Joined lobby={lobby.LobbyId} supportsRelay={lobby.SupportsSteamRelay}");
        OnLobbyEntered?.Invoke(lobby);
    }

    /// <summary>
    /// Writes the full metadata set a new host lobby advertises, using the pending settings, then
    /// resets those settings. It forces an initial occupancy of 1 player and 0 spectators and
    /// removes any old IP and port keys, so clients see only the relay route.
    /// </summary>
    private static void PublishHostLobbyData()
    {
        if (currentLobbyId.m_SteamID == 0)
        {
            return;
        }

        var personaName = SteamFriends.GetPersonaName() ?? "Unknown";
        // A persona such as "Alex" gives "Alex's lobby". A blank name gives "Co-op Lobby".
        var lobbyName = string.IsNullOrWhiteSpace(personaName) ? "Co-op Lobby" : personaName + "'s lobby";

        SteamMatchmaking.SetLobbyJoinable(currentLobbyId, true);
        SteamMatchmaking.SetLobbyMemberLimit(currentLobbyId, MaxLobbyMembers);
        SteamMatchmaking.SetLobbyData(currentLobbyId, LobbyGameKey, LobbyGameValue);
        SteamMatchmaking.SetLobbyData(currentLobbyId, "hostName", personaName);
        SteamMatchmaking.SetLobbyData(currentLobbyId, "lobbyName", lobbyName);
        SteamMatchmaking.SetLobbyData(currentLobbyId, "visibility", PendingVisibility == NetworkDefaults.Public ? "public" : "friends");
        var hostSteamId = SteamUser.GetSteamID().m_SteamID;
        SteamMatchmaking.SetLobbyData(currentLobbyId, "hostSteamId", hostSteamId.ToString(CultureInfo.InvariantCulture));
        PublishSearchShard(hostSteamId);
        SteamMatchmaking.SetLobbyData(currentLobbyId, "supportsDirectIp", "false");
        SteamMatchmaking.SetLobbyData(currentLobbyId, "supportsSteamRelay", PendingSupportsRelay ? "true" : "false");
        SteamMatchmaking.SetLobbyData(currentLobbyId, "activeTransport", "none");
        SteamMatchmaking.SetLobbyData(currentLobbyId, "sessionJoinable", "true");
        SteamMatchmaking.SetLobbyData(currentLobbyId, "maxMembers", MaxLobbyMembers.ToString(CultureInfo.InvariantCulture));
        PublishOccupancy(gameplayPlayers: 1, spectators: 0, force: true);
        PublishPassword(PendingPassword);
        SteamMatchmaking.DeleteLobbyData(currentLobbyId, "hostIp");
        SteamMatchmaking.DeleteLobbyData(currentLobbyId, "port");

        DiagnosticLog2.Info($"[HOST STEAM] Lobby ready id={currentLobbyId.m_SteamID} visibility={PendingVisibility} hasPassword={!string.IsNullOrWhiteSpace(PendingPassword)} supportsRelay={PendingSupportsRelay} route=relay-only");

        PendingVisibility = NetworkDefaults.FriendsOnly;
        PendingPassword = "";
        PendingSupportsRelay = false;
    }

    /// <summary>
    /// The bucket depends only on the host's Steam ID, so the same host always lands in the same
    /// bucket, and a bucket search finds it in exactly one of the 64 requests.
    /// </summary>
    private static void PublishSearchShard(ulong hostSteamId)
    {
        SteamMatchmaking.SetLobbyData(currentLobbyId, SearchShardVersionKey, SearchShardVersion);
        SteamMatchmaking.SetLobbyData(currentLobbyId, SearchShardCountKey, SearchBucketCount.ToString(CultureInfo.InvariantCulture));
        SteamMatchmaking.SetLobbyData(currentLobbyId, SearchBucketKey, FormatBucket(ComputeBucket(hostSteamId)));
    }

    /// <summary>
    /// Only the host publishes occupancy. The host counts itself as one gameplay player, so one
    /// connected gameplay peer gives 2. With no server both counts fall back to host-only values.
    /// </summary>
    private static void RefreshOccupancy()
    {
        if (currentLobbyId.m_SteamID == 0 || !BannerlordTogether.CoopSession.IsHost)
        {
            return;
        }

        if (DateTime.UtcNow < nextOccupancyPublishUtc)
        {
            return;
        }

        var server = BannerlordTogether.CoopSession.Server;
        var gameplayPlayers = 1 + (server?.GameplayPeerIds.Length ?? 0);
        var spectators = server?.SpectatorPeerIds.Length ?? 0;
        PublishOccupancy(gameplayPlayers, spectators, force: false);
    }

    /// <summary>
    /// Counts are clamped before publishing. For example, 3 gameplay players is published as 2 with
    /// gameplayJoinable "false", and 31 spectators stays 31 with spectatorJoinable "true". The
    /// force flag bypasses the 2-second throttle.
    /// </summary>
    private static void PublishOccupancy(int gameplayPlayers, int spectators, bool force)
    {
        if (currentLobbyId.m_SteamID == 0)
        {
            return;
        }

        if (!force && DateTime.UtcNow < nextOccupancyPublishUtc)
        {
            return;
        }

        gameplayPlayers = Clamp(gameplayPlayers, 0, MaxGameplayPlayers);
        spectators = Clamp(spectators, 0, MaxSpectators);
        SteamMatchmaking.SetLobbyData(currentLobbyId, "gameplayPlayers", gameplayPlayers.ToString(CultureInfo.InvariantCulture));
        SteamMatchmaking.SetLobbyData(currentLobbyId, "maxGameplayPlayers", MaxGameplayPlayers.ToString(CultureInfo.InvariantCulture));
        SteamMatchmaking.SetLobbyData(currentLobbyId, "spectators", spectators.ToString(CultureInfo.InvariantCulture));
        SteamMatchmaking.SetLobbyData(currentLobbyId, "maxSpectators", MaxSpectators.ToString(CultureInfo.InvariantCulture));
        SteamMatchmaking.SetLobbyData(currentLobbyId, "gameplayJoinable", (gameplayPlayers < MaxGameplayPlayers).ToString().ToLowerInvariant());
        SteamMatchmaking.SetLobbyData(currentLobbyId, "spectatorJoinable", (spectators < MaxSpectators).ToString().ToLowerInvariant());
        nextOccupancyPublishUtc = DateTime.UtcNow.AddSeconds(2);
    }

    /// <summary>
    /// Missing data falls back to defaults. Counts of -1 mean unknown, maximums default to 0, and
    /// joinable flags default to true. A lobby with no names becomes "Unknown Host" with the lobby
    /// name "Unknown Host's lobby".
    /// </summary>
    private static SteamLobby ReadLobby(CSteamID lobbyId)
    {
        var hostName = SteamMatchmaking.GetLobbyData(lobbyId, "hostName") ?? "";
        var lobbyName = SteamMatchmaking.GetLobbyData(lobbyId, "lobbyName") ?? "";
        ulong.TryParse(SteamMatchmaking.GetLobbyData(lobbyId, "hostSteamId") ?? "", out var hostSteamId);
        var gameplayPlayers = GetLobbyInt(lobbyId, "gameplayPlayers", -1);
        var maxGameplayPlayers = GetLobbyInt(lobbyId, "maxGameplayPlayers", 0);
        var spectators = GetLobbyInt(lobbyId, "spectators", -1);
        var maxSpectators = GetLobbyInt(lobbyId, "maxSpectators", 0);
        var isPasswordProtected = ParseBool(SteamMatchmaking.GetLobbyData(lobbyId, "hasPassword"));
        var supportsRelay = ParseBool(SteamMatchmaking.GetLobbyData(lobbyId, "supportsSteamRelay"));
        var sessionJoinable = ParseBool(SteamMatchmaking.GetLobbyData(lobbyId, "sessionJoinable"), fallback: true);
        var gameplayJoinable = ParseBool(SteamMatchmaking.GetLobbyData(lobbyId, "gameplayJoinable"), fallback: true);
        var spectatorJoinable = ParseBool(SteamMatchmaking.GetLobbyData(lobbyId, "spectatorJoinable"), fallback: true);
        var passwordSalt = SteamMatchmaking.GetLobbyData(lobbyId, "passwordSalt") ?? "";
        var passwordHash = SteamMatchmaking.GetLobbyData(lobbyId, "passwordHash") ?? "";
        var memberCount = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
        var maxMembers = SteamMatchmaking.GetLobbyMemberLimit(lobbyId);
        return new SteamLobby(
            lobbyId.m_SteamID,
            string.IsNullOrWhiteSpace(hostName) ? "Unknown Host" : hostName,
            string.IsNullOrWhiteSpace(lobbyName) ? (string.IsNullOrWhiteSpace(hostName) ? "Unknown Host" : hostName) + "'s lobby" : lobbyName,
            hostSteamId,
            supportsRelay,
            sessionJoinable,
            isPasswordProtected,
            memberCount,
            maxMembers,
            passwordSalt,
            passwordHash,
            gameplayPlayers,
            maxGameplayPlayers,
            spectators,
            maxSpectators,
            gameplayJoinable,
            spectatorJoinable
        );
    }

    /// <summary>
    /// A lobby without the password flag accepts any input. A flagged lobby missing its salt or
    /// hash rejects everything. Otherwise the input, with null treated as "", is hashed with the
    /// lobby's salt and compared ordinally to the published hash.
    /// </summary>
    public static bool VerifyPassword(SteamLobby lobby, string? password)
    {
        if (!lobby.HasPassword)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(lobby.PasswordSalt) || string.IsNullOrWhiteSpace(lobby.PasswordHash))
        {
            return false;
        }

        return string.Equals(HashPassword(password ?? "", lobby.PasswordSalt), lobby.PasswordHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matching ignores case and accepts "true", "1" or "yes". For example, "YES" is true and "no"
    /// is false, while a null or blank value returns the fallback.
    /// </summary>
    private static bool ParseBool(string? value, bool fallback = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank or non-numeric values, such as "abc", return the fallback. ReadLobby passes -1 or 0 as
    /// that fallback.
    /// </summary>
    private static int GetLobbyInt(CSteamID lobbyId, string key, int fallback)
    {
        var raw = SteamMatchmaking.GetLobbyData(lobbyId, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        return int.TryParse(raw, out var value) ? value : fallback;
    }

    /// <summary>
    /// For example, Clamp(70, 0, 63) is 63, Clamp(-3, 0, 63) is 0, and Clamp(5, 0, 63) is 5.
    /// </summary>
    private static int Clamp(int value, int minValue, int maxValue)
    {
        if (value < minValue)
        {
            return minValue;
        }

        if (value > maxValue)
        {
            return maxValue;
        }

        return value;
    }

    /// <summary>
    /// Steam's list filters apply only to the next RequestLobbyList call, so these have to be added
    /// again before every request, including each bucket.
    /// </summary>
    private static void AddBaseLobbyFilters()
    {
        SteamMatchmaking.AddRequestLobbyListStringFilter(LobbyGameKey, LobbyGameValue, ELobbyComparison.k_ELobbyComparisonEqual);
        SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
        SteamMatchmaking.AddRequestLobbyListResultCountFilter(MaxSearchResults);
    }

    /// <summary>
    /// Sends the next request in the walk: a bucket while nextBucket is below 64, then the legacy
    /// pass if one is still pending, otherwise the search completes. The index is incremented and
    /// legacyQueryPending is cleared before the request, so a request that throws is skipped by the
    /// recursive call instead of being retried.
    /// </summary>
    private static void RequestNextBucket()
    {
        if (!bucketQueryActive)
        {
            return;
        }

        try
        {
            if (nextBucket < SearchBucketCount)
            {
                var bucket = nextBucket++;
                currentBucketLabel = FormatBucket(bucket);
                legacyQueryInFlight = false;
                AddBaseLobbyFilters();
                SteamMatchmaking.AddRequestLobbyListStringFilter(SearchShardVersionKey, SearchShardVersion, ELobbyComparison.k_ELobbyComparisonEqual);
                SteamMatchmaking.AddRequestLobbyListStringFilter(SearchBucketKey, FormatBucket(bucket), ELobbyComparison.k_ELobbyComparisonEqual);
                var call = SteamMatchmaking.RequestLobbyList();
                lobbyListCall = CallResult<LobbyMatchList_t>.Create(OnLobbyBucketResult);
                lobbyListCall.Set(call);
                return;
            }

            if (legacyQueryPending)
            {
                legacyQueryPending = false;
                currentBucketLabel = "legacy";
                legacyQueryInFlight = true;
                AddBaseLobbyFilters();
                var legacyCall = SteamMatchmaking.RequestLobbyList();
                lobbyListCall = CallResult<LobbyMatchList_t>.Create(OnLobbyBucketResult);
                lobbyListCall.Set(legacyCall);
                return;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[STEAM] Lobby bucket query failed before callback. error=" + ex);
            if (nextBucket < SearchBucketCount || legacyQueryPending)
            {
                RequestNextBucket();
                return;
            }
        }

        CompleteBucketQuery();
    }

    /// <summary>
    /// State is reset before the event is raised, so a handler can start a new search from inside
    /// it.
    /// </summary>
    private static void CompleteBucketQuery()
    {
        var lobbies = DistinctLobbies(bucketResults);
        DiagnosticLog2.Info($"[STEAM] Lobby bucket query complete raw={bucketResults.Count} distinct={lobbies.Length} includeLegacy={bucketQueryIncludeLegacy}");
        ResetBucketQuery();
        OnLobbyListReceived?.Invoke(lobbies);
    }

    /// <summary>
    /// The legacy pass does not count as a bucket, so the progress count reaches at most 64 out of
    /// 64.
    /// </summary>
    private static void AdvanceBucketProgress()
    {
        if (!legacyQueryInFlight)
        {
            completedBuckets = Math.Min(SearchBucketCount, completedBuckets + 1);
            PublishBucketProgress();
        }
    }

    private static void PublishBucketProgress()
    {
        var lobbies = DistinctLobbies(bucketResults);
        OnBucketProgress?.Invoke(lobbies, completedBuckets, SearchBucketCount);
    }

    private static void ResetBucketQuery()
    {
        bucketQueryActive = false;
        bucketQueryIncludeLegacy = false;
        legacyQueryPending = false;
        legacyQueryInFlight = false;
        completedBuckets = 0;
        nextBucket = 0;
        currentBucketLabel = "";
        bucketResults.Clear();
    }

    /// <summary>
    /// An FNV-1a style hash over the eight bytes of the ID, lowest byte first, reduced modulo 64.
    /// Host and searcher compute it the same way, so the stored bucket matches a bucket request.
    /// </summary>
    internal static int ComputeBucket(ulong hostSteamId)
    {
        var hash = 14695981039346656037UL;
        for (var index = 0; index < 8; index++)
        {
            hash ^= (byte)(hostSteamId >> index * 8);
            hash *= 1099511628211UL;
        }

        return (int)(hash % SearchBucketCount);
    }

    /// <summary>
    /// Pads to two digits, so bucket 7 becomes "07". Out-of-range values are clamped, so 70 gives
    /// "63". The string filter compares exactly, which means the padding must match on both sides.
    /// </summary>
    internal static string FormatBucket(int bucket)
    {
        bucket = Clamp(bucket, 0, SearchBucketCount - 1);
        return bucket.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the first lobby seen for each LobbyId and preserves the input order. A null input
    /// gives an empty array.
    /// </summary>
    internal static SteamLobby[] DistinctLobbies(IEnumerable<SteamLobby> lobbies)
    {
        var distinct = new List<SteamLobby>();
        var seen = new HashSet<ulong>();
        foreach (var lobby in lobbies ?? Array.Empty<SteamLobby>())
        {
            if (seen.Add(lobby.LobbyId))
            {
                distinct.Add(lobby);
            }
        }

        return distinct.ToArray();
    }

    private static NetworkDefaults PendingVisibility
    {
        get { return pendingVisibility; }
        set { pendingVisibility = value; }
    }

    private static string PendingPassword
    {
        get { return pendingPassword; }
        set { pendingPassword = value; }
    }

    private static bool PendingSupportsRelay
    {
        get { return pendingSupportsRelay; }
        set { pendingSupportsRelay = value; }
    }

    /// <summary>
    /// A blank or whitespace-only password publishes no protection. Otherwise a fresh salt is
    /// created for each lobby, and only the salt and the hash are stored in lobby data.
    /// </summary>
    private static void PublishPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            SteamMatchmaking.SetLobbyData(currentLobbyId, "hasPassword", "false");
            SteamMatchmaking.SetLobbyData(currentLobbyId, "passwordSalt", "");
            SteamMatchmaking.SetLobbyData(currentLobbyId, "passwordHash", "");
            return;
        }

        var salt = CreateSalt();
        SteamMatchmaking.SetLobbyData(currentLobbyId, "hasPassword", "true");
        SteamMatchmaking.SetLobbyData(currentLobbyId, "passwordSalt", salt);
        SteamMatchmaking.SetLobbyData(currentLobbyId, "passwordHash", HashPassword(password, salt));
    }

    /// <summary>
    /// 16 random bytes give a 24-character Base64 string.
    /// </summary>
    private static string CreateSalt()
    {
        var bytes = new byte[16];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }

        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// SHA-256 over the UTF-8 text salt, newline, password, returned as 44-character Base64.
    /// VerifyPassword depends on using exactly this format.
    /// </summary>
    private static string HashPassword(string password, string salt)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(salt + "\n" + password);
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }
}
