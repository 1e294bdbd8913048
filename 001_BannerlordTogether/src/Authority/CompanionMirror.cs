/*
 * Maps a companion's original string id to a local Hero that plays that companion inside the
 * player's clan. The local hero is either a loaded hero with that id or a new one made from a
 * template character. GetOrCreateMirror tries the static cache first, then a loaded hero not
 * already tied to the player, then ResolveTemplate and HeroCreator. Each path that hands out a
 * hero runs RepairCompanionIdentity, and ReleaseCompanionIdentity undoes those links and drops the
 * hero's cache keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace Authority
{
    internal static class CompanionMirror
    {
        /// <summary>
        /// Static cache from original string id to mirror hero, shared by every method here.
        /// Entries leave only through ReleaseCompanionIdentity or ClearMirrors. Dead or null
        /// entries stay in place; lookups treat them as absent and GetOrCreateMirror overwrites the
        /// key.
        /// </summary>
        private static readonly Dictionary<string, Hero> MirrorsByOriginalId =
            new Dictionary<string, Hero>();

        /// <summary>
        /// Returns a cached mirror only if it is non-null and alive. A hit also re-runs
        /// RepairCompanionIdentity, so even a read re-asserts the companion links and cleans the
        /// clan caches.
        /// </summary>
        internal static bool TryGetMirror(string originalStringId, out Hero mirror)
        {
            mirror = null;
            if (string.IsNullOrEmpty(originalStringId))
            {
                return false;
            }

            Hero cached;
            if (!MirrorsByOriginalId.TryGetValue(originalStringId, out cached))
            {
                return false;
            }

            if (cached == null || cached.IsDead)
            {
                return false;
            }

            RepairCompanionIdentity(cached, "mirror-existing");
            mirror = cached;
            return true;
        }

        /// <summary>
        /// Reverse lookup by a linear scan of the cache, comparing values with ==. Several keys can
        /// point at one hero, and the scan stops at the first match in dictionary order, which is
        /// not defined.
        /// </summary>
        internal static bool TryFindMirrorKey(Hero hero, out string originalStringId)
        {
            originalStringId = "";
            if (hero == null)
            {
                return false;
            }

            foreach (KeyValuePair<string, Hero> kvp in MirrorsByOriginalId)
            {
                if (kvp.Value == hero)
                {
                    originalStringId = kvp.Key;
                    return !string.IsNullOrEmpty(originalStringId);
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a mirror in a fixed order and reports the winning branch through source, which
        /// stays "empty" for a blank id. Returns null for a blank id, a missing campaign or player
        /// clan, or when no template is found.
        /// </summary>
        internal static Hero GetOrCreateMirror(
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

            Hero existing;
            if (TryGetMirror(originalStringId, out existing))
            {
                source = "client-companion-mirror-existing";
                return existing;
            }

            if (Clan.PlayerClan == null || Campaign.Current == null)
            {
                source = "client-companion-mirror-missing-context";
                return null;
            }

            Hero loadedHero = Hero.Find(originalStringId) ??
                Hero.AllAliveHeroes.FirstOrDefault(h =>
                    h != null &&
                    string.Equals(h.StringId, originalStringId, StringComparison.Ordinal));
            // A loaded hero is reused only if it is alive, is not the main hero and passes the
            // collision check. Otherwise control falls through to creating a fresh hero, and the
            // loaded one is left as it was.
            if (loadedHero != null &&
                loadedHero != Hero.MainHero &&
                loadedHero.IsAlive)
            {
                string skipReason;
                if (!IsFamilyMemberCollision(loadedHero, out skipReason))
                {
                    MirrorsByOriginalId[originalStringId] = loadedHero;
                    RepairCompanionIdentity(loadedHero, "mirror-loaded-hero");
                    source = "client-companion-mirror-loaded-hero";
                    DiagnosticLog2.File(
                        "[CLIENT COMPANION] MirrorLoaded " +
                        "original=" + originalStringId + " " +
                        "mirror=" + loadedHero.StringId + " " +
                        "clan=" + Clan.PlayerClan.StringId);
                    return loadedHero;
                }

                DiagnosticLog2.File(
                    "[CLIENT COMPANION] MirrorLoadedSkippedLocalCollision " +
                    "original=" + originalStringId + " " +
                    "loaded=" + loadedHero.StringId + " " +
                    skipReason);
            }

            CharacterObject template = ResolveTemplate(
                preferredTemplateStringId,
                preferredFemale,
                preferredCultureStringId);
            if (template == null)
            {
                source = "client-companion-mirror-missing-template";
                return null;
            }

            // Creates a hero from the template with the three optional links null and 30 as the
            // age. It then copies the template's race and sets the hero Active before repairing
            // its identity.
            Hero mirror = HeroCreator.CreateSpecialHero(
                template,
                null,
                null,
                null,
                30);
            mirror.CharacterObject.Race = template.Race;
            mirror.ChangeState(Hero.CharacterStates.Active);
            RepairCompanionIdentity(mirror, "mirror-created");

            // A blank name falls back to the id: original "c7" with display name "  " becomes
            // "Client Companion c7". Both name arguments get the same text.
            string safeDisplayName = string.IsNullOrWhiteSpace(displayName)
                ? "Client Companion " + originalStringId
                : displayName;
            mirror.SetName(
                new TextObject(safeDisplayName),
                new TextObject(safeDisplayName));

            MirrorsByOriginalId[originalStringId] = mirror;
            source = "client-companion-mirror-created";
            DiagnosticLog2.File(
                "[CLIENT COMPANION] MirrorCreated " +
                "original=" + originalStringId + " " +
                "mirror=" + mirror.StringId + " " +
                "template=" + template.StringId + " " +
                "clan=" + Clan.PlayerClan.StringId);
            return mirror;
        }

        /// <summary>
        /// True when the hero is already tied to the player: a companion of the player clan, a
        /// member of it, or in the main party roster with a count above zero. On true, reason
        /// records all three, e.g. "companionOf=none clan=&lt;clan id&gt; inMainParty=1". A null
        /// hero or missing player clan gives false.
        /// </summary>
        internal static bool IsFamilyMemberCollision(Hero hero, out string reason)
        {
            reason = "";
            Clan player = Clan.PlayerClan;
            if (hero == null || player == null)
            {
                return false;
            }

            bool directCompanion = ReferenceEquals(hero.CompanionOf, player);
            bool familyMember = ReferenceEquals(hero.Clan, player);
            MobileParty main = MobileParty.MainParty;
            bool inMainParty = main != null &&
                main.MemberRoster?.GetTroopRoster().Any(element =>
                    ReferenceEquals(element.Character, hero.CharacterObject) &&
                    element.Number > 0) == true;

            if (!directCompanion && !familyMember && !inMainParty)
            {
                return false;
            }

            reason =
                "companionOf=" + (hero.CompanionOf?.StringId ?? "none") + " " +
                "clan=" + (hero.Clan?.StringId ?? "none") + " " +
                "inMainParty=" + (inMainParty ? 1 : 0);
            return true;
        }

        /// <summary>
        /// Makes the hero a companion of the player clan with no clan of its own and strips it from
        /// the clan's lord caches. It returns false and does nothing for a null hero, the main hero
        /// or a missing player clan. The return counts the CompanionOf switch and any change in
        /// AliveLords/DeadLords membership; the Clan reset alone does not set it.
        /// </summary>
        internal static bool RepairCompanionIdentity(Hero hero, string source)
        {
            if (hero == null ||
                ReferenceEquals(hero, Hero.MainHero) ||
                Clan.PlayerClan == null)
            {
                return false;
            }

            Clan player = Clan.PlayerClan;
            ClanCacheCleaner.DeduplicateClanCaches(player, "client-companion-before:" + source);

            string oldClanId = hero.Clan?.StringId ?? "none";
            string oldCompanionOfId = hero.CompanionOf?.StringId ?? "none";
            bool oldWasFamily =
                player.AliveLords.Contains(hero) ||
                player.DeadLords.Contains(hero);

            bool changed = false;
            if (!ReferenceEquals(hero.CompanionOf, player))
            {
                hero.CompanionOf = player;
                changed = true;
            }

            // The clan link is cleared every time. The lord-cache removal runs after it, so the
            // nowFamily check below reflects both edits.
            hero.Clan = null;

            ClanCacheCleaner.RemoveLordCacheEntries(
                player,
                hero,
                "client-companion-lord-cache:" + source);

            bool nowFamily =
                player.AliveLords.Contains(hero) ||
                player.DeadLords.Contains(hero);
            if (oldWasFamily != nowFamily)
            {
                changed = true;
            }

            if (changed)
            {
                DiagnosticLog2.File(
                    "[CLIENT COMPANION] IdentityRepair " +
                    "source=" + source + " " +
                    "hero=" + hero.StringId + " " +
                    "clan=" + oldClanId + "->" + (hero.Clan?.StringId ?? "none") + " " +
                    "companionOf=" + oldCompanionOfId + "->" + (hero.CompanionOf?.StringId ?? "none") + " " +
                    "familyMember=" + oldWasFamily + "->" + nowFamily);
            }

            ClanCacheCleaner.DeduplicateClanCaches(player, "client-companion-after:" + source);
            return changed;
        }

        /// <summary>
        /// Reverses RepairCompanionIdentity. CompanionOf and Clan are cleared only when they point
        /// at the player clan, companion and lord cache entries are removed and counted, and every
        /// cache key mapping to this hero is dropped. It returns true if any of these did something
        /// or lord-list membership changed.
        /// </summary>
        internal static bool ReleaseCompanionIdentity(Hero hero, string source)
        {
            if (hero == null ||
                ReferenceEquals(hero, Hero.MainHero) ||
                Clan.PlayerClan == null)
            {
                return false;
            }

            Clan player = Clan.PlayerClan;
            ClanCacheCleaner.DeduplicateClanCaches(
                player,
                "client-companion-release-before:" + source);

            string oldClanId = hero.Clan?.StringId ?? "none";
            string oldCompanionOfId = hero.CompanionOf?.StringId ?? "none";
            bool oldWasFamily =
                player.AliveLords.Contains(hero) ||
                player.DeadLords.Contains(hero);

            bool changed = false;
            if (ReferenceEquals(hero.CompanionOf, player))
            {
                hero.CompanionOf = null;
                changed = true;
            }

            if (ReferenceEquals(hero.Clan, player))
            {
                hero.Clan = null;
                changed = true;
            }

            int oldCompanionCacheRemoved = ClanCacheCleaner.RemoveCompanionCacheEntries(
                player,
                hero,
                "client-companion-release-companion-cache:" + source);
            int oldLordCacheRemoved = ClanCacheCleaner.RemoveLordCacheEntries(
                player,
                hero,
                "client-companion-release-lord-cache:" + source);

            var removedMirrorIds = MirrorsByOriginalId
                .Where(kvp => ReferenceEquals(kvp.Value, hero))
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (string id in removedMirrorIds)
            {
                MirrorsByOriginalId.Remove(id);
            }

            bool nowFamily =
                player.AliveLords.Contains(hero) ||
                player.DeadLords.Contains(hero);
            // Example: a hero already free of the clan with one leftover mirror key still counts
            // as a change, since removedMirrorIds.Count is 1.
            bool meaningfulChange = changed ||
                oldCompanionCacheRemoved > 0 ||
                oldLordCacheRemoved > 0 ||
                removedMirrorIds.Count > 0 ||
                oldWasFamily != nowFamily;

            if (meaningfulChange)
            {
                DiagnosticLog2.File(
                    "[CLIENT COMPANION] IdentityRelease " +
                    "source=" + source + " " +
                    "hero=" + hero.StringId + " " +
                    "clan=" + oldClanId + "->" + (hero.Clan?.StringId ?? "none") + " " +
                    "companionOf=" + oldCompanionOfId + "->" + (hero.CompanionOf?.StringId ?? "none") + " " +
                    "familyMember=" + oldWasFamily + "->" + nowFamily + " " +
                    "companionCacheRemoved=" + oldCompanionCacheRemoved + " " +
                    "lordCacheRemoved=" + oldLordCacheRemoved + " " +
                    "mirrorKeysRemoved=" + removedMirrorIds.Count);
            }

            ClanCacheCleaner.DeduplicateClanCaches(
                player,
                "client-companion-release-after:" + source);
            return meaningfulChange;
        }

        /// <summary>
        /// Empties the cache only; heroes already mirrored keep their companion links until
        /// ReleaseCompanionIdentity runs on them.
        /// </summary>
        internal static void ClearMirrors()
        {
            MirrorsByOriginalId.Clear();
        }

        /// <summary>
        /// Returns the preferred template when its id resolves through MBObjectManager. Otherwise
        /// it walks a loosening ladder: wanderer then lord matching gender and culture, then gender
        /// only, then any wanderer or lord, and finally the character "looter".
        /// </summary>
        internal static CharacterObject ResolveTemplate(
            string preferredTemplateStringId = "",
            bool? preferredFemale = null,
            string preferredCultureStringId = "")
        {
            if (!string.IsNullOrWhiteSpace(preferredTemplateStringId))
            {
                CharacterObject preferred = MBObjectManager.Instance
                    .GetObject<CharacterObject>(preferredTemplateStringId);
                if (preferred != null)
                {
                    return preferred;
                }
            }

            // A blank culture id matches any culture, and a set one must equal the culture's
            // StringId exactly, so a null culture never matches it. An unset gender matches both.
            bool MatchesPreferredShape(CharacterObject c)
            {
                if (c == null)
                {
                    return false;
                }

                if (preferredFemale.HasValue && c.IsFemale != preferredFemale.Value)
                {
                    return false;
                }

                return string.IsNullOrWhiteSpace(preferredCultureStringId) ||
                    c.Culture?.StringId == preferredCultureStringId;
            }

            // Example: asking for a female of culture X, where X has a female lord but no female
            // wanderer, picks that lord at the second step. Female wanderers of other cultures are
            // considered only later.
            return
                CharacterObject.FindFirst(c =>
                    c.Occupation == Occupation.Wanderer &&
                    MatchesPreferredShape(c)) ??
                CharacterObject.FindFirst(c =>
                    c.Occupation == Occupation.Lord &&
                    MatchesPreferredShape(c)) ??
                CharacterObject.FindFirst(c =>
                    c.Occupation == Occupation.Wanderer &&
                    (!preferredFemale.HasValue || c.IsFemale == preferredFemale.Value)) ??
                CharacterObject.FindFirst(c =>
                    c.Occupation == Occupation.Lord &&
                    (!preferredFemale.HasValue || c.IsFemale == preferredFemale.Value)) ??
                CharacterObject.FindFirst(c => c.Occupation == Occupation.Wanderer) ??
                CharacterObject.FindFirst(c => c.Occupation == Occupation.Lord) ??
                CharacterObject.Find("looter");
        }
    }
}
