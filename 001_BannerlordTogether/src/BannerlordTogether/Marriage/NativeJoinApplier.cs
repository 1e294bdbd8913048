/*
 * Overwrites the local player's clan with the identity and standing carried in a PartyInfo: name
 * and initials, culture, banner and colors, renown and influence. It also writes tier and a
 * strength value straight into private Clan fields through reflection. The method runs only when a
 * main hero exists and leads the player clan; otherwise it returns false with a reason code and
 * changes nothing. Old values are read before any write so that the log line can show each change
 * as before->after. The reflection lookups are cached in static fields.
 */
using System;
using System.Reflection;
using Authority;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether.Marriage;

internal static class NativeJoinApplier
{
    /// <summary>
    /// Null when the lookup found no such field; the `?.` writes below then skip that value and
    /// apply the rest.
    /// </summary>
    private static FieldInfo? _clanTierField;
    private static FieldInfo? _clanRenownField;

    internal static bool TryApply(PartyInfo party, out string reason)
    {
        reason = "";
        var localHero = Hero.MainHero;
        var clan = Clan.PlayerClan;
        if (localHero == null || clan == null)
        {
            reason = "missing-main-hero-or-player-clan";
            return false;
        }

        // Makes sure the clan being rewritten is one headed by this client's own main hero.
        if (clan.Leader != localHero)
        {
            reason = "native-leader-not-local-main-hero";
            return false;
        }

        EnsureProbeFields();
        // Captured before any change; reading them afterward would log the new values twice.
        var oldName = clan.Name?.ToString() ?? "";
        var oldRenown = clan.Renown;
        var oldInfluence = clan.Influence;
        var oldTier = clan.Tier;

        if (!string.IsNullOrWhiteSpace(party.ClanName))
        {
            var name = new TextObject(party.ClanName);
            // When the informal name is blank, the full name is also used as the initials text.
            var initials = new TextObject(string.IsNullOrWhiteSpace(party.ClanInformalName) ? party.ClanName : party.ClanInformalName);
            clan.ChangeClanName(name, initials);
        }

        if (!string.IsNullOrWhiteSpace(party.CultureId))
        {
            // A culture id that resolves to no object leaves the clan's current culture in place.
            var culture = MBObjectManager.Instance.GetObject<CultureObject>(party.CultureId);
            if (culture != null)
            {
                clan.Culture = culture;
            }
        }

        ClanBannerSync.ApplyClanVisuals(
            clan,
            party.ClanBannerCode,
            party.ClanColor,
            party.ClanColor2,
            "NativeJoinApplyProbe");

        clan.Renown = party.ClanRenown;
        clan.Influence = party.ClanInfluence;
        // The tier goes straight into the private field rather than being derived from the renown
        // set above.
        _clanTierField?.SetValue(clan, party.ClanTier);
        // _clanRenownField holds the CurrentTotalStrength backing field, so this line stores
        // party.CurrentStrength there, not renown.
        _clanRenownField?.SetValue(clan, party.CurrentStrength);

        reason = "applied";
        global::Diagnostics.DiagnosticLog2.WriteLine(
            "[CLAN-MODE] NativeJoinApplyProbeApplied clan=" + clan.StringId +
            " leader=" + (clan.Leader?.StringId ?? "none") +
            " localHero=" + localHero.StringId +
            " name=\"" + Escape(oldName) + "\"->\"" + Escape(clan.Name?.ToString() ?? "") + "\" " +
            $"renown={oldRenown:F1}->{clan.Renown:F1} influence={oldInfluence:F1}->{clan.Influence:F1} " +
            $"tier={oldTier}->{clan.Tier}");
        return true;
    }

    private static void EnsureProbeFields()
    {
        // The `??=` does the lookup only while the cached value is null, so a field that was not
        // found is searched for again on the next call.
        _clanTierField ??= typeof(Clan).GetField("_tier", BindingFlags.Instance | BindingFlags.NonPublic);
        _clanRenownField ??= typeof(Clan).GetField("<CurrentTotalStrength>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    private static string Escape(string value)
    {
        // Escapes double quotes so that the quoted names in the log line stay properly delimited;
        // null becomes "".
        return (value ?? "").Replace("\"", "\\\"");
    }
}
