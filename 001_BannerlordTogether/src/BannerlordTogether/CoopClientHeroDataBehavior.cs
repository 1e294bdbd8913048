/*
 * Keeps the hero data a client was given, as a base-64 serialized HeroCreationDataPacket stored in
 * the campaign save, and writes that data onto a Hero. Reads and HasHeroData go to
 * CoopClientCharacterRosterBehavior whenever the current campaign has one, and fall back to the
 * saved string otherwise; SetHeroData writes to both. ApplyHeroData always sets name, gender,
 * culture, body and age, adds attributes, skills, focus, development points, equipment and banner
 * only when includeMutableState is true, and then always applies clan identity. The behavior also
 * tells SaveTransferCoordinator when character creation finishes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using BannerlordTogether;
using BannerlordTogether.Packets;
using BannerlordTogether.Network;
using Authority;
using Diagnostics;

namespace BannerlordTogether
{
    /// <summary>
    /// Client campaign behavior that persists the server-assigned hero data and
    /// applies it to a hero on request.
    /// </summary>
    public class CoopClientHeroDataBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Key under which the string is stored in the campaign save; a save written under another
        /// key is not read back into this field.
        /// </summary>
        private const string SaveKey = "bt_client_hero_data";

        // Base-64 encoded HeroCreationDataPacket, persisted in the save.
        // Still populated by SetHeroData for compat; reads prefer the
        // per-session CoopClientCharacterRosterBehavior when it is available.
        private string _heroDataBase64 = "";

        /// <summary>
        /// Shared by all instances because it is static. It stays null until EnsureAttributeSetter
        /// finds the private method, and while it is null ApplyAttributes does nothing.
        /// </summary>
        private static MethodInfo _setAttributeValueInternal;

        public override void RegisterEvents()
        {
            // A non-serialized listener is not stored in the save, so it is registered again each
            // time RegisterEvents runs.
            CampaignEvents.OnCharacterCreationIsOverEvent.AddNonSerializedListener(this, OnCharacterCreationIsOver);
        }

        private void OnCharacterCreationIsOver()
        {
            SaveTransferCoordinator.OnCharacterCreationFinished();
        }

        public override void SyncData(IDataStore dataStore)
        {
            // The same ref call fills the field when a save loads and writes it out when the game
            // saves.
            dataStore.SyncData(SaveKey, ref _heroDataBase64);
        }

        // ── Public accessors ────────────────────────────────────────────

        /// <summary>
        /// Legacy campaign-save payload.
        /// </summary>
        internal string LegacyHeroDataBase64 => _heroDataBase64;

        /// <summary>
        /// True if hero data is available.  Delegates to the per-session roster
        /// behavior; falls back to the legacy save string when the roster
        /// behavior isn't available.
        /// </summary>
        public bool HasHeroData
        {
            get
            {
                // With no current campaign the null-conditional gives null, so the legacy string
                // decides the answer.
                var roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
                if (roster != null)
                    return roster.HasActiveHeroData();
                // A string that is empty or only whitespace counts as no data.
                return !string.IsNullOrWhiteSpace(_heroDataBase64);
            }
        }

        /// <summary>Try to deserialise the stored hero data.  Session roster first.</summary>
        public bool TryGetHeroData(out HeroCreationDataPacket data)
        {
            // Assigned first so the out value is set on every false return.
            data = default;

            var roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
            if (roster != null)
                return roster.TryGetActiveHeroData(out data);

            if (string.IsNullOrWhiteSpace(_heroDataBase64))
                return false;

            // Bad base-64 or a packet that fails to deserialize is logged with the string length
            // only and turned into false rather than thrown.
            try
            {
                byte[] bytes = Convert.FromBase64String(_heroDataBase64);
                data = PacketSerializer.DeserializeHeroCreationData(bytes);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[HERO] TryGetHeroData failed len=" + _heroDataBase64.Length +
                          " error=" + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Persist new hero data — writes the per-session roster AND the legacy save string.</summary>
        public void SetHeroData(HeroCreationDataPacket data)
        {
            // Serialization runs before any store changes, so if it throws, both the saved string
            // and the roster stay as they were.
            byte[] bytes = PacketSerializer.SerializeHeroCreationData(data);
            _heroDataBase64 = Convert.ToBase64String(bytes);

            var roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
            // With no roster behavior, only the legacy save string is updated.
            roster?.SetActiveHeroData(data);
        }

        // ── Hero identity application ───────────────────────────────────

        /// <summary>
        /// Apply the stored hero data to the current MainHero immediately.
        /// </summary>
        public bool ApplyHeroDataToMainHero(bool includeMutableState = true)
        {
            // Returns false without touching the hero when neither store yields data.
            if (!TryGetHeroData(out var data))
                return false;

            // If Hero.MainHero is null, ApplyHeroData returns at once but this method still
            // reports true.
            ApplyHeroData(data, Hero.MainHero, includeMutableState);
            return true;
        }

        /// <summary>
        /// Apply a <see cref="HeroCreationDataPacket"/> to the given hero.
        /// </summary>
        public static void ApplyHeroData(HeroCreationDataPacket data, Hero hero, bool includeMutableState = true)
        {
            // A null hero makes the whole call a no-op.
            if (hero == null)
                return;

            // Diagnostic: incoming equipment code lengths.
            DiagnosticLog2.Debug("[HERO] ApplyHeroData mutable=" + (includeMutableState ? 1 : 0) + " " +
                      $"battleCodeLen={data.BattleEquipmentCode?.Length ?? 0} " +
                      $"civCodeLen={data.CivilianEquipmentCode?.Length ?? 0}");

            // Identity
            string fullName = data.FullName ?? "";
            // A blank short name falls back to the full name, e.g. FullName "Aric" with ShortName
            // "" sets both names to "Aric"; a null FullName becomes an empty name.
            string shortName = string.IsNullOrWhiteSpace(data.ShortName) ? fullName : data.ShortName;
            hero.SetName(new TextObject(fullName), new TextObject(shortName));
            hero.IsFemale = data.IsFemale;

            // Culture
            if (!string.IsNullOrEmpty(data.CultureId))
            {
                // An unknown culture id leaves the hero's current culture in place.
                var culture = MBObjectManager.Instance.GetObject<CultureObject>(data.CultureId);
                if (culture != null)
                    hero.Culture = culture;
            }

            // Body
            if (!string.IsNullOrEmpty(data.BodyPropertiesXml)
                && BodyProperties.FromString(data.BodyPropertiesXml, out var bodyProps))
            {
                // Player character: use the game's player body properties API.
                var playerChar = hero.CharacterObject;
                // The player character goes through its own update call, which keeps its existing
                // race; other heroes get static properties, weight and build set on the hero. A
                // body string that fails to parse skips the body entirely.
                if (playerChar != null && playerChar.IsPlayerCharacter)
                {
                    playerChar.UpdatePlayerCharacterBodyProperties(
                        bodyProps, playerChar.Race, data.IsFemale);
                    DiagnosticLog2.Debug("[HERO] UpdatePlayerCharacterBodyProperties race=" + playerChar.Race +
                              " female=" + data.IsFemale + " age=" + bodyProps.Age.ToString("0.0"));
                }
                else
                {
                    // For non player heroes, use the hero API directly.
                    hero.StaticBodyProperties = bodyProps.StaticProperties;
                    hero.Weight = bodyProps.DynamicProperties.Weight;
                    hero.Build = bodyProps.DynamicProperties.Build;
                }
            }

            // Age — restore birthday so Hero.Age returns the original value.
            if (data.Age > 0f)
            {
                // A negative year count puts the birthday in the past, e.g. Age 25 sets it 25
                // years before now; an Age of zero or less keeps the existing birthday.
                hero.SetBirthDay(CampaignTime.YearsFromNow(-data.Age));
            }

            // When false, attributes, skills, focus, points, equipment and the hero banner stay as
            // they are; identity above and clan data below are still applied.
            if (includeMutableState)
            {
                // Attributes
                ApplyAttributes(hero, data);

                // Skills & focus
                ApplySkillsAndFocus(hero, data);

                // Development points
                if (hero.HeroDeveloper != null)
                {
                    // Both counts are overwritten with the packet's values, not added to the
                    // current ones.
                    hero.HeroDeveloper.UnspentAttributePoints = data.UnspentAttributePoints;
                    hero.HeroDeveloper.UnspentFocusPoints = data.UnspentFocusPoints;
                }

                // Equipment and banner
                ApplyEquipmentAndBanner(hero, data.BattleEquipmentCode ?? "",
                    data.CivilianEquipmentCode ?? "", data.BannerCode ?? "");
            }

            // Runs after ApplyEquipmentAndBanner, so a non-blank ClanBannerCode replaces any
            // banner just set from BannerCode on the same clan.
            ApplyClanIdentity(data, hero);

            // The player character's equipment is logged next to the hero's to show whether the
            // copy made in ApplyEquipmentAndBanner matches.
            var dbgChar = CharacterObject.PlayerCharacter;
            DiagnosticLog2.Debug("[HERO] ApplyHeroData result battleItems=" +
                      DescribeEquipment(hero.BattleEquipment) +
                      " civItems=" + DescribeEquipment(hero.CivilianEquipment) +
                      " pcBattle=" + DescribeEquipment(dbgChar?.Equipment) +
                      " pcCiv=" + DescribeEquipment(dbgChar?.FirstCivilianEquipment));
        }

        private static void ApplyClanIdentity(HeroCreationDataPacket data, Hero hero)
        {
            // A hero with no clan uses the player clan; with neither, clan identity is skipped.
            var clan = hero.Clan ?? Clan.PlayerClan;
            if (clan == null)
                return;

            if (!string.IsNullOrWhiteSpace(data.ClanName))
            {
                // The informal name falls back to the clan name when it is blank.
                var clanName = new TextObject(data.ClanName);
                var informalName = new TextObject(
                    string.IsNullOrWhiteSpace(data.ClanInformalName) ? data.ClanName : data.ClanInformalName);
                clan.ChangeClanName(clanName, informalName);
            }

            if (!string.IsNullOrWhiteSpace(data.ClanCultureId))
            {
                var culture = MBObjectManager.Instance.GetObject<CultureObject>(data.ClanCultureId);
                if (culture != null)
                    clan.Culture = culture;
            }

            if (!string.IsNullOrWhiteSpace(data.ClanBannerCode))
            {
                try
                {
                    // A banner code that fails to construct is logged, and the clan keeps its
                    // previous banner.
                    clan.Banner = new Banner(data.ClanBannerCode);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug($"[CLAN-BOOTSTRAP] Apply client clan banner failed clan={clan.StringId} " +
                        $"bannerLen={data.ClanBannerCode.Length} error={ex.GetType().Name}: {ex.Message}");
                }
            }

            // Set every time, so a packet with zero renown or influence resets the clan to zero.
            clan.Renown = data.ClanRenown;
            clan.Influence = data.ClanInfluence;
            DiagnosticLog2.Debug($"[CLAN-BOOTSTRAP] Applied client clan identity clan={clan.StringId} " +
                      $"name=\"{clan.Name}\" culture={clan.Culture?.StringId ?? "null"} " +
                      $"renown={clan.Renown:F1} influence={clan.Influence:F1} " +
                      $"bannerLen={clan.Banner?.BannerCode?.Length ?? 0}");
        }

        /// <summary>
        /// The three parts are handled independently: an empty code skips that part, and a failure
        /// in one is logged without stopping the others.
        /// </summary>
        internal static void ApplyEquipmentAndBanner(Hero hero, string battleEquipmentCode, string civilianEquipmentCode, string bannerCode)
        {
            // Battle equipment
            if (!string.IsNullOrEmpty(battleEquipmentCode))
            {
                try
                {
                    LogMissingEquipmentItems("battle", battleEquipmentCode);
                    // The decoded equipment is copied into a fresh object created with the Battle
                    // type before it is assigned to the hero.
                    var equipment = Equipment.CreateFromEquipmentCode(battleEquipmentCode);
                    var war = new Equipment(Equipment.EquipmentType.Battle);
                    war.FillFrom(equipment, false);
                    Helpers.EquipmentHelper.AssignHeroEquipmentFromEquipment(hero, war);

                    // Set on both Hero AND CharacterObject so the hero's equipment
                    // and the player CharacterObject's equipment match.
                    var playerChar = CharacterObject.PlayerCharacter;
                    // The copy onto the player CharacterObject happens only when the hero is the
                    // player's own hero.
                    if (ShouldUpdatePlayerCharacterEquipment(hero, playerChar))
                        playerChar.Equipment.FillFrom(war, checkValidAndEquip: true);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug("[HERO] Apply battle equipment failed hero=" + hero.StringId + " " +
                              $"codeLen={battleEquipmentCode.Length} error={ex.GetType().Name}: {ex.Message}");
                }
            }

            // Civilian equipment
            if (!string.IsNullOrEmpty(civilianEquipmentCode))
            {
                try
                {
                    LogMissingEquipmentItems("civilian", civilianEquipmentCode);
                    // Same steps as the battle block, but the target object is created with the
                    // Civilian type and mirrored into FirstCivilianEquipment.
                    var equipment = Equipment.CreateFromEquipmentCode(civilianEquipmentCode);
                    var civ = new Equipment(Equipment.EquipmentType.Civilian);
                    civ.FillFrom(equipment, false);
                    Helpers.EquipmentHelper.AssignHeroEquipmentFromEquipment(hero, civ);

                    // Mirror to CharacterObject — see comment in battle equip above.
                    var playerChar = CharacterObject.PlayerCharacter;
                    if (ShouldUpdatePlayerCharacterEquipment(hero, playerChar))
                        playerChar.FirstCivilianEquipment.FillFrom(civ, checkValidAndEquip: true);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug("[HERO] Apply civilian equipment failed hero=" + hero.StringId + " " +
                              $"codeLen={civilianEquipmentCode.Length} error={ex.GetType().Name}: {ex.Message}");
                }
            }

            // Banner — on the hero's clan
            if (!string.IsNullOrEmpty(bannerCode) && hero.Clan != null)
            {
                try
                {
                    // Only the hero's own clan gets this banner; unlike ApplyClanIdentity there is
                    // no player-clan fallback.
                    hero.Clan.Banner = new Banner(bannerCode);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug("[HERO] Apply hero clan banner failed hero=" + hero.StringId +
                              " clan=" + hero.Clan.StringId + " " +
                              $"bannerLen={bannerCode.Length} error={ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// True for Hero.MainHero, or when the hero's character is the same object as the player
        /// character or is flagged as a player character; false whenever there is no player
        /// character.
        /// </summary>
        private static bool ShouldUpdatePlayerCharacterEquipment(Hero hero, CharacterObject playerChar)
        {
            if (playerChar == null)
                return false;

            if (hero == Hero.MainHero)
                return true;

            var heroCharacter = hero.CharacterObject;
            return heroCharacter != null &&
                   (ReferenceEquals(heroCharacter, playerChar) || heroCharacter.IsPlayerCharacter);
        }

        // ── Attributes ──────────────────────────────────────────────────

        private static void ApplyAttributes(Hero hero, HeroCreationDataPacket data)
        {
            if (data.AttributeIds == null || data.AttributeValues == null)
                return;

            EnsureAttributeSetter();
            if (_setAttributeValueInternal == null)
                return;

            // Only paired entries are used, e.g. 4 ids and 3 values apply the first 3; blank or
            // unknown ids are skipped.
            int count = Math.Min(data.AttributeIds.Length, data.AttributeValues.Length);
            for (int i = 0; i < count; i++)
            {
                string attributeId = data.AttributeIds[i];
                if (string.IsNullOrWhiteSpace(attributeId))
                    continue;

                var attr = MBObjectManager.Instance.GetObject<CharacterAttribute>(attributeId);
                if (attr != null)
                {
                    // The reflected private setter is called on the hero with the attribute object
                    // and its value as arguments.
                    _setAttributeValueInternal.Invoke(
                        hero, new object[] { attr, data.AttributeValues[i] });
                }
            }
        }

        // ── Skills & focus ──────────────────────────────────────────────

        private static void ApplySkillsAndFocus(Hero hero, HeroCreationDataPacket data)
        {
            if (hero.HeroDeveloper == null)
                return;

            if (data.SkillIds == null || data.SkillValues == null || data.SkillFocuses == null)
                return;

            // The loop runs to the shortest of the three arrays, so every index has an id, a value
            // and a focus.
            int count = Math.Min(data.SkillIds.Length,
                        Math.Min(data.SkillValues.Length, data.SkillFocuses.Length));

            for (int i = 0; i < count; i++)
            {
                string skillId = data.SkillIds[i];
                if (string.IsNullOrWhiteSpace(skillId))
                    continue;

                var skill = MBObjectManager.Instance.GetObject<SkillObject>(skillId);
                if (skill == null)
                    continue;

                // The level is set directly from the packet rather than raised by experience.
                hero.HeroDeveloper.SetInitialSkillLevel(skill, data.SkillValues[i]);

                // Focus is moved by the difference, e.g. current 2 and target 5 adds 3 without
                // checking unspent focus points, and current 4 and target 1 removes 3.
                int currentFocus = hero.HeroDeveloper.GetFocus(skill);
                int target = data.SkillFocuses[i];
                if (target > currentFocus)
                    hero.HeroDeveloper.AddFocus(skill, target - currentFocus, checkUnspentFocusPoints: false);
                else if (target < currentFocus)
                    hero.HeroDeveloper.RemoveFocus(skill, currentFocus - target);
            }
        }

        // ── Cached reflection ───────────────────────────────────────────

        private static void EnsureAttributeSetter()
        {
            // The lookup runs once when it succeeds; if the method is not found the field stays
            // null and the lookup is tried again on the next call.
            if (_setAttributeValueInternal != null)
                return;

            // Hero.SetAttributeValueInternal is private.
            _setAttributeValueInternal = typeof(Hero).GetMethod(
                "SetAttributeValueInternal",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Builds a comma-separated list of item ids for indices 0 to 11 that hold an item, for log
        /// lines only; it returns "null" for no equipment and "empty" when no slot has an item.
        /// </summary>
        private static string DescribeEquipment(Equipment equipment)
        {
            if (equipment == null)
                return "null";

            var sb = new StringBuilder();
            for (int i = 0; i < 12; i++)
            {
                var item = equipment[i].Item;
                if (item == null)
                    continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(item.StringId);
            }

            return sb.Length == 0 ? "empty" : sb.ToString();
        }

        /// <summary>
        /// Used only for logging: it reports ids the object manager cannot find and does not change
        /// what gets applied.
        /// </summary>
        private static void LogMissingEquipmentItems(string label, string equipmentCode)
        {
            if (string.IsNullOrWhiteSpace(equipmentCode))
                return;

            var missing = new List<string>();
            // The code is split on '+' and each entry on '-', with the second part taken as the
            // item id, e.g. "a-b+c-d" checks "b" and "d".
            foreach (var entry in equipmentCode.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var split = entry.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                // Entries with no second part are ignored, and an id of "@null" is not looked up.
                if (split.Length < 2)
                    continue;

                string itemId = split[1];
                if (itemId == "@null")
                    continue;

                if (MBObjectManager.Instance.GetObject<ItemObject>(itemId) == null)
                    missing.Add(itemId);
            }

            if (missing.Count > 0)
                DiagnosticLog2.Debug("[HERO] ApplyHeroData missing " + label + " items: " + string.Join(",", missing));
        }
    }
}
