using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using TestCommands;

namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Null lists become empty ones; HasNotes looks only at notes, not blockers.
    /// </summary>
    internal readonly struct ClanBlockerSet
    {
        public ClanBlockerSet(IReadOnlyList<string> blockers, IReadOnlyList<string> notes)
        {
            this.Blockers = blockers ?? Array.Empty<string>();
            this.Notes = notes ?? Array.Empty<string>();
        }

        public IReadOnlyList<string> Blockers { get; }
        public IReadOnlyList<string> Notes { get; }
        public bool HasNotes => this.Notes.Count > 0;
    }

    internal static class WorldPartyIds
    {
        private const string WorldPartyPrefix = "worldparty:";

        /// <summary>
        /// Accepts only the exact prefix followed by a number that parses as a non-zero ulong, and
        /// worldPartyId is 0 whenever it returns false. Example: "worldparty:42" gives 42 and true;
        /// "worldparty:0", "worldparty:" and "WorldParty:42" give false.
        /// </summary>
        internal static bool TryParseWorldPartyId(string value, out ulong worldPartyId)
        {
            worldPartyId = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!value.StartsWith(WorldPartyPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            return ulong.TryParse(value.Substring(WorldPartyPrefix.Length), out worldPartyId) && worldPartyId != 0;
        }

        /// <summary>
        /// Keeps plans whose Name is not in the excluded list, using exact ordinal matches and
        /// keeping the original order; null inputs count as empty.
        /// </summary>
        internal static MigrationPlan[] ExcludeListed(IEnumerable<MigrationPlan> plans, IEnumerable<string> excludedNames)
        {
            var excluded = new HashSet<string>(excludedNames ?? Array.Empty<string>(), StringComparer.Ordinal);
            return (plans ?? Array.Empty<MigrationPlan>()).Where(candidate => !excluded.Contains(candidate.Name)).ToArray();
        }
    }

    internal static class LeavePacketBuilder
    {
        /// <summary>
        /// Copies the decision's outcome, sides and reasons, then the dormant clan fields, and adds
        /// preview lines built from the reasons; enums are sent as bytes.
        /// </summary>
        internal static BannerlordTogether.Packets.SharedClanLeavePreviewResultPacket BuildLeavePreview(uint requestId, LeaveDecision decision)
        {
            var dormant = decision.Clan;
            return new BannerlordTogether.Packets.SharedClanLeavePreviewResultPacket
            {
                RequestId = requestId,
                Outcome = (byte)decision.Outcome,
                AuthoritySlot = (byte)decision.Authority,
                LeavingSlot = (byte)decision.Slot,
                DormantState = (byte)dormant.SessionMode,
                DormantOwnerSlot = (byte)dormant.Slot,
                ClanId = dormant.HeroName,
                LogicalClanId = dormant.HeroId,
                ClanName = dormant.ClanName,
                ClanInformalName = dormant.ClanStringId,
                ClanBannerCode = dormant.TierText,
                ClanOriginalBannerCode = dormant.ClanNote,
                ClanTier = dormant.Tier,
                ClanRenown = dormant.Renown,
                ClanInfluence = dormant.Influence,
                CultureId = dormant.Culture,
                ClanColor = dormant.Color,
                ClanColor2 = dormant.Color2,
                CurrentStrength = dormant.CurrentStrength,
                BlockingReasonCount = decision.Reasons.Count,
                BlockingReasons = decision.Reasons.ToArray(),
                PreviewLines = BuildPreviewLines(decision)
            };
        }

        /// <summary>
        /// Inverse of the dormant-clan part of BuildLeavePreview: each packet field returns to the
        /// snapshot field it was copied from, and the byte fields are cast back to their enums.
        /// </summary>
        internal static ClanSnapshot ToDormantClan(BannerlordTogether.Packets.SharedClanLeavePreviewResultPacket packet)
        {
            return new ClanSnapshot(
                (FormKind)packet.DormantState,
                (LayerKind)packet.DormantOwnerSlot,
                packet.ClanId,
                packet.LogicalClanId,
                packet.ClanName,
                packet.ClanInformalName,
                packet.ClanBannerCode,
                packet.ClanOriginalBannerCode,
                packet.ClanTier,
                packet.ClanRenown,
                packet.ClanInfluence,
                packet.CultureId,
                packet.ClanColor,
                packet.ClanColor2,
                packet.CurrentStrength);
        }

        /// <summary>
        /// A blocked decision always opens with a line saying nothing changed. One line follows for
        /// each recognised reason, in a fixed order; unrecognised reasons add no line of their own.
        /// </summary>
        private static string[] BuildPreviewLines(LeaveDecision decision)
        {
            if (!decision.IsAllowed)
            {
                var blockedLines = new List<string>
                {
                    "No live clan state was changed."
                };
                if (decision.Reasons.Contains("leave-requires-shared-clan-mode"))
                {
                    blockedLines.Add("Leave preview requires both players to be in shared clan mode.");
                }
                if (decision.Reasons.Contains("dormant-clan-identity-baseline-required"))
                {
                    blockedLines.Add("Leave preview is blocked until the dormant clan restore baseline is available.");
                }
                if (decision.Reasons.Contains("dormant-clan-owner-mismatch"))
                {
                    blockedLines.Add("Leave preview is blocked because the dormant clan baseline belongs to another player.");
                }
                if (decision.Reasons.Contains("fief-leave-retention-unresolved"))
                {
                    blockedLines.Add("A player-owned fief is still attached to the shared clan. Restore or remap fiefs before leaving shared clan.");
                }
                if (decision.Reasons.Contains("governor-remove-before-leave"))
                {
                    blockedLines.Add("A governor assignment is still active. Remove the governor assignment, leave shared clan, then reassign afterward.");
                }
                // A count of one means no reason was recognised, so a generic line is added.
                // Example: reasons holding only "host-authority-required" give the opening line
                // plus this generic line.
                if (blockedLines.Count == 1)
                {
                    blockedLines.Add("Leave preview is blocked until every shared-clan leave requirement is satisfied.");
                }
                return blockedLines.ToArray();
            }

            // Allowed decisions always get the same two lines, whatever reasons they carry.
            return new[]
            {
                "No live clan state was changed.",
                "Leave apply will restore the leaving player's dormant clan identity."
            };
        }
    }
}
