// Stand-in for the game's API: skills, perks and skill leveling.
using System.Linq;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    /// <summary>The game's skills, made once and kept in <see cref="All"/>.</summary>
    public static class DefaultSkills
    {
        private static readonly MBList<SkillObject> _all = new MBList<SkillObject>();

        private static SkillObject Create(string id)
        {
            var skill = new SkillObject(id);
            _all.Add(skill);
            MBObjectManager.Instance?.RegisterObject(skill);
            return skill;
        }

        public static readonly SkillObject OneHanded = Create("OneHanded");
        public static readonly SkillObject TwoHanded = Create("TwoHanded");
        public static readonly SkillObject Riding = Create("Riding");
        public static readonly SkillObject Athletics = Create("Athletics");
        public static readonly SkillObject Leadership = Create("Leadership");
        public static readonly SkillObject Trade = Create("Trade");
        public static readonly SkillObject Steward = Create("Steward");
        public static readonly SkillObject Medicine = Create("Medicine");

        public static MBReadOnlyList<SkillObject> All => _all;
    }

    /// <summary>A perk of a skill.</summary>
    public class PerkObject : MBObjectBase
    {
        /// <summary>The perks registered with the object manager (the game's default perks among them).</summary>
        public static MBReadOnlyList<PerkObject> All
        {
            get
            {
                DefaultPerks.EnsureInitialized();
                return MBObjectManager.Instance?.GetObjectTypeList<PerkObject>() ?? new MBReadOnlyList<PerkObject>();
            }
        }

        /// <summary>The perks made so far, registered again with each new game's object manager.</summary>
        internal static readonly MBList<PerkObject> Made = new MBList<PerkObject>();

        public PerkObject(string stringId) : base(stringId) { }

        public SkillObject Skill { get; private set; }
        public float RequiredSkillValue { get; private set; }

        internal static PerkObject Create(string stringId, SkillObject skill, float requiredSkillValue)
        {
            var perk = new PerkObject(stringId) { Skill = skill, RequiredSkillValue = requiredSkillValue };
            Made.Add(perk);
            MBObjectManager.Instance?.RegisterObject(perk);
            return perk;
        }
    }

    /// <summary>The game's perks that the modules name.</summary>
    public static class DefaultPerks
    {
        /// <summary>Makes the default perks (and so registers them).</summary>
        internal static void EnsureInitialized()
        {
            _ = OneHanded.Trainer;
            _ = TwoHanded.ThickHides;
            _ = Athletics.WellBuilt;
            _ = Medicine.PreventiveMedicine;
        }

        public static class OneHanded
        {
            public static readonly PerkObject Trainer = PerkObject.Create("OneHandedTrainer", DefaultSkills.OneHanded, 100f);
            public static readonly PerkObject UnwaveringDefense = PerkObject.Create("OneHandedUnwaveringDefense", DefaultSkills.OneHanded, 75f);
        }

        public static class TwoHanded
        {
            public static readonly PerkObject ThickHides = PerkObject.Create("TwoHandedThickHides", DefaultSkills.TwoHanded, 50f);
        }

        public static class Athletics
        {
            public static readonly PerkObject WellBuilt = PerkObject.Create("AthleticsWellBuilt", DefaultSkills.Athletics, 25f);
            public static readonly PerkObject MightyBlow = PerkObject.Create("AthleticsMightyBlow", DefaultSkills.Athletics, 150f);
        }

        public static class Medicine
        {
            public static readonly PerkObject PreventiveMedicine = PerkObject.Create("MedicinePreventiveMedicine", DefaultSkills.Medicine, 25f);
            public static readonly PerkObject FortitudeTonic = PerkObject.Create("MedicineFortitudeTonic", DefaultSkills.Medicine, 200f);
            public static readonly PerkObject DoctorsOath = PerkObject.Create("MedicineDoctorsOath", DefaultSkills.Medicine, 250f);
        }
    }

    /// <summary>Skill experience from battles: the stand-in gives the troop's hero a little experience.</summary>
    public static class SkillLevelingManager
    {
        public static void OnBattleEnded(PartyBase party, CharacterObject troop, int excessXp)
        {
            Hero hero = troop?.HeroObject;
            if (hero == null || excessXp <= 0) return;
            hero.HeroDeveloper.AddSkillXp(DefaultSkills.Leadership, excessXp);
        }
    }
}
