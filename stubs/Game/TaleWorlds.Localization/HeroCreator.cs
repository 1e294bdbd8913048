// Stand-in for the game's API: makes a new hero from a character template.
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Localization
{
    public static class HeroCreator
    {
        private static int _createdCount;

        /// <summary>A new hero with the template's name, culture, sex, occupation, race and equipment, born in
        /// the given settlement, of the given clan and, when an age is given, of that age. The hero and its
        /// character are registered with the campaign and the object manager under a fresh id.</summary>
        public static Hero CreateSpecialHero(CharacterObject template, Settlement bornSettlement = null, Clan faction = null, Clan supporterOfClan = null, int age = -1)
        {
            _createdCount++;
            Hero hero = Hero.CreateHero((template?.StringId ?? "hero") + "_" + _createdCount);
            if (template != null)
            {
                hero.Template = template;
                hero.Name = template.Name;
                hero.FirstName = template.Name;
                hero.Culture = template.Culture;
                hero.IsFemale = template.IsFemale;
                hero.Occupation = template.Occupation;
                hero.CharacterObject.Race = template.Race;
                hero.BattleEquipment.FillFrom(template.FirstBattleEquipment);
                hero.CivilianEquipment.FillFrom(template.FirstCivilianEquipment);
            }
            hero.BornSettlement = bornSettlement;
            if (faction != null)
            {
                hero.Clan = faction;
            }
            if (age >= 0)
            {
                hero.SetBirthDay(CampaignTime.YearsFromNow(-age));
            }
            MBObjectManager.Instance.RegisterObject(hero);
            MBObjectManager.Instance.RegisterObject(hero.CharacterObject);
            return hero;
        }
    }
}
