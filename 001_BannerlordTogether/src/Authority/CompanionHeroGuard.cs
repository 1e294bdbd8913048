using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Marriage;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace Authority
{
    /// <summary>
    /// Local mirrors of the other player's companions and leaders, keyed by the hero id on the
    /// other side. Unlike CompanionMirror (the local player's own companions), a remote mirror
    /// belongs to the remote clan and never to the player clan.
    /// </summary>
    internal static class CompanionHeroGuard
    {
        private static readonly Dictionary<string, Hero> RemoteMirrorsByOriginalId =
            new Dictionary<string, Hero>(StringComparer.Ordinal);
        private static readonly HashSet<string> RemoteOriginalIds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<Hero> IdentityPendingHeroes = new HashSet<Hero>();

        /// <summary>
        /// An alive cached mirror is returned with its remote identity repaired; a dead or missing
        /// one counts as absent.
        /// </summary>
        internal static bool TryResolveHero(string originalStringId, out Hero mirror)
        {
            mirror = null;
            if (string.IsNullOrEmpty(originalStringId) ||
                !RemoteMirrorsByOriginalId.TryGetValue(originalStringId, out Hero cached) ||
                cached == null ||
                cached.IsDead)
            {
                return false;
            }

            RepairRemoteIdentity(cached, "remote-mirror-existing");
            mirror = cached;
            return true;
        }

        /// <summary>
        /// Reuses the cached mirror, then a loaded hero with the same id that is not the local
        /// player's nor the mirror of another original (ids made on two machines can meet), and
        /// otherwise creates one from a template. source names the path taken; null
        /// is returned for an empty id, no campaign or no usable template.
        /// </summary>
        internal static Hero GetRemoteCompanion(
            string originalStringId,
            string displayName,
            out string source,
            string preferredTemplateStringId = "",
            bool? preferredFemale = null,
            string preferredCultureStringId = "")
        {
            source = "empty";
            if (string.IsNullOrEmpty(originalStringId))
            {
                return null;
            }

            if (TryResolveHero(originalStringId, out Hero existing))
            {
                source = "remote-mirror-existing";
                return existing;
            }

            if (Campaign.Current == null)
            {
                source = "remote-mirror-missing-context";
                return null;
            }

            Hero loadedHero = Hero.Find(originalStringId) ??
                Hero.AllAliveHeroes.FirstOrDefault(h =>
                    h != null &&
                    string.Equals(h.StringId, originalStringId, StringComparison.Ordinal));
            if (loadedHero != null &&
                loadedHero != Hero.MainHero &&
                loadedHero.IsAlive &&
                !RemoteMirrorsByOriginalId.ContainsValue(loadedHero) &&
                !CompanionMirror.IsFamilyMemberCollision(loadedHero, out _))
            {
                RemoteMirrorsByOriginalId[originalStringId] = loadedHero;
                RepairRemoteIdentity(loadedHero, "remote-mirror-loaded-hero");
                source = "remote-mirror-loaded-hero";
                return loadedHero;
            }

            CharacterObject template = CompanionMirror.ResolveTemplate(
                preferredTemplateStringId,
                preferredFemale,
                preferredCultureStringId);
            if (template == null)
            {
                source = "remote-mirror-missing-template";
                return null;
            }

            Hero mirror = HeroCreator.CreateSpecialHero(template, null, null, null, 30);
            mirror.CharacterObject.Race = template.Race;
            mirror.ChangeState(Hero.CharacterStates.Active);
            string safeDisplayName = string.IsNullOrWhiteSpace(displayName)
                ? "Remote Companion " + originalStringId
                : displayName;
            mirror.SetName(new TextObject(safeDisplayName), new TextObject(safeDisplayName));
            RemoteMirrorsByOriginalId[originalStringId] = mirror;
            RepairRemoteIdentity(mirror, "remote-mirror-created");
            source = "remote-mirror-created";
            DiagnosticLog2.File(
                "[REMOTE COMPANION] MirrorCreated " +
                "original=" + originalStringId + " " +
                "mirror=" + mirror.StringId + " " +
                "template=" + template.StringId + " " +
                "clan=" + (mirror.Clan?.StringId ?? "none"));
            return mirror;
        }

        /// <summary>
        /// Puts the hero into the remote clan, without a companion link. The local main hero and
        /// the local player's own heroes are never touched; with no remote clan nothing changes.
        /// </summary>
        internal static bool RepairRemoteIdentity(Hero hero, string source)
        {
            if (hero == null || hero == Hero.MainHero || CompanionMirror.IsFamilyMemberCollision(hero, out _))
            {
                return false;
            }

            Clan remoteClan = RemoteClanSync.FindRemoteClan();
            if (remoteClan == null)
            {
                return false;
            }

            IdentityPendingHeroes.Remove(hero);
            bool changed = false;
            string oldClanId = hero.Clan?.StringId ?? "none";
            if (!ReferenceEquals(hero.Clan, remoteClan))
            {
                hero.Clan = remoteClan;
                changed = true;
            }

            if (hero.CompanionOf != null)
            {
                hero.CompanionOf = null;
                changed = true;
            }

            if (changed)
            {
                DiagnosticLog2.File(
                    "[REMOTE COMPANION] IdentityRepair " +
                    "source=" + source + " " +
                    "hero=" + hero.StringId + " " +
                    "clan=" + oldClanId + "->" + remoteClan.StringId);
            }

            return changed;
        }

        /// <summary>
        /// Names, sex, culture, body, age and equipment from the other side. An empty name keeps
        /// the current one, an empty first name falls back to the name, and an age of 0 or less
        /// keeps the birthday.
        /// </summary>
        internal static void ApplyCompanionSnapshot(
            Hero hero,
            string name,
            string firstName,
            bool isFemale,
            string cultureId,
            float age,
            string bodyPropertiesXml,
            string battleEquipmentCode,
            string civilianEquipmentCode)
            => BannerlordTogether.CoopClientPlayerStateBehavior.ApplyCompanionSnapshot(
                hero, name, firstName, isFemale, cultureId, age, bodyPropertiesXml, battleEquipmentCode, civilianEquipmentCode);

        /// <summary>Records that the hero with this original id is owned by the other player.</summary>
        internal static void MarkRemote(string originalStringId)
        {
            if (!string.IsNullOrEmpty(originalStringId))
            {
                RemoteOriginalIds.Add(originalStringId);
            }
        }

        /// <summary>
        /// The hero waits for its remote identity until the remote clan can be resolved; the next
        /// identity repair clears the mark.
        /// </summary>
        internal static void MarkIdentityPending(Hero hero, string source)
        {
            if (hero == null || !IdentityPendingHeroes.Add(hero))
            {
                return;
            }

            DiagnosticLog2.File("[REMOTE COMPANION] IdentityPending source=" + source + " hero=" + hero.StringId);
            RepairRemoteIdentity(hero, source);
        }

        /// <summary>
        /// The other side reports the hero alive, so a mirror that died locally is dropped and the
        /// next lookup resolves a fresh one.
        /// </summary>
        internal static void ClearGameplayDeathByRemoteOwnership(string originalStringId)
        {
            if (!string.IsNullOrEmpty(originalStringId) &&
                RemoteMirrorsByOriginalId.TryGetValue(originalStringId, out Hero cached) &&
                (cached == null || cached.IsDead))
            {
                RemoteMirrorsByOriginalId.Remove(originalStringId);
            }
        }

        internal static bool IsRemoteMirrorHero(Hero hero)
        {
            return TryGetRemoteMirrorOriginalHeroId(hero, out _);
        }

        internal static bool TryGetRemoteMirrorOriginalHeroId(Hero hero, out string originalStringId)
        {
            originalStringId = hero == null ? "" : RemoteMirrorsByOriginalId.FirstOrDefault(pair => ReferenceEquals(pair.Value, hero)).Key ?? "";
            return originalStringId.Length > 0;
        }

        /// <summary>A copy, so callers may prune mirrors while walking it.</summary>
        internal static List<KeyValuePair<string, Hero>> SnapshotRemoteMirrorsForAuthoritativeGhostCleanup()
        {
            return RemoteMirrorsByOriginalId.Where(pair => pair.Value != null).ToList();
        }

        /// <summary>
        /// A hero the guard mirrors stays alive and in the remote clan when a ghost roster lets it
        /// go, so the next composition reuses it; other heroes are left to the caller.
        /// </summary>
        internal static bool TryReleaseRemoteCompanion(Hero hero, string source)
        {
            if (!IsRemoteMirrorHero(hero))
            {
                return false;
            }

            RepairRemoteIdentity(hero, "release:" + source);
            return true;
        }

        /// <summary>Drops every key that points at the hero once no ghost roster holds it.</summary>
        internal static void PruneRemoteMirrorAfterGhostRosterCleanup(Hero hero, string source)
        {
            var keys = RemoteMirrorsByOriginalId
                .Where(pair => ReferenceEquals(pair.Value, hero))
                .Select(pair => pair.Key)
                .ToList();
            foreach (string key in keys)
            {
                RemoteMirrorsByOriginalId.Remove(key);
            }

            IdentityPendingHeroes.Remove(hero);
            if (keys.Count > 0)
            {
                DiagnosticLog2.File("[REMOTE COMPANION] MirrorPruned source=" + source + " hero=" + hero?.StringId + " keys=" + keys.Count);
            }
        }

        /// <summary>
        /// A hero the other player owns: one marked remote by its id, or the local mirror made for
        /// an id marked remote.
        /// </summary>
        internal static bool IsCoopNpcHero(Hero hero)
        {
            return hero != null && (RemoteOriginalIds.Contains(hero.StringId ?? "") ||
                RemoteMirrorsByOriginalId.Any(kvp => kvp.Value == hero && RemoteOriginalIds.Contains(kvp.Key)));
        }

        /// <summary>A hero standing in a ghost party, the enemy side co-op builds for a player.</summary>
        internal static bool IsSyntheticPrisonerEnemy(Hero hero)
        {
            string partyId = hero?.PartyBelongedTo?.StringId ?? "";
            return partyId.Length > 0 &&
                (BannerlordTogether.CoopSession.GhostPartyIds.Contains(partyId) ||
                 partyId.StartsWith("bt_ghost_", StringComparison.Ordinal));
        }

        internal static void ClearState()
        {
            RemoteMirrorsByOriginalId.Clear();
            RemoteOriginalIds.Clear();
            IdentityPendingHeroes.Clear();
        }

        // Other names the callers use for the members above.
        internal static Hero GetOrCreateMirror(string originalStringId, string displayName, out string source, string preferredTemplateStringId = "", bool? preferredFemale = null, string preferredCultureStringId = "")
            => GetRemoteCompanion(originalStringId, displayName, out source, preferredTemplateStringId, preferredFemale, preferredCultureStringId);
        internal static Hero TryResolveGameplayOwnedHero(string originalStringId, string displayName, out string source, string preferredTemplateStringId = "", bool? preferredFemale = null, string preferredCultureStringId = "")
            => GetRemoteCompanion(originalStringId, displayName, out source, preferredTemplateStringId, preferredFemale, preferredCultureStringId);
        internal static Hero ResolveClaimedSideReference(string originalStringId, string displayName, out string source, string preferredTemplateStringId = "", bool? preferredFemale = null, string preferredCultureStringId = "")
            => GetRemoteCompanion(originalStringId, displayName, out source, preferredTemplateStringId, preferredFemale, preferredCultureStringId);
        internal static void ApplySavedRemoteCompanionData(Hero hero, string name, string firstName, bool isFemale, string cultureId, float age, string bodyPropertiesXml, string battleEquipmentCode, string civilianEquipmentCode)
            => ApplyCompanionSnapshot(hero, name, firstName, isFemale, cultureId, age, bodyPropertiesXml, battleEquipmentCode, civilianEquipmentCode);
        internal static void AssignToRemoteClan(Hero hero, string source) => RepairRemoteIdentity(hero, source);
        internal static bool RepairCompanionIdentity(Hero hero, string source) => RepairRemoteIdentity(hero, source);
        internal static bool TryGetRemote(Hero hero, out string originalStringId) => TryGetRemoteMirrorOriginalHeroId(hero, out originalStringId);
    }
}
