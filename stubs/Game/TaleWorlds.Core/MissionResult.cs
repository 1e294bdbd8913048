// Stand-in for the game's API: how a battle mission ended.
namespace TaleWorlds.Core
{
    public enum BattleState
    {
        None,
        AttackerVictory,
        DefenderVictory,
        DefenderPullBack,
    }

    public class MissionResult
    {
        internal MissionResult(BattleState battleState, bool playerVictory, bool playerDefeated, bool enemyRetreated)
        {
            BattleState = battleState;
            PlayerVictory = playerVictory;
            PlayerDefeated = playerDefeated;
            EnemyRetreated = enemyRetreated;
        }

        public BattleState BattleState { get; }
        public bool PlayerVictory { get; }
        public bool PlayerDefeated { get; }
        public bool EnemyRetreated { get; }

        /// <summary>True once one side has won or withdrawn.</summary>
        public bool BattleResolved => PlayerVictory || PlayerDefeated || EnemyRetreated || BattleState != BattleState.None;
    }

    public struct UniqueTroopDescriptor
    {
        public UniqueTroopDescriptor(int uniqueSeed)
        {
            UniqueSeed = uniqueSeed;
        }

        public int UniqueSeed { get; }
        public bool IsValid => UniqueSeed != 0;
    }

    public static class BattleSideEnumExtensions
    {
        public static BattleSideEnum GetOppositeSide(this BattleSideEnum side)
        {
            switch (side)
            {
                case BattleSideEnum.Attacker:
                    return BattleSideEnum.Defender;
                case BattleSideEnum.Defender:
                    return BattleSideEnum.Attacker;
                default:
                    return BattleSideEnum.None;
            }
        }
    }
}
