/*
 * Two int enums numbered from 0 whose shared names have different values: Spacer is 2 in one and 3
 * in the other, so convert between them by name, not by number.
 */
namespace BannerlordTogether.UI
{
    internal enum MainMenuCreditsEntryKind
    {
        Section,
        Note,
        Spacer
    }

    internal enum MainMenuCreditsRowKind
    {
        Title,
        Note,
        Names,
        Spacer
    }
}
