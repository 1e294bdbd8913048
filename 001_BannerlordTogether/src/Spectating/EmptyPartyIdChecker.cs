/*
 * Reports whether either side of a scene identity packet lists a party id that is exactly the
 * empty string; null arrays and null entries do not count.
 */
using System;
using System.Linq;
using BannerlordTogether.SpNativeBattle;

namespace Spectating;

internal static class EmptyPartyIdChecker
{
	public static bool HasEmptyPartyId(SceneIdentityPacket d)
	{
		if (!ContainsEmptyId(d.AttackerPartyStringIds))
		{
			return ContainsEmptyId(d.DefenderPartyStringIds);
		}
		return true;
	}

	private static bool ContainsEmptyId(string[] partyIds)
	{
		if (partyIds != null)
		{
			return partyIds.Any((string d) => string.Equals(d, "", StringComparison.Ordinal));
		}
		return false;
	}
}
