// Stand-in for the game's API: the module entry point whose lifecycle the launcher calls.
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade.View.Screens;

[assembly: InternalsVisibleTo("Launcher")]
[assembly: InternalsVisibleTo("BannerlordTogether.Tests")]

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnSubModuleUnloaded()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }

        protected internal virtual void OnApplicationTick(float dt)
        {
        }

        public virtual void OnGameEnd(Game game)
        {
        }

        public virtual void OnBeforeMissionBehaviorInitialize(Mission mission)
        {
        }
    }
}
