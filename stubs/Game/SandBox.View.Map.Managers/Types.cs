// Stand-in for the game's API: the map camera and the manager of the parties' map visuals.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Party;
using SandBox.View.Map.Visuals;

namespace SandBox.View.Map.Managers
{
    public class MapCameraView
    {
        public enum CameraFollowMode
        {
            Free,
            FollowParty,
        }

        public CameraFollowMode CurrentCameraFollowMode { get; private set; } = CameraFollowMode.FollowParty;

        public bool IsCameraLockedToPlayerParty() => CurrentCameraFollowMode == CameraFollowMode.FollowParty;

        public void SetCameraMode(CameraFollowMode cameraMode)
        {
            CurrentCameraFollowMode = cameraMode;
        }
    }

    /// <summary>Holds a map visual for each party.</summary>
    public class MobilePartyVisualManager
    {
        private readonly Dictionary<PartyBase, MobilePartyVisual> _partiesAndVisuals = new Dictionary<PartyBase, MobilePartyVisual>();

        /// <summary>The manager of the open map; the launcher sets it.</summary>
        public static MobilePartyVisualManager Current { get; set; }

        public MobilePartyVisual GetVisualOfEntity(PartyBase partyBase)
        {
            if (partyBase == null) return null;
            _partiesAndVisuals.TryGetValue(partyBase, out var visual);
            return visual;
        }

        public MobilePartyVisual GetPartyVisual(PartyBase partyBase) => GetVisualOfEntity(partyBase);

        public void AddNewPartyVisualForParty(MobileParty mobileParty, bool shouldTick = false)
        {
            var party = mobileParty?.Party;
            if (party != null && !_partiesAndVisuals.ContainsKey(party)) _partiesAndVisuals[party] = new MobilePartyVisual(party);
        }

        public void RemovePartyVisualForParty(MobileParty mobileParty)
        {
            var party = mobileParty?.Party;
            if (party != null) _partiesAndVisuals.Remove(party);
        }
    }
}
