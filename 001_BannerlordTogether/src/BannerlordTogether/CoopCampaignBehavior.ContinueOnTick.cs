/*
 * Runs once per campaign tick for the co-op session and does three jobs in order. It ticks the
 * ghost controller, spouse restore and auto-wait. It handles debug hotkeys when they are enabled.
 * It then streams the local player's state to the other side of the session. The hotkeys come in
 * two groups: the first runs before the captivity early return and the second after it, so only
 * the first group works while the main hero is a prisoner. The network part runs only when the
 * session is ready and no single-player native battle is running. It sends troop composition, hero
 * stats, hero appearance data and a world snapshot, each on its own timer held in fields that
 * persist across ticks. On the host, the appearance data and snapshot are also passed to the local
 * packet dispatcher, as if they had arrived from the network.
 */
using System;
using System.Linq;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether;

public partial class CoopCampaignBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// dt is the elapsed time added to every send timer below, and those timers are compared with
    /// intervals in seconds. Each timer keeps its value between calls, so a send fires on the first
    /// tick whose running total reaches its interval, not on a fixed schedule.
    /// </summary>
    private void ContinueOnTick(float dt)
    {
        // These three calls come before every early return in the method, so ghosts, spouse state
        // and auto-wait keep updating while the hero is captive, before the session is ready and
        // during native battles.
        _ghostController.Tick();
        TryRestoreHostRemoteSpouseState();
        TryApplyAutoWait();

        // Each hotkey needs LeftControl held plus its key pressed, and only inside this flag. This
        // first group sits above the prisoner check, so these keys still work while the main hero
        // is captive.
        if (CoopSession.EnableDebugHotkeys)
        {
            // Ctrl+M — 1M gold (local test).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.M))
            {
                // This assigns rather than adds, so whatever gold the hero had is replaced by
                // exactly one million.
                Hero.MainHero.Gold = 1_000_000;
            }

            // Ctrl+R — add renown to the player clan (local test).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.R))
            {
                // Each hotkey body is wrapped so an exception becomes an on-screen red message.
                // Without the catch, the exception would leave ContinueOnTick and skip the ghost
                // and network sends later in this tick.
                try
                {
                    var clan = Clan.PlayerClan;
                    if (clan == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+R: PlayerClan is null", Colors.Red));
                    }
                    else
                    {
                        var oldRenown = clan.Renown;
                        // Renown and tier are read before the change so the message shows both
                        // deltas; the tier is read again afterwards because adding renown can move
                        // the clan to the next tier.
                        var oldTier = clan.Tier;
                        clan.AddRenown(1f, false);
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+R: renown {oldRenown:F1} -> {clan.Renown:F1}, tier {oldTier} -> {clan.Tier}",
                            Colors.Green));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+R error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+Y — +1M influence to faction (local test).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.Y))
            {
                try
                {
                    var clan = Clan.PlayerClan;
                    if (clan == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+Y: PlayerClan is null", Colors.Red));
                    }
                    else
                    {
                        var oldInfluence = clan.Influence;
                        // The influence shown after the arrow is read back from the clan after the
                        // action runs, so the message reports the value the action actually
                        // produced rather than old plus one million.
                        ChangeClanInfluenceAction.Apply(clan, 1_000_000f);
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+Y: influence {oldInfluence:F1} -> {clan.Influence:F1}",
                            Colors.Green));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+Y error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+N — join the Poros kingdom (local test).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.N))
            {
                try
                {
                    // The helper does the kingdom join and reports its outcome through the two out
                    // values. This line only displays whatever text and colour it chose, so
                    // failures the helper detects are shown with the helper's colour, not red.
                    TryJoinPorosKingdomHotkey(out var joinMsg, out var joinColor);
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+N: {joinMsg}", joinColor));
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+N error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+O — host-only settlement ownership test.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.O)
                && CoopSession.IsHost)
                BannerlordTogether.Testing.HostTestBehavior.Instance?.RunSettlementOwnerTest();

            // Ctrl+U — grant the first workshop not owned by the main hero (local test).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.U))
            {
                try
                {
                    // Every town's workshops are flattened into one sequence in AllTowns order.
                    // The first non-null workshop whose owner is not the main hero is picked, so
                    // repeated presses take workshops one by one from the same towns first.
                    var workshop = Town.AllTowns
                        .SelectMany(t => t.Workshops)
                        .FirstOrDefault(w => w != null && w.Owner != Hero.MainHero);
                    if (workshop != null)
                    {
                        var oldOwner = workshop.Owner;
                        // Ownership moves to the main hero with the workshop type unchanged and
                        // the model's initial capital. The owner-changed event is then raised by
                        // hand, passing the owner captured before the change, so listeners learn
                        // who lost the workshop.
                        workshop.ChangeOwnerOfWorkshop(
                            Hero.MainHero, workshop.WorkshopType,
                            Campaign.Current.Models.WorkshopModel.InitialCapital);
                        CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(workshop, oldOwner);
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+U: workshop in {workshop.Settlement.Name} ({workshop.WorkshopType.Name})",
                            Colors.Green));
                    }
                    else
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+U: no unowned workshop found", Colors.Yellow));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+U error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+I — spawn caravan near nearest town (local test, owned by MainHero).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.I))
            {
                try
                {
                    // Towns are ordered by squared distance from each gate to the main party.
                    // Squaring keeps the same order as true distance without a square root, and
                    // the nearest gate wins.
                    var town = Town.AllTowns.OrderBy(t =>
                            t.Settlement.GatePosition.DistanceSquared(
                                MobileParty.MainParty.Position))
                        .FirstOrDefault();
                    if (town != null)
                    {
                        // The caravan template is the first one in the hero's culture whose
                        // ShipHulls list is null or empty. If the culture has none, the yellow
                        // message is shown and nothing is created.
                        var template = Hero.MainHero.Culture.CaravanPartyTemplates
                            .FirstOrDefault(t => t.ShipHulls == null || !t.ShipHulls.Any());
                        if (template != null)
                        {
                            // The caravan belongs to the main hero and starts at the chosen town's
                            // settlement; the remaining arguments are passed as fixed values.
                            CaravanPartyComponent.CreateCaravanParty(
                                Hero.MainHero, town.Settlement, template, false, null, null, false);
                            InformationManager.DisplayMessage(new InformationMessage(
                                $"[BT] Ctrl+I: caravan spawned at {town.Name}", Colors.Green));
                        }
                        else
                        {
                            InformationManager.DisplayMessage(new InformationMessage(
                                "[BT] Ctrl+I: no caravan template found for culture", Colors.Yellow));
                        }
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+I error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+G — dump army state to log (debug: ghost leader / member names).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.G))
            {
                // The dump goes to the raw log between two marker lines so one dump can be found
                // as a block.
                DiagnosticLog2.Raw("[ARMY DUMP] =====");
                // Only parties that lead their own army pass this filter, so each army is printed
                // exactly once, headed by its leader.
                foreach (var party in Campaign.Current.MobileParties
                    .Where(p => p.Army != null && p.Army.LeaderParty == p))
                {
                    var army = party.Army!;
                    // A party counts as a ghost when its StringId is in the session's ghost id
                    // set. The same test is used for each member below, and the full set is
                    // printed after the loop.
                    var isGhost = CoopSession.GhostPartyIds.Contains(party.StringId);
                    DiagnosticLog2.Raw(
                        $"  Army leader={party.StringId} (ghost={isGhost}) " +
                        $"type={army.ArmyType} kingdom={army.Kingdom?.StringId} " +
                        $"members={army.Parties.Count}");
                    foreach (var member in army.Parties)
                    {
                        var memberIsGhost = CoopSession.GhostPartyIds.Contains(member.StringId);
                        var isMainParty = member == MobileParty.MainParty;
                        DiagnosticLog2.Raw(
                            $"    member={member.StringId} ghost={memberIsGhost} " +
                            $"isMain={isMainParty} attached={member.AttachedTo?.StringId ?? "none"}");
                    }
                }
                DiagnosticLog2.Raw($"  GhostPartyIds: [{string.Join(", ", CoopSession.GhostPartyIds)}]");
                DiagnosticLog2.Raw("[ARMY DUMP] =====");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Army state dumped to log", Colors.Cyan));
            }

            // Ctrl+V — host: attach a client war party to the debug army.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.V) && CoopSession.IsHost)
            {
                try
                {
                    // This key requires the host role in its condition. The helper returns the
                    // text and colour to show, and exceptions fall to the red catch below.
                    TryAttachClientWarPartyToDebugArmy(out var armyMsg, out var armyColor);
                    InformationManager.DisplayMessage(new InformationMessage($"[BT] Ctrl+V: {armyMsg}", armyColor));
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+V error: {ex.Message}", Colors.Red));
                }
            }
        }

        if (CoopSession.IsActive)
        {
            // The captivity ghost despawn check runs only while a session is active, and before
            // the prisoner early return, so it still runs when the local hero is captive.
            HandleCaptivityGhostDespawn();
        }
        EmitVerboseMainPartyIgnoreState();

        var mp = MobileParty.MainParty;
        // Everything below is skipped when there is no main party or the hero is a prisoner: the
        // second hotkey group, all timers and every network send. Snapshots therefore stop while
        // IsPrisoner is true.
        if (mp == null || Hero.MainHero?.IsPrisoner == true) return;
        // The position is read once here. Both the Ctrl+J ghost offset and the world snapshot use
        // these values, so they agree within one tick.
        var localX = mp.Position.X;
        var localY = mp.Position.Y;

        if (CoopSession.EnableDebugHotkeys)
        {
            // Ctrl+B — find nearest active bandit party, teleport near local MainParty.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.B))
            {
                try
                {
                    // Distance is measured in 2D map coordinates. The bandit is moved by +1.5 on
                    // both X and Y, which puts it about 2.12 units away diagonally (the square
                    // root of 1.5² + 1.5² = 4.5).
                    var playerPos = TaleWorlds.CampaignSystem.Party.MobileParty.MainParty.Position.ToVec2();
                    var bandit = Campaign.Current.MobileParties
                        .Where(p => p.IsActive && p.IsBandit && p != TaleWorlds.CampaignSystem.Party.MobileParty.MainParty)
                        .OrderBy(p => p.Position.ToVec2().DistanceSquared(playerPos))
                        .FirstOrDefault();
                    if (bandit == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+B: no active bandit party found on map", Colors.Yellow));
                    }
                    else
                    {
                        var spawnPos = new Vec2(playerPos.X + 1.5f, playerPos.Y + 1.5f);
                        // Assigning Position moves the party directly; no path is followed, so the
                        // bandit appears beside the player on the next frame.
                        bandit.Position = new CampaignVec2(spawnPos, true);
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+B: teleported {bandit.Name} ({bandit.MemberRoster.TotalManCount} troops) nearby",
                            Colors.Green));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+B error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+L — find nearest active lord party, teleport next to local MainParty.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.L))
            {
                try
                {
                    var playerPos2 = TaleWorlds.CampaignSystem.Party.MobileParty.MainParty.Position.ToVec2();
                    var lord = Campaign.Current.MobileParties
                        .Where(p => p.IsActive && p.IsLordParty && p != TaleWorlds.CampaignSystem.Party.MobileParty.MainParty)
                        .OrderBy(p => p.Position.ToVec2().DistanceSquared(playerPos2))
                        .FirstOrDefault();
                    if (lord == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+L: no active lord party found on map", Colors.Yellow));
                    }
                    else
                    {
                        // The lord is placed at +3 on X and Y, roughly 4.24 units away (the square
                        // root of 18), twice as far out as the bandit hotkey places its party.
                        var spawnPos = new Vec2(playerPos2.X + 3f, playerPos2.Y + 3f);
                        lord.Position = new CampaignVec2(spawnPos, true);
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+L: teleported {lord.Name} ({lord.MemberRoster.TotalManCount} troops) to your position",
                            Colors.Green));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+L error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+F — leadership 300 + 500 battanian_fian_champion into MainParty.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.F))
            {
                try
                {
                    // Leadership is set to exactly 300, so a higher existing value is lowered as
                    // well.
                    Hero.MainHero.SetSkillValue(DefaultSkills.Leadership, 300);
                    var fian = global::TaleWorlds.ObjectSystem.MBObjectManager.Instance
                        .GetObject<CharacterObject>("battanian_fian_champion");
                    if (fian == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+F: battanian_fian_champion not found — check unit StringId in spnpccharacters.xml",
                            Colors.Red));
                    }
                    else
                    {
                        // AddToCounts adds to the roster, so any champions already in the party
                        // are kept and 500 more are added on each press.
                        MobileParty.MainParty.MemberRoster.AddToCounts(fian, 500);
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+F: +500 Fian Champions, leadership=300", Colors.Green));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+F error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+J — spawn ghost 5 units east of local player position (positive X, same Y).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.J) && !_spawned)
            {
                // The _spawned flag allows one test ghost at a time. Move target equals position,
                // so the ghost stays put 5 units east, and bearing (1, 0) faces it along positive
                // X. The empty siege and raid ids stand for no siege or raid, the same convention
                // the real snapshot below uses.
                var ghostSnap = new WorldSnapshot
                {
                    PartyId            = "coop_ghost_player2",
                    X                  = localX + 5f,
                    Y                  = localY,
                    MoveTargetX        = localX + 5f,
                    MoveTargetY        = localY,
                    BearingX           = 1f,
                    BearingY           = 0f,
                    Name               = "Player 2 (local test)",
                    TroopCount         = 0,
                    CampaignTimeHours  = CampaignTime.Now.ToHours,
                    ActiveSiegeSettlementId = "",
                    ActiveRaidSettlementId  = ""
                };
                _ghostController.Spawn(ghostSnap);
                _spawned = true;
            }
            // Ctrl+K — despawn the ghost
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.K) && _spawned)
            {
                // Clearing the flag after despawning is what lets Ctrl+J spawn the ghost again.
                _ghostController.Despawn();
                _spawned = false;
            }

            // Ctrl+W — declare war on a kingdom not yet at war (host or client).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.W))
            {
                try
                {
                    // The originator is the player clan's map faction, which is the kingdom when
                    // the clan belongs to one. The target is then the first kingdom in Kingdom.All
                    // that this faction is not at war with.
                    var originator = Clan.PlayerClan?.MapFaction;
                    if (originator == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Ctrl+W: PlayerClan has no faction", Colors.Red));
                    }
                    else
                    {
                        var target = Kingdom.All
                            .FirstOrDefault(k => !originator.IsAtWarWith(k));
                        if (target == null)
                        {
                            InformationManager.DisplayMessage(new InformationMessage(
                                "[BT] Ctrl+W: No neutral kingdom found", Colors.Yellow));
                        }
                        else if (CoopSession.IsClient)
                        {
                            // A client does not change diplomacy locally; it forwards the request
                            // so the host applies it. The host branch declares war directly and
                            // then sends a full kingdom sync, so clients receive the new state.
                            KingdomSyncBehavior.Instance?.ForwardWarDeclarationToHost(
                                originator, target,
                                DeclareWarAction.DeclareWarDetail.Default, true);
                            InformationManager.DisplayMessage(new InformationMessage(
                                $"[BT] Ctrl+W: Forwarded war declaration → {target.Name} (client)",
                                Colors.Red));
                        }
                        else
                        {
                            FactionManager.DeclareWar(originator, target);
                            KingdomSyncBehavior.Instance?.SendFullSync();
                            InformationManager.DisplayMessage(new InformationMessage(
                                $"[BT] Ctrl+W: Declared war on {target.Name} + broadcast (host)",
                                Colors.Red));
                        }
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+W error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+A — stage an AI field battle (local test).
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.A))
            {
                (Instance ?? this).TryStageCtrlAHotkeyAiBattle(
                    out var aiBattleMsg, out var aiBattleColor,
                    out var ctrlACaravan,
                    out var ctrlABandit,
                    false);
                // The helper builds the complete message, including its own prefix, so it is
                // displayed without adding one here.
                InformationManager.DisplayMessage(new InformationMessage(aiBattleMsg, aiBattleColor));
            }

            // Ctrl+H — host: mercenary hotkey clan toggle.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.H)
                && CoopSession.IsHost)
            {
                try
                {
                    // This key is host-only. The helper toggles the mercenary clan and builds the
                    // message text and colour; either result is shown with the Ctrl+H prefix.
                    if (TryToggleMercenaryHotkeyClan(out var mercMsg, out var mercColor))
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+H: {mercMsg}", mercColor));
                    }
                    else
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+H: {mercMsg}", mercColor));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+H error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+X — host-only: sally-out preconditions diagnostic.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.X)
                && CoopSession.IsHost)
            {
                try
                {
                    // This key is host-only. The helper runs the sally-out checks and its text and
                    // colour are shown with the Ctrl+X prefix.
                    if (TryForceSallyOutHotkey(out var sallyMsg, out var sallyColor))
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+X: {sallyMsg}", sallyColor));
                    }
                    else
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+X: {sallyMsg}", sallyColor));
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+X error: {ex.Message}", Colors.Red));
                }
            }

            // Ctrl+Shift+Z — set hero health to 1% (rounded up).
            if (Input.IsKeyDown(InputKey.LeftControl))
            {
                // Either shift key counts. Control is already tested by the enclosing if, so this
                // chord needs Control, Shift and Z together.
                var shiftHeld = Input.IsKeyDown(InputKey.LeftShift)
                                || Input.IsKeyDown(InputKey.RightShift);
                if (shiftHeld && Input.IsKeyPressed(InputKey.Z))
                {
                    try
                    {
                        var hero = Hero.MainHero;
                        if (hero == null)
                        {
                            InformationManager.DisplayMessage(new InformationMessage(
                                "[BT] Ctrl+Shift+Z: MainHero is null", Colors.Red));
                        }
                        else
                        {
                            var oldHp = hero.HitPoints;
                            // Max HP is floored at 1, and the target is 1% of it rounded up, never
                            // below 1. For example, max 120 gives ceil(1.2) = 2, and max 80 gives
                            // ceil(0.8) = 1.
                            var maxHp = Math.Max(1, hero.MaxHitPoints);
                            var target = Math.Max(1, (int)Math.Ceiling(maxHp * 0.01));
                            hero.HitPoints = target;
                            // The wounded limit and wounded flag are logged alongside the HP
                            // change so it can be seen whether the new value fell below the limit.
                            DiagnosticLog2.Debug(
                                "[BT HOTKEY] Ctrl+Shift+Z set hero health "
                                + $"hero={hero.StringId ?? "unknown"} hp={oldHp}->{hero.HitPoints}/{maxHp} "
                                + $"woundedLimit={hero.WoundedHealthLimit} wounded={hero.IsWounded}");
                            InformationManager.DisplayMessage(new InformationMessage(
                                $"[BT] Ctrl+Shift+Z: HP {oldHp} -> {hero.HitPoints}/{maxHp} " +
                                $"(wounded={hero.IsWounded})",
                                Colors.Yellow));
                        }
                    }
                    catch (Exception ex)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Ctrl+Shift+Z error: {ex.Message}", Colors.Red));
                    }
                }
            }

            // Ctrl+E — grant health perks, Athletics 275 and full HP to MainHero.
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.E))
            {
                try
                {
                    var hero = Hero.MainHero;
                    var dev = hero.HeroDeveloper;
                    dev.AddPerk(DefaultPerks.OneHanded.Trainer);
                    dev.AddPerk(DefaultPerks.TwoHanded.ThickHides);
                    dev.AddPerk(DefaultPerks.Medicine.DoctorsOath);
                    dev.AddPerk(DefaultPerks.Medicine.FortitudeTonic);
                    dev.AddPerk(DefaultPerks.Athletics.WellBuilt);
                    dev.AddPerk(DefaultPerks.OneHanded.UnwaveringDefense);
                    dev.AddPerk(DefaultPerks.Medicine.PreventiveMedicine);
                    dev.AddPerk(DefaultPerks.Athletics.MightyBlow);
                    // Athletics is only raised, never lowered; a hero already at 275 or above
                    // keeps their value.
                    if (hero.GetSkillValue(DefaultSkills.Athletics) < 275)
                        hero.SetSkillValue(DefaultSkills.Athletics, 275);
                    // Max hitpoints are computed after the perks and skill change, so any effect
                    // they have in the stats model is included. The result is rounded to the int
                    // that HitPoints takes.
                    var maxHp = MathF.Round(Campaign.Current.Models.CharacterStatsModel
                        .MaxHitpoints(hero.CharacterObject).ResultNumber);
                    hero.HitPoints = maxHp;
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+E: granted health perks, HP → {maxHp}", Colors.Green));
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Ctrl+E error: {ex.Message}", Colors.Red));
                }
            }
        }

        // No network sends happen until the session reports ready. Because the timers advance only
        // below this point, they do not build up during that wait.
        if (!CoopSession.IsSessionReady)
        {
            return;
        }
        // During a native single-player battle all sends stop and the timers pause, so the timers
        // resume from where they were when the battle ends.
        if (CoopSession.InSpNativeBattle)
        {
            return;
        }

        // Both composition timers advance together, and both are reset whenever either the timed
        // path or the change path sends.
        _ghostCompositionTimer += dt;
        _ghostCompositionChangeTimer += dt;

        // Before the first send: every 2 s. Afterwards: the regular interval, or 1 s during a siege.
        var compositionInterval = _ghostCompositionFirstSent
            ? GhostCompositionInterval : GhostCompositionInitialDelay;
        // The one-second siege interval applies only after the first send, so the initial delay is
        // kept even when the player starts inside a siege.
        if (_ghostCompositionFirstSent)
        {
            var inCurrentSiege = MobileParty.MainParty?.BesiegerCamp?.SiegeEvent != null;
            if (inCurrentSiege) compositionInterval = 1f;
        }

        // The composition is built on every tick. A send is triggered either when the main timer
        // reaches the interval, or when the builder returns true and the change timer has reached
        // GhostCompositionChangeInterval. The change path fires only if the timer path did not, so
        // one tick never sends twice.
        var builtComposition = TryBuildGhostComposition(out var ghostComposition, out var signature);
        var sendByTimer = _ghostCompositionTimer >= compositionInterval;
        var sendByChangedSoon = !sendByTimer && builtComposition &&
                                _ghostCompositionChangeTimer >= GhostCompositionChangeInterval;
        if (sendByTimer || sendByChangedSoon)
        {
            _ghostCompositionTimer = 0f;
            _ghostCompositionChangeTimer = 0f;
            _ghostCompositionFirstSent = true;
            // The signature of the composition just sent is stored at the moment of sending,
            // together with resetting both timers and marking the first send done.
            _lastGhostCompositionSignature = signature;
            SendGhostComposition(ghostComposition);
        }

        // Until the first hero-stats packet is built successfully, a build is tried on every tick.
        // After that, packets go out once per HeroStatsInterval, and a failed periodic build just
        // waits for the next interval.
        if (!_heroStatsFirstSent)
        {
            if (TryBuildGhostHeroStats(out var statsPacket))
            {
                SendGhostHeroStats(statsPacket, "initial");
                _heroStatsFirstSent = true;
                _heroStatsTimer = 0f;
            }
        }
        else
        {
            _heroStatsTimer += dt;
            if (_heroStatsTimer >= HeroStatsInterval)
            {
                _heroStatsTimer = 0f;
                if (TryBuildGhostHeroStats(out var statsPacket))
                    SendGhostHeroStats(statsPacket, "periodic");
            }
        }

        // World snapshot and hero data are throttled together: everything below runs at most once
        // per SendInterval, and the timer restarts from zero rather than carrying over the excess.
        _sendTimer += dt;
        if (_sendTimer < SendInterval) return;
        _sendTimer = 0f;

        var mainHero    = Hero.MainHero;
        var moveTarget  = mp.MoveTargetPoint;
        var bearing     = mp.Bearing;
        // An encounter, a map event and a mission are reported as separate flags. The mission flag
        // also counts a native battle or a pending battle link, even before Mission.Current
        // exists.
        var snapEncounter = PlayerEncounter.Current != null;
        var snapMapEvent  = mp.MapEvent != null || MapEvent.PlayerMapEvent != null;
        var snapMission   = Mission.Current != null
            || CoopSession.InSpNativeBattle
            || CoopSession.BattleLinkPending;
        var convoActive = IsLocalConversationActive();
        var mapReady    = IsCampaignMapReady();

        // IsCaptive mirrors Hero.IsPrisoner (or PartyBelongedToAsPrisoner).
        var isCaptive   = mainHero?.IsPrisoner == true
            || mainHero?.PartyBelongedToAsPrisoner != null;

        // IsInBattle: map event or encounter, or a party tracked in a battle.
        var isInBattle = snapMapEvent || snapEncounter;
        // A party that battle membership tracks is reported in battle even with no map event or
        // encounter.
        if (!isInBattle && BattleMembership.IsTrackedParty(mp.StringId))
            isInBattle = true;

        // Mounted when more than half of the troops have a horse.
        var isOnHorse = false;
        // A troop counts as mounted when its character's horse slot is not empty, and each roster
        // element adds its full Number. The test uses integer division: with 10 men, 6 mounted
        // beats 10 / 2 = 5 but 5 does not; with 11 men, 6 beats 5.
        if (mp.MemberRoster.TotalManCount > 0)
        {
            var mountedCount = 0;
            foreach (var element in mp.MemberRoster.GetTroopRoster())
            {
                if (element.Character?.Equipment != null
                    && !element.Character.Equipment[EquipmentIndex.Horse].IsEmpty)
                {
                    mountedCount += element.Number;
                }
            }
            isOnHorse = mountedCount > mp.MemberRoster.TotalManCount / 2;
        }

        // The three codes are recomputed on every send, and hero data is rebroadcast only on the
        // first send or when one of them differs from the last one sent. Body properties, culture
        // and gender are sent but not compared, so a change to those alone does not trigger a
        // resend.
        var battleEquipmentCode   = mainHero?.BattleEquipment?.CalculateEquipmentCode() ?? "";
        var civilianEquipmentCode = mainHero?.CivilianEquipment?.CalculateEquipmentCode() ?? "";
        var bannerCode            = mainHero?.ClanBanner?.BannerCode ?? "";
        if (!_heroDataSent
            || battleEquipmentCode != _lastBattleEquipmentCode
            || civilianEquipmentCode != _lastCivilianEquipmentCode
            || bannerCode != _lastBannerCode)
        {
            _heroDataSent = true;
            _lastBattleEquipmentCode = battleEquipmentCode;
            _lastCivilianEquipmentCode = civilianEquipmentCode;
            _lastBannerCode = bannerCode;
            var heroData = new PlayerHeroDataPacket
            {
                PartyId               = mp.StringId,
                BodyPropertiesXml     = mainHero?.BodyProperties.ToString() ?? "",
                CultureId             = mainHero?.Culture?.StringId ?? "",
                IsFemale              = mainHero?.IsFemale ?? false,
                BannerCode            = bannerCode,
                BattleEquipmentCode   = battleEquipmentCode,
                CivilianEquipmentCode = civilianEquipmentCode
            };
            var heroDataBytes = PacketSerializer.SerializePlayerHeroData(heroData);
            // Only the role that exists sends: a host broadcasts reliably to clients, a client
            // sends to the host. The host also hands the packet to its own dispatcher so the host
            // side processes its own hero data the same way.
            CoopSession.Server?.BroadcastRawReliable(heroDataBytes);
            CoopSession.Client?.SendRaw(heroDataBytes);
            if (CoopSession.IsHost)
                Diagnostics.PacketDispatcher.GetInstance().HandlePlayerHeroData(heroData);
        }

        // Each field comes from values read earlier in this tick. Missing settlement, siege or
        // raid ids are sent as empty strings, and the hero's name falls back to the party name.
        var wsnap = new WorldSnapshot
        {
            PartyId          = mp.StringId,
            X                = localX,
            Y                = localY,
            MoveTargetX      = moveTarget.X,
            MoveTargetY      = moveTarget.Y,
            BearingX         = bearing.X,
            BearingY         = bearing.Y,
            Name             = mainHero?.Name?.ToString() ?? mp.Name.ToString(),
            TroopCount       = mp.MemberRoster.TotalManCount,
            CampaignTimeHours = CampaignTime.Now.ToHours,
            IsOnHorse         = isOnHorse,
            CurrentSettlementId = mp.CurrentSettlement?.StringId ?? "",
            IsInBattle        = isInBattle,
            Speed             = mp.Speed,
            ActiveSiegeSettlementId = mp.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
            ActiveRaidSettlementId = RaidSyncBehavior.Instance?.GetLocalRaidSettlementIdForWorldSnapshot() ?? "",
            ActiveEncounter   = snapEncounter,
            ActiveMapEvent    = snapMapEvent,
            ActiveMission     = snapMission,
            ActiveConversation = convoActive,
            MapStateReady     = mapReady,
            IsCaptive         = isCaptive
        };
        // The siege id is logged only when it differs from the last logged value, so the log shows
        // transitions rather than one line per snapshot. A null id is stored as an empty string so
        // it compares equal to none.
        if (!string.Equals(_lastLoggedActiveSiegeSettlementId, wsnap.ActiveSiegeSettlementId, StringComparison.Ordinal))
        {
            var side = CoopSession.IsHost ? "Host" : CoopSession.IsClient ? "Client" : "Unknown";
            DiagnosticLog2.Siege(
                $"[SIEGE] {side}: world snapshot siege transition party={mp.StringId} " +
                $"settlement={(string.IsNullOrEmpty(wsnap.ActiveSiegeSettlementId) ? "<none>" : wsnap.ActiveSiegeSettlementId)} " +
                $"troops={wsnap.TroopCount} battle={wsnap.IsInBattle} settlementCtx={(string.IsNullOrEmpty(wsnap.CurrentSettlementId) ? "<none>" : wsnap.CurrentSettlementId)}");
            _lastLoggedActiveSiegeSettlementId = wsnap.ActiveSiegeSettlementId ?? "";
        }

        // Raid transitions are tracked the same way in their own field, and written through the
        // same siege log channel with a RAID tag.
        if (!string.Equals(_lastLoggedActiveRaidSettlementId, wsnap.ActiveRaidSettlementId, StringComparison.Ordinal))
        {
            var side = CoopSession.IsHost ? "Host" : CoopSession.IsClient ? "Client" : "Unknown";
            DiagnosticLog2.Siege(
                $"[RAID] {side}: world snapshot raid transition party={mp.StringId} " +
                $"settlement={(string.IsNullOrEmpty(wsnap.ActiveRaidSettlementId) ? "<none>" : wsnap.ActiveRaidSettlementId)} " +
                $"troops={wsnap.TroopCount} battle={wsnap.IsInBattle} settlementCtx={(string.IsNullOrEmpty(wsnap.CurrentSettlementId) ? "<none>" : wsnap.CurrentSettlementId)}");
            _lastLoggedActiveRaidSettlementId = wsnap.ActiveRaidSettlementId ?? "";
        }
        // The snapshot follows the same role pattern as the hero data. On the host it is also
        // dispatched locally, so the host's own party goes through the same handler path as remote
        // snapshots.
        CoopSession.Server?.BroadcastWorldSnapshot(wsnap);
        CoopSession.Client?.SendWorldSnapshot(wsnap);
        if (CoopSession.IsHost)
            Diagnostics.PacketDispatcher.GetInstance().HandleWorldSnapshot(wsnap);
    }
}
