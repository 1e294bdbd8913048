/*
 * Writes a saved ClanSnapshot back onto the local player's clan, mirroring NativeJoinApplier step
 * for step. It adds one more guard: an incomplete snapshot is refused before anything changes.
 * Because of how ClanSnapshot.FromPacket maps its fields, a snapshot built from a PartyInfo
 * restores the same values the join applier sets: ClanStringId becomes the initials, TierText
 * becomes the banner code, and Color, Color2, Tier and CurrentStrength follow. The log line also
 * records which slot owns the baseline and the snapshot's HeroId.
 */
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether.Marriage;

internal static class NativeLeaveRestorer
{
    /// <summary>
    /// This cache is separate from NativeJoinApplier's, so each class runs its own lookup on first
    /// use.
    /// </summary>
    private static FieldInfo? _clanTierField;
    private static FieldInfo? _clanRenownField;

    internal static bool TryRestore(ClanSnapshot snapshot, out string reason)
    {
        reason = "";
        var localHero = Hero.MainHero;
        var clan = Clan.PlayerClan;
        if (localHero == null || clan == null)
        {
            reason = "missing-main-hero-or-player-clan";
            return false;
        }

        if (clan.Leader != localHero)
        {
            reason = "native-leader-not-local-main-hero";
            return false;
        }

        // Refusing here, before any write, keeps a blank baseline such as ClanSnapshot.Empty from
        // half-overwriting the clan.
        if (!snapshot.IsComplete)
        {
            reason = "dormant-clan-baseline-missing";
            return false;
        }

        EnsureProbeFields();
        var oldName = clan.Name?.ToString() ?? "";
        var oldRenown = clan.Renown;
        var oldInfluence = clan.Influence;
        var oldTier = clan.Tier;

        if (!string.IsNullOrWhiteSpace(snapshot.ClanName))
        {
            var name = new TextObject(snapshot.ClanName);
            // ClanStringId is used as the initials text and falls back to ClanName when it is
            // blank.
            var initials = new TextObject(string.IsNullOrWhiteSpace(snapshot.ClanStringId) ? snapshot.ClanName : snapshot.ClanStringId);
            clan.ChangeClanName(name, initials);
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Culture))
        {
            var culture = MBObjectManager.Instance.GetObject<CultureObject>(snapshot.Culture);
            if (culture != null)
            {
                clan.Culture = culture;
            }
        }

        // TierText is passed as the banner code; a snapshot from FromPacket holds the party's
        // ClanBannerCode in it.
        ClanBannerSync.ApplyClanVisuals(
            clan,
            snapshot.TierText,
            snapshot.Color,
            snapshot.Color2,
            "NativeLeaveRestoreProbe");

        clan.Renown = snapshot.Renown;
        clan.Influence = snapshot.Influence;
        _clanTierField?.SetValue(clan, snapshot.Tier);
        // The CurrentTotalStrength backing field receives the snapshot's CurrentStrength.
        _clanRenownField?.SetValue(clan, snapshot.CurrentStrength);

        reason = "applied";
        global::Diagnostics.DiagnosticLog2.WriteLine(
            "[CLAN-MODE] NativeLeaveRestoreProbeApplied clan=" + clan.StringId +
            " leader=" + (clan.Leader?.StringId ?? "none") +
            " localHero=" + localHero.StringId + " " +
            $"baselineOwner={snapshot.Slot} baselineClan={DisplayClan(snapshot.HeroId)} " +
            "name=\"" + EscapeForLog(oldName) + "\"->\"" + EscapeForLog(clan.Name?.ToString() ?? "") + "\" " +
            $"renown={oldRenown:F1}->{clan.Renown:F1} influence={oldInfluence:F1}->{clan.Influence:F1} " +
            $"tier={oldTier}->{clan.Tier}");
        return true;
    }

    private static void EnsureProbeFields()
    {
        _clanTierField ??= typeof(Clan).GetField("_tier", BindingFlags.Instance | BindingFlags.NonPublic);
        _clanRenownField ??= typeof(Clan).GetField("<CurrentTotalStrength>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    private static string DisplayClan(string value)
    {
        // Prints "none" instead of an empty gap in the log line.
        return string.IsNullOrWhiteSpace(value) ? "none" : value;
    }

    private static string EscapeForLog(string value)
    {
        return (value ?? "").Replace("\"", "\\\"");
    }
}
