/*
 * Lazily yields AI evidence entries for unfinalized raid map events that involve neither the
 * player nor a ghost, finding each event through the campaign's mobile parties and emitting
 * attacker-side entries before defender-side ones.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        private static IEnumerable<HostAiEventEvidenceEntry> EnumerateHostAiEventEvidence()
        {
            // Many parties can share one map event, so this set makes sure each raid is handled
            // once.
            HashSet<MapEvent> processedEvents = new HashSet<MapEvent>();
            foreach (MobileParty party in Campaign.Current.MobileParties)
            {
                // When the party reports no map event directly, the event is taken from its
                // party's map event side.
                MapEvent mapEvent = party?.MapEvent ?? party?.Party?.MapEventSide?.MapEvent;
                // Add runs before the player/ghost check, so an excluded raid stays recorded and
                // is skipped for later parties.
                if (mapEvent == null || mapEvent.IsFinalized || mapEvent.EventType != MapEvent.BattleTypes.Raid || !processedEvents.Add(mapEvent) || IsPlayerOrGhostInMapEvent(mapEvent))
                {
                    continue;
                }

                foreach (HostAiEventEvidenceEntry entry in BuildHostAiEventEvidenceEntriesForSide(mapEvent, mapEvent.AttackerSide))
                {
                    yield return entry;
                }

                foreach (HostAiEventEvidenceEntry entry in BuildHostAiEventEvidenceEntriesForSide(mapEvent, mapEvent.DefenderSide))
                {
                    yield return entry;
                }
            }
        }
    }
}
