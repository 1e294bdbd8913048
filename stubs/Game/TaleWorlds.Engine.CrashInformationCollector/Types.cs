// Stand-in for the game's API: the types of TaleWorlds.Engine.CrashInformationCollector that the modules use (members still to fill).
namespace TaleWorlds.Engine.CrashInformationCollector
{
    public class CrashInformation
    {
    }

    public class CrashInformationProvider
    {
    }
}
