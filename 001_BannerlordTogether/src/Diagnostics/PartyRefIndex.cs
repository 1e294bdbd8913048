/*
 * Builds an ordinal-keyed lookup of BattlePartyRef by PartyId. A null array gives an empty
 * dictionary, refs with a null or empty id are skipped, and a duplicate id keeps the later ref.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether;

namespace Diagnostics
{
    internal static class PartyRefIndex
    {
        public static Dictionary<string, BattlePartyRef> IndexByPartyId(BattlePartyRef[] refs)
        {
            var index = new Dictionary<string, BattlePartyRef>(StringComparer.Ordinal);
            foreach (var partyRef in refs ?? Array.Empty<BattlePartyRef>())
            {
                if (!string.IsNullOrEmpty(partyRef.PartyId))
                    index[partyRef.PartyId] = partyRef;
            }

            return index;
        }
    }
}
