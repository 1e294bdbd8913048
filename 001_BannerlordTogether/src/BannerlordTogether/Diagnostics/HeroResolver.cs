/*
 * Finds a hero by string id by trying sources in a fixed order, first client mirrors and then the
 * game's lookups by object, by hero and by character. It stops at the first hit. The out value
 * labels which source answered, and every exit sets it.
 */
using Authority;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Diagnostics
{
    internal static class HeroResolver
    {
        internal static Hero ResolveHero(string heroId, out string resolutionPath)
        {
            // This is set before the null check, so a null or empty id reports "empty".
            resolutionPath = "empty";
            if (string.IsNullOrEmpty(heroId))
                return null;

            if (CompanionMirror.TryGetMirror(heroId, out Hero companion))
            {
                resolutionPath = "client-companion-mirror";
                return companion;
            }

            if (CompanionHeroGuard.TryResolveHero(heroId, out Hero remoteHero))
            {
                resolutionPath = "client-remote-hero-mirror";
                return remoteHero;
            }

            Hero byObject = MBObjectManager.Instance.GetObject<Hero>(heroId);
            if (byObject != null)
            {
                resolutionPath = "mbobject-hero";
                return byObject;
            }

            byObject = Hero.Find(heroId);
            if (byObject != null)
            {
                resolutionPath = "hero-find";
                return byObject;
            }

            CharacterObject character = CharacterObject.Find(heroId);
            if (character?.HeroObject != null)
            {
                resolutionPath = "character-heroobject";
                return character.HeroObject;
            }

            // This separates a character found without a hero from an id that nothing matched.
            resolutionPath = character != null ? "character-without-hero" : "miss";
            return null;
        }
    }
}
