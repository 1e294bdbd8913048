/*
 * Picks an OrderKind from five flags, testing them in a fixed priority so the first matching
 * condition wins.
 */
namespace Diagnostics
{                
	internal static class ModeResolver
    {
        internal static OrderKind ResolveMode(bool hasCompany, bool forceSkip, bool allSleeping, bool foreignSide, bool canJoin)
        {                        
			// Tested first, so this outranks every later flag.
			if (!hasCompany || forceSkip)
            {
				return OrderKind.Value1;
            }
			
			if (allSleeping)
            {
				return OrderKind.Value2;
            }

			if (foreignSide)
            {
				return OrderKind.Value3;
            }

			if (!canJoin)
            {
				return OrderKind.Value4;
            }

			// Reached only when every earlier check passed and joining is allowed.
			return OrderKind.Value0;

		}
    }
}
