// Stand-in for the game's API: the battle scoreboard's data.
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade.ViewModelCollection.Scoreboard
{
    public class ScoreboardBaseVM : ViewModel
    {
        public bool IsOver { get; protected set; }
        public bool ShowScoreboard { get; set; }
        public bool IsQuitRequested { get; private set; }

        public virtual void Initialize(Mission mission)
        {
        }

        public virtual void OnTick(float dt)
        {
        }

        /// <summary>Marks the battle over and shows the scoreboard.</summary>
        public virtual void OnBattleOver()
        {
            IsOver = true;
            ShowScoreboard = true;
        }

        public void ExecuteQuitAction()
        {
            IsQuitRequested = true;
        }
    }
}
