// Stand-in for the game's API (stand-in only, no game counterpart): the campaign's data in plain XML.
// Build creates a campaign's objects from it through the stand-in's own factories (a new game's data
// file or a save's payload); Capture writes the running campaign back in the same form, which is what
// SaveHandler.SaveAs puts after the save's MetaData header, so a save the host writes is what a client
// builds. The form: <Campaign id time mainHero playerClan> with Cultures (their basic troops and party
// template), Characters (troops and templates), Kingdoms, Clans, Heroes, WorkshopTypes, CraftingTemplates
// (their build orders and pieces), Settlements (Town, Castle, Village, Hideout; a town's Workshops),
// Stances, Parties (Lord, Garrison, Militia, Villager, Bandit, with their troops and prisoners) and
// Behaviors (the values each behavior keeps in SyncData).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public static class CampaignData
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>Creates the data's objects in <see cref="Campaign.Current"/> and sets the main hero, his
        /// clan and party, the clock and the game's id (a new one when the data has none).</summary>
        public static void Build(XDocument document)
        {
            Campaign campaign = Campaign.Current;
            XElement root = document.Root;
            campaign.UniqueGameId = (string)root.Attribute("id") ?? Guid.NewGuid().ToString("N");
            campaign.CampaignTimeNow = CampaignTime.Hours(Float(root, "time"));

            // The game's skills and perks belong to every game's objects, also a game started after another.
            foreach (TaleWorlds.Core.SkillObject skill in DefaultSkills.All) MBObjectManager.Instance.RegisterObject(skill);
            DefaultPerks.EnsureInitialized();
            foreach (PerkObject perk in PerkObject.Made) MBObjectManager.Instance.RegisterObject(perk);

            foreach (XElement e in Items(root, "Cultures"))
                MBObjectManager.Instance.RegisterObject(new CultureObject(Id(e)) { Name = Text(e) });

            foreach (XElement e in Items(root, "Characters"))
            {
                CharacterObject troop = CharacterObject.CreateFrom(Id(e));
                troop.Name = Text(e);
                troop.Culture = Find<CultureObject>(e, "culture");
                troop.Tier = Int(e, "tier");
                troop.Level = Int(e, "level", 1);
                troop.Occupation = Enum<Occupation>(e, "occupation");
                troop.IsBasicTroop = Bool(e, "basic");
                troop.IsFemale = Bool(e, "female");
                campaign.AddCharacter(troop);
            }
            foreach (XElement e in Items(root, "Cultures"))
            {
                CultureObject culture = MBObjectManager.Instance.GetObject<CultureObject>(Id(e));
                culture.BasicTroop = Find<CharacterObject>(e, "basicTroop");
                culture.EliteBasicTroop = Find<CharacterObject>(e, "eliteTroop");
                foreach (XElement caravan in e.Elements("CaravanTemplate"))
                    culture.CaravanPartyTemplates.Add(Template(caravan));
                XElement template = e.Element("PartyTemplate");
                if (template == null) continue;
                culture.DefaultPartyTemplate = Template(template);
            }

            foreach (XElement e in Items(root, "Kingdoms"))
            {
                Kingdom kingdom = Kingdom.CreateKingdom(Id(e));
                kingdom.Name = Text(e);
                kingdom.InformalName = Text(e);
                kingdom.Culture = Find<CultureObject>(e, "culture");
            }

            foreach (XElement e in Items(root, "Clans"))
            {
                Clan clan = Clan.CreateClan(Id(e));
                clan.ChangeClanName(Text(e), Text(e));
                clan.Culture = Find<CultureObject>(e, "culture");
                clan.Kingdom = Find<Kingdom>(e, "kingdom");
                clan.AddRenown(Float(e, "renown"), false);
                clan.Influence = Float(e, "influence");
                clan.IsBanditFaction = Bool(e, "bandit");
            }

            foreach (XElement e in Items(root, "Heroes"))
            {
                Hero hero = Hero.CreateHero(Id(e));
                hero.SetName(Text(e), new TextObject((string)e.Attribute("firstName") ?? Text(e).ToString()));
                hero.Clan = Find<Clan>(e, "clan");
                hero.CompanionOf = Find<Clan>(e, "companionOf");
                hero.Culture = Find<CultureObject>(e, "culture");
                hero.IsFemale = Bool(e, "female");
                hero.Occupation = Enum<Occupation>(e, "occupation");
                hero.Gold = Int(e, "gold");
                hero.Level = Int(e, "level", 1);
                hero.HitPoints = Int(e, "hitPoints", hero.MaxHitPoints);
                hero.SetBirthDay(CampaignTime.Hours(Float(e, "birthDay", (float)CampaignTime.YearsFromNow(-30f).ToHours)));
                hero.ChangeState(Enum(e, "state", Hero.CharacterStates.Active));
                campaign.AddCharacter(hero.CharacterObject);
            }
            foreach (XElement e in Items(root, "Heroes"))
            {
                Hero hero = Hero.Find(Id(e));
                hero.Spouse = Hero.Find((string)e.Attribute("spouse"));
                hero.Father = Hero.Find((string)e.Attribute("father"));
                hero.Mother = Hero.Find((string)e.Attribute("mother"));
            }
            foreach (XElement e in Items(root, "Clans"))
                Clan.All.First(c => c.StringId == Id(e)).SetLeader(Hero.Find((string)e.Attribute("leader")));
            foreach (XElement e in Items(root, "Kingdoms"))
                Kingdom.All.First(k => k.StringId == Id(e)).RulingClan = Find<Clan>(e, "rulingClan");

            foreach (XElement e in Items(root, "WorkshopTypes"))
                MBObjectManager.Instance.RegisterObject(new WorkshopType(Id(e)) { Name = Text(e) });
            foreach (XElement e in Items(root, "Items"))
                if (MBObjectManager.Instance.GetObject<TaleWorlds.Core.ItemObject>(Id(e)) == null)
                    MBObjectManager.Instance.RegisterObject(new TaleWorlds.Core.ItemObject(Id(e)) { Name = Text(e) });

            foreach (XElement e in Items(root, "CraftingTemplates"))
            {
                CraftingTemplate template = MBObjectManager.Instance.RegisterObject(new CraftingTemplate(Id(e)));
                template.BuildOrders = ((string)e.Attribute("buildOrders"))?.Split(' ').Select(System.Enum.Parse<CraftingPiece.PieceTypes>).ToArray();
                foreach (XElement p in e.Elements("Piece"))
                    template.Pieces.Add(MBObjectManager.Instance.GetObject<CraftingPiece>(Id(p)) ?? MBObjectManager.Instance.RegisterObject(
                        new CraftingPiece(Id(p)) { PieceType = Enum<CraftingPiece.PieceTypes>(p, "type"), IsGivenByDefault = Bool(p, "default") }));
            }

            foreach (XElement e in Items(root, "Settlements"))
            {
                Settlement settlement = Settlement.CreateSettlement(Id(e));
                settlement.Name = Text(e);
                settlement.Culture = Find<CultureObject>(e, "culture");
                settlement.Position = Position(e);
                settlement.GatePosition = settlement.Position;
                settlement.OwnerClan = Find<Clan>(e, "owner");
                string type = (string)e.Attribute("type");
                if (type == "Village")
                    settlement.SetSettlementComponent(new Village { Hearth = Float(e, "hearth", 100f) });
                else if (type == "Hideout")
                    settlement.SetSettlementComponent(new Hideout());
                else
                    settlement.SetSettlementComponent(new Town { IsCastle = type == "Castle", Prosperity = Float(e, "prosperity", 1000f) });
                if (settlement.Town == null) continue;
                settlement.Town.Workshops = e.Elements("Workshop").Select((w, i) =>
                {
                    var workshop = new Workshop(settlement, "workshop_" + i);
                    workshop.ChangeOwnerOfWorkshop(Hero.Find((string)w.Attribute("owner")), Find<WorkshopType>(w, "type"), Int(w, "capital"));
                    return workshop;
                }).ToArray();
            }
            foreach (XElement e in Items(root, "Settlements").Where(s => s.Attribute("bound") != null))
                Settlement.Find(Id(e)).Village.Bound = Settlement.Find((string)e.Attribute("bound"));
            foreach (XElement e in Items(root, "Clans").Where(c => c.Attribute("home") != null))
                Clan.All.First(c => c.StringId == Id(e)).InitialHomeSettlement = Settlement.Find((string)e.Attribute("home"));
            foreach (XElement e in Items(root, "Heroes").Where(h => h.Attribute("settlement") != null))
                Settlement.Find((string)e.Attribute("settlement")).AddHeroWithoutParty(Hero.Find(Id(e)));
            foreach (Hero hero in Hero.AllAliveHeroes) hero.UpdateHomeSettlement();

            foreach (XElement e in Items(root, "Stances"))
            {
                IFaction faction1 = Faction((string)e.Attribute("faction1"));
                IFaction faction2 = Faction((string)e.Attribute("faction2"));
                if (Bool(e, "war")) FactionManager.DeclareWar(faction1, faction2);
                else FactionManager.SetNeutral(faction1, faction2);
            }

            foreach (XElement e in Items(root, "Parties"))
            {
                Settlement home = Settlement.Find((string)e.Attribute("home"));
                MobileParty party;
                switch ((string)e.Attribute("type"))
                {
                    case "Garrison": party = GarrisonPartyComponent.CreateGarrisonParty(Id(e), home); break;
                    case "Militia": party = MilitiaPartyComponent.CreateMilitiaParty(Id(e), home); break;
                    case "Villager": party = VillagerPartyComponent.CreateVillagerParty(Id(e), home.Village); break;
                    case "Bandit": party = BanditPartyComponent.CreateLooterParty(Id(e), Find<Clan>(e, "clan"), home, false, null, Position(e)); break;
                    default:
                        Hero owner = Hero.Find((string)e.Attribute("owner"));
                        party = LordPartyComponent.CreateLordParty(Id(e), owner, Position(e), 0f, null, Hero.Find((string)e.Attribute("leader")) ?? owner);
                        party.StringId = Id(e); // the party keeps the id it was saved with
                        break;
                }
                party.Position = Position(e);
                party.CurrentSettlement = Settlement.Find((string)e.Attribute("settlement"));
                // a lord or bandit party in a settlement went there, and holds that order while it stays
                if (party.CurrentSettlement != null && !party.IsGarrison && !party.IsMilitia) party.SetMoveGoToSettlement(party.CurrentSettlement, MobileParty.NavigationType.Default, false);
                if (party.LeaderHero != null) party.LeaderHero.CurrentSettlement = party.CurrentSettlement;
                FillRoster(party, party.MemberRoster, e.Elements("Troop"));
                FillRoster(party, party.PrisonRoster, e.Elements("Prisoner"));
            }

            Hero.MainHero = Hero.Find((string)root.Attribute("mainHero"));
            Clan.PlayerClan = Find<Clan>(root, "playerClan") ?? Hero.MainHero?.Clan;
            MobileParty.MainParty = Hero.MainHero?.PartyBelongedTo;
        }

        /// <summary>Gives each behavior of <see cref="Campaign.Current"/> the values it kept in the data.</summary>
        public static void LoadBehaviorData(XDocument document)
        {
            foreach (CampaignBehaviorBase behavior in Campaign.Current.CampaignBehaviors)
            {
                XElement saved = Items(document.Root, "Behaviors").FirstOrDefault(b => Id(b) == behavior.StringId);
                if (saved != null)
                    behavior.SyncData(new DataStore(saved, false));
            }
        }

        /// <summary>Writes <see cref="Campaign.Current"/> in the form Build reads.</summary>
        public static XDocument Capture()
        {
            Campaign campaign = Campaign.Current;
            var root = new XElement("Campaign",
                new XAttribute("id", campaign.UniqueGameId ?? ""),
                Attr("time", (float)campaign.CampaignTimeNow.ToHours),
                Attr("mainHero", Hero.MainHero?.StringId),
                Attr("playerClan", Clan.PlayerClan?.StringId));

            IEnumerable<CultureObject> cultures = MBObjectManager.Instance.GetObjectTypeList<CultureObject>();
            root.Add(new XElement("Cultures", cultures.Select(c => new XElement("Culture", Attr("id", c.StringId), Attr("name", c.Name),
                Attr("basicTroop", c.BasicTroop?.StringId), Attr("eliteTroop", c.EliteBasicTroop?.StringId),
                c.CaravanPartyTemplates.Select(t => new XElement("CaravanTemplate", Attr("id", t.StringId),
                    t.Stacks.Select(s => new XElement("Stack", Attr("troop", s.Character?.StringId), Attr("min", s.MinValue), Attr("max", s.MaxValue))))),
                c.DefaultPartyTemplate == null ? null : new XElement("PartyTemplate", Attr("id", c.DefaultPartyTemplate.StringId),
                    c.DefaultPartyTemplate.Stacks.Select(t => new XElement("Stack", Attr("troop", t.Character?.StringId), Attr("min", t.MinValue), Attr("max", t.MaxValue))))))));

            root.Add(new XElement("Characters", campaign.Characters.Where(c => !c.IsHero).Select(c => new XElement("Character",
                Attr("id", c.StringId), Attr("name", c.Name), Attr("culture", c.Culture?.StringId), Attr("tier", c.Tier), Attr("level", c.Level),
                Attr("occupation", c.Occupation), Attr("basic", c.IsBasicTroop), Attr("female", c.IsFemale)))));

            root.Add(new XElement("Kingdoms", campaign.Kingdoms.Select(k => new XElement("Kingdom",
                Attr("id", k.StringId), Attr("name", k.Name), Attr("culture", k.Culture?.StringId), Attr("rulingClan", k.RulingClan?.StringId)))));

            root.Add(new XElement("Clans", campaign.Clans.Select(c => new XElement("Clan",
                Attr("id", c.StringId), Attr("name", c.Name), Attr("culture", c.Culture?.StringId), Attr("kingdom", c.Kingdom?.StringId),
                Attr("leader", c.Leader?.StringId), Attr("renown", c.Renown), Attr("influence", c.Influence), Attr("home", c.InitialHomeSettlement?.StringId),
                Attr("bandit", c.IsBanditFaction)))));

            root.Add(new XElement("Heroes", campaign.AliveHeroes.Concat(campaign.DeadOrDisabledHeroes).Select(h => new XElement("Hero",
                Attr("id", h.StringId), Attr("name", h.Name), Attr("firstName", h.FirstName), Attr("clan", h.Clan?.StringId), Attr("companionOf", h.CompanionOf?.StringId),
                Attr("culture", h.Culture?.StringId), Attr("female", h.IsFemale), Attr("occupation", h.Occupation), Attr("gold", h.Gold),
                Attr("level", h.Level), Attr("hitPoints", h.HitPoints), Attr("birthDay", (float)h.BirthDay.ToHours), Attr("state", h.HeroState),
                Attr("spouse", h.Spouse?.StringId), Attr("father", h.Father?.StringId), Attr("mother", h.Mother?.StringId),
                Attr("settlement", h.PartyBelongedTo == null ? h.StayingInSettlement?.StringId : null)))));

            root.Add(new XElement("WorkshopTypes", MBObjectManager.Instance.GetObjectTypeList<WorkshopType>().Select(t => new XElement("WorkshopType", Attr("id", t.StringId), Attr("name", t.Name)))));
            root.Add(new XElement("Items", MBObjectManager.Instance.GetObjectTypeList<TaleWorlds.Core.ItemObject>().Where(i => !i.IsCraftedByPlayer).Select(i => new XElement("Item", Attr("id", i.StringId), Attr("name", i.Name)))));

            root.Add(new XElement("CraftingTemplates", CraftingTemplate.All.Select(t => new XElement("CraftingTemplate", Attr("id", t.StringId),
                t.BuildOrders == null ? null : Attr("buildOrders", string.Join(" ", t.BuildOrders)),
                t.Pieces.Select(p => new XElement("Piece", Attr("id", p.StringId), Attr("type", p.PieceType), Attr("default", p.IsGivenByDefault)))))));

            root.Add(new XElement("Settlements", campaign.Settlements.Where(s => s.Town != null || s.Village != null || s.IsHideout).Select(s => new XElement("Settlement",
                Attr("id", s.StringId), Attr("name", s.Name), Attr("type", s.IsVillage ? "Village" : s.IsHideout ? "Hideout" : s.IsCastle ? "Castle" : "Town"),
                Attr("culture", s.Culture?.StringId), Attr("owner", s.IsVillage ? null : s.OwnerClan?.StringId), Attr("bound", s.Village?.Bound?.StringId),
                Attr("x", s.Position.x), Attr("y", s.Position.y),
                s.Town != null ? Attr("prosperity", s.Town.Prosperity) : Attr("hearth", s.Village?.Hearth),
                s.Town?.Workshops.Select(w => new XElement("Workshop", Attr("type", w.WorkshopType?.StringId), Attr("owner", w.Owner?.StringId), Attr("capital", w.Capital)))))));

            root.Add(new XElement("Stances", campaign.FactionManager.Stances.Where(l => l.IsAtWar).Select(l => new XElement("Stance",
                Attr("faction1", l.Faction1.StringId), Attr("faction2", l.Faction2.StringId), Attr("war", true)))));

            root.Add(new XElement("Parties", campaign.MobileParties.Where(p => PartyType(p) != null).Select(p => new XElement("Party",
                Attr("id", p.StringId), Attr("type", PartyType(p)), Attr("owner", p.LordPartyComponent?.Owner?.StringId),
                Attr("leader", p.LordPartyComponent?.Leader?.StringId), Attr("home", p.LordPartyComponent == null ? p.HomeSettlement?.StringId : null), Attr("clan", p.IsBandit ? p.ActualClan?.StringId : null),
                Attr("settlement", p.CurrentSettlement?.StringId), Attr("x", p.Position.x), Attr("y", p.Position.y),
                Roster("Troop", p.MemberRoster), Roster("Prisoner", p.PrisonRoster)))));

            root.Add(new XElement("Behaviors", campaign.CampaignBehaviors.Select(b =>
            {
                var saved = new XElement("Behavior", Attr("id", b.StringId));
                b.SyncData(new DataStore(saved, true));
                return saved;
            }).Where(b => b.HasElements)));
            return new XDocument(root);
        }

        private static string PartyType(MobileParty party) =>
            party.IsLordParty ? "Lord" : party.IsGarrison ? "Garrison" : party.IsMilitia ? "Militia" : party.IsVillager ? "Villager" : party.IsBandit ? "Bandit" : null;

        private static IEnumerable<XElement> Roster(string name, TroopRoster roster) =>
            roster.GetTroopRoster().Select(t => new XElement(name, Attr("id", t.Character.StringId), Attr("count", t.Number), Attr("wounded", t.WoundedNumber)));

        /// <summary>Adds the troops to the roster; a hero joins the party (a leader already in it is skipped).</summary>
        private static void FillRoster(MobileParty party, TroopRoster roster, IEnumerable<XElement> troops)
        {
            foreach (XElement e in troops)
            {
                Hero hero = Hero.Find(Id(e));
                CharacterObject character = hero?.CharacterObject ?? CharacterObject.Find(Id(e));
                if (character == null || (hero != null && roster.Contains(character))) continue;
                roster.AddToCounts(character, Int(e, "count", 1), false, Int(e, "wounded"));
                if (hero == null) continue;
                if (roster.IsPrisonRoster) hero.PartyBelongedToAsPrisoner = party.Party;
                else hero.PartyBelongedTo = party;
            }
        }

        private static IEnumerable<XElement> Items(XElement root, string list) => root.Element(list)?.Elements() ?? Enumerable.Empty<XElement>();
        private static string Id(XElement e) => (string)e.Attribute("id");

        private static PartyTemplateObject Template(XElement e)
        {
            PartyTemplateObject template = MBObjectManager.Instance.RegisterObject(new PartyTemplateObject(Id(e)));
            foreach (XElement stack in e.Elements("Stack"))
                template.Stacks.Add(new PartyTemplateStack(Find<CharacterObject>(stack, "troop"), Int(stack, "min"), Int(stack, "max")));
            return template;
        }
        private static TextObject Text(XElement e) => new TextObject((string)e.Attribute("name") ?? Id(e));
        private static int Int(XElement e, string name, int fallback = 0) => e.Attribute(name) == null ? fallback : int.Parse((string)e.Attribute(name), Invariant);
        private static float Float(XElement e, string name, float fallback = 0f) => e.Attribute(name) == null ? fallback : float.Parse((string)e.Attribute(name), Invariant);
        private static bool Bool(XElement e, string name) => (bool?)e.Attribute(name) ?? false;
        private static T Enum<T>(XElement e, string name, T fallback = default) where T : struct => System.Enum.TryParse((string)e.Attribute(name), out T value) ? value : fallback;
        private static CampaignVec2 Position(XElement e) => new CampaignVec2(new Vec2(Float(e, "x"), Float(e, "y")), true);
        private static T Find<T>(XElement e, string name) where T : MBObjectBase => MBObjectManager.Instance.GetObject<T>((string)e.Attribute(name));
        private static IFaction Faction(string id) => (IFaction)Kingdom.All.FirstOrDefault(k => k.StringId == id) ?? Clan.All.FirstOrDefault(c => c.StringId == id);

        /// <summary>An attribute with the value in invariant form; none for a null value.</summary>
        private static XAttribute Attr(string name, object value) =>
            value == null ? null : new XAttribute(name, value is IFormattable f ? f.ToString(null, Invariant) : value is bool b ? (b ? "true" : "false") : value.ToString());

        /// <summary>The behavior values as Value elements (key, text escaped as in a URI, since a value may hold
        /// characters XML can't); values of other than plain types are left out.</summary>
        private sealed class DataStore : IDataStore
        {
            private readonly XElement _behavior;

            public DataStore(XElement behavior, bool isSaving)
            {
                _behavior = behavior;
                IsSaving = isSaving;
            }

            public bool IsSaving { get; }
            public bool IsLoading => !IsSaving;

            public bool SyncData<T>(string key, ref T data)
            {
                if (IsSaving)
                {
                    if (!(data is IConvertible)) return false;
                    _behavior.Add(new XElement("Value", new XAttribute("key", key), Uri.EscapeDataString(Convert.ToString(data, Invariant))));
                    return true;
                }
                XElement saved = _behavior.Elements("Value").FirstOrDefault(v => (string)v.Attribute("key") == key);
                if (saved == null) return false;
                string text = Uri.UnescapeDataString(saved.Value);
                data = typeof(T).IsEnum ? (T)System.Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), Invariant);
                return true;
            }
        }
    }
}
