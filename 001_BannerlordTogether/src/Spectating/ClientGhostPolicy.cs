namespace Spectating
{
    /// <summary>
    /// Rules for a live battle on the host when the co-op client takes part either as a gameplay
    /// party (its ghost merged into the host's MapEvent) or only as a spectator.
    /// </summary>
    internal static class ClientGhostPolicy
    {
        /// <summary>
        /// The live attack option shows only for an active host with an encounter, no battle
        /// already pending or running, and a client to share it with: a gameplay client in the
        /// battle or a connected spectator.
        /// </summary>
        internal static bool CanShowLiveAttack(
            bool isHost,
            bool isActive,
            bool battleLinkPending,
            bool inSpNativeBattle,
            bool hasEncounter,
            bool isClient,
            bool spectatorShellActive,
            bool hasReadyClient)
        {
            if (!isHost || !isActive || battleLinkPending || inSpNativeBattle || !hasEncounter)
            {
                return false;
            }

            return isClient || spectatorShellActive || hasReadyClient;
        }

        /// <summary>
        /// A gameplay client needs no spectator shell; otherwise a spectator must have finished
        /// loading it.
        /// </summary>
        internal static bool IsSpectatorShellReady(bool isClient, bool hasReadyClient)
        {
            return isClient || hasReadyClient;
        }

        /// <summary>
        /// A live battle starts with the gameplay client in it, or as a spectator-only battle once
        /// a ready spectator is connected.
        /// </summary>
        internal static bool AllowsLiveBattleStart(bool clientParticipatesAsGameplayParty, bool readySpectatorConnected)
        {
            return clientParticipatesAsGameplayParty || readySpectatorConnected;
        }

        /// <summary>The client party must be on the battle when the client plays in it.</summary>
        internal static bool RequiresClientParty(bool clientParticipatesAsGameplayParty)
        {
            return clientParticipatesAsGameplayParty;
        }

        /// <summary>
        /// A battle with the gameplay client broadcasts its scene identity to every peer; a
        /// spectator-only battle sends it to the ready spectators alone.
        /// </summary>
        internal static bool ShouldBroadcastSceneIdentity(bool clientParticipatesAsGameplayParty)
        {
            return clientParticipatesAsGameplayParty;
        }

        /// <summary>
        /// Deployment start waits for the gameplay client's ready while deployment is delivered
        /// to gameplay clients.
        /// </summary>
        internal static bool ShouldWaitForClientReady(bool sendDeploymentToGameplayClients, bool clientReady)
        {
            return sendDeploymentToGameplayClients && !clientReady;
        }
    }
}
