// Stand-in for the game's API: the module entry point whose lifecycle the launcher calls.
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

        protected internal virtual void OnApplicationTick(float dt)
        {
        }
    }
}
