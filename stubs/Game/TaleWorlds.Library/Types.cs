// Stand-in for the game's API: the types of TaleWorlds.Library that the modules use (members still to fill).
namespace TaleWorlds.Library
{
    public class AtmosphereInfo
    {
    }

    public class BasePath
    {
    }

    public class Color
    {
    }

    public class Colors
    {
    }

    public class DataSourceProperty
    {
    }

    public class InformationManager
    {
    }

    public class InformationMessage
    {
    }

    public class InquiryData
    {
    }

    public class MBCommon
    {
    }

    public class MBList
    {
    }

    public class MBReadOnlyList
    {
    }

    public class MatrixFrame
    {
    }

    public class TextInquiryData
    {
    }

    public class Vec2
    {
    }

    public class Vec3
    {
    }

    public class ViewModel
    {
    }
}
