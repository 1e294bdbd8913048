// Stand-in for the game's API: a hero's development (skills, focus, attributes, perks, experience).
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Barterables
{
    /// <summary>A development property of a character: a skill or an attribute.</summary>
    public class PropertyObject : MBObjectBase
    {
        public PropertyObject() { }
        public PropertyObject(string stringId) : base(stringId) { }
    }

    /// <summary>A hero's experience, focus points and unspent points.</summary>
    public class HeroDeveloper
    {
        private readonly Dictionary<SkillObject, int> _focus = new Dictionary<SkillObject, int>();
        private readonly Dictionary<MBObjectBase, float> _skillXps = new Dictionary<MBObjectBase, float>();
        private int _totalXp;

        public HeroDeveloper(Hero hero) { Hero = hero; }

        public Hero Hero { get; private set; }
        public int TotalXp => _totalXp;
        public int UnspentFocusPoints { get; set; }
        public int UnspentAttributePoints { get; set; }

        public void AddSkillXp(SkillObject skill, float rawXp, bool isAffectedByFocusFactor = true, bool shouldNotify = true)
        {
            if (skill == null) return;
            SetXp(skill, GetSkillXp(skill) + rawXp);
            _totalXp += (int)rawXp;
        }

        private float GetSkillXp(MBObjectBase skill) => skill != null && _skillXps.TryGetValue(skill, out float xp) ? xp : 0f;

        private void SetSkillXp(PropertyObject skill, float xp) => SetXp(skill, xp);

        private void SetXp(MBObjectBase skill, float xp)
        {
            if (skill != null) _skillXps[skill] = xp;
        }

        /// <summary>The experience gained since the current skill level, by the character development model.</summary>
        public int GetSkillXpProgress(SkillObject skill)
        {
            var model = Campaign.Current?.Models?.CharacterDevelopmentModel;
            if (model == null || Hero == null) return 0;
            int from = model.GetXpRequiredForSkillLevel(Hero.GetSkillValue(skill));
            return Math.Max(0, (int)GetSkillXp(skill) - from);
        }

        public void SetInitialSkillLevel(SkillObject skill, int newSkillValue)
        {
            Hero?.SetSkillValue(skill, newSkillValue);
            int xp = Campaign.Current?.Models?.CharacterDevelopmentModel?.GetXpRequiredForSkillLevel(newSkillValue) ?? 0;
            SetXp(skill, xp);
        }

        public int GetFocus(SkillObject skill) => skill != null && _focus.TryGetValue(skill, out int focus) ? focus : 0;

        public void AddFocus(SkillObject skill, int changeAmount, bool checkUnspentFocusPoints = true)
        {
            if (skill == null) return;
            if (checkUnspentFocusPoints)
            {
                if (changeAmount > UnspentFocusPoints) return;
                UnspentFocusPoints -= changeAmount;
            }
            _focus[skill] = GetFocus(skill) + changeAmount;
        }

        public void RemoveFocus(SkillObject skill, int changeAmount)
        {
            if (skill == null) return;
            _focus[skill] = Math.Max(0, GetFocus(skill) - changeAmount);
        }

        public void AddAttribute(CharacterAttribute attribute, int changeAmount, bool checkUnspentPoints = true)
        {
            if (attribute == null || Hero == null) return;
            if (checkUnspentPoints)
            {
                if (changeAmount > UnspentAttributePoints) return;
                UnspentAttributePoints -= changeAmount;
            }
            Hero.AddAttributeValue(attribute, changeAmount);
        }

        public void AddPerk(PerkObject perk) { Hero?.SetPerkValue(perk, true); }
    }
}
