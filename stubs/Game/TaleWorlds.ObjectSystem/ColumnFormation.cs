// Stand-in for the game's API: a formation arrangement in columns: a grid of placed units and the
// units not placed yet. Positioning is not simulated.
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.ObjectSystem
{
    public class ColumnFormation : IFormationArrangement
    {
        private readonly IFormation owner;
        private MBList2D<IFormationUnit> _units2D = new MBList2D<IFormationUnit>(0, 0);
        private readonly MBList<IFormationUnit> _unpositionedUnits = new MBList<IFormationUnit>();

        public int UnitCount
        {
            get
            {
                int count = _unpositionedUnits.Count;
                for (int file = 0; file < _units2D.Count1; file++)
                {
                    for (int rank = 0; rank < _units2D.Count2; rank++)
                    {
                        if (_units2D[file, rank] != null)
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
        }

        public int PositionedUnitCount => UnitCount - _unpositionedUnits.Count;

        public MBList<IFormationUnit> GetUnpositionedUnits() => _unpositionedUnits;
    }
}
