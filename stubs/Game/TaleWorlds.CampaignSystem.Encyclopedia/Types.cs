// Stand-in for the game's API: the encyclopedia's pages of campaign objects.
using System;
using System.Collections.Generic;

namespace TaleWorlds.CampaignSystem.Encyclopedia
{
    /// <summary>A page of one kind of object; every registered object of that kind has an entry.</summary>
    public class EncyclopediaPage
    {
        public EncyclopediaPage(Type objectType) { ObjectType = objectType; }

        public Type ObjectType { get; private set; }

        public virtual bool IsValidEncyclopediaItem(object o) => o != null && ObjectType.IsInstanceOfType(o) && !(o is Hero hero && hero.IsNotSpawned);
    }

    /// <summary>The encyclopedia's pages.</summary>
    public class EncyclopediaManager
    {
        private readonly Dictionary<Type, EncyclopediaPage> _pages = new Dictionary<Type, EncyclopediaPage>();

        public EncyclopediaPage GetPageOf(Type type)
        {
            if (type == null) return null;
            if (!_pages.TryGetValue(type, out EncyclopediaPage page))
            {
                page = new EncyclopediaPage(type);
                _pages[type] = page;
            }
            return page;
        }
    }
}
