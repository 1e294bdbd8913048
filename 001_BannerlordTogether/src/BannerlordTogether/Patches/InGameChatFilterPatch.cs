/*
 * Decides, for each message passed to InformationManager.DisplayMessage, whether the game may show
 * it, and hides routine mod messages unless verbose messages are on. A Harmony prefix hands each
 * message to ShouldDisplay. ShouldDisplay takes the message's text, whether its color is exactly
 * red, and the session's verbose flag, and passes them to ShouldDisplayText. That method shows all
 * text that does not start with one of the mod's prefixes. Mod text is shown only if it matches
 * one of several allow-lists (status, resync, battle, trade, interaction, kingdom or chat) or
 * looks like an error; any other mod text is dropped before the game shows it.
 */
using System;
using HarmonyLib;
using TaleWorlds.Library;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Targets InformationManager.DisplayMessage, so the filter only sees messages sent through
    /// that call; the class keeps no state of its own.
    /// </summary>
    [HarmonyPatch(typeof(InformationManager), nameof(InformationManager.DisplayMessage))]
    internal static class InGameChatFilterPatch
    {
        /// <summary>
        /// Harmony runs the original display only when a prefix returns true, so a false answer
        /// from ShouldDisplay drops the message and nothing is shown.
        /// </summary>
        private static bool Prefix(InformationMessage message)
        {
            return ShouldDisplay(message);
        }

        /// <summary>
        /// The verbose flag is read from CoopSession on every call, so turning it on or off takes
        /// effect from the next message.
        /// </summary>
        internal static bool ShouldDisplay(InformationMessage message)
        {
            // A null message is passed on to the original display call untouched rather than
            // judged here.
            if (message == null)
            {
                return true;
            }

            // Null text is treated as empty, and empty text is shown because it has neither mod
            // prefix. Only a color equal to Colors.Red counts as red; any other color, however
            // close, goes to the keyword test instead.
            return ShouldDisplayText(message.Information ?? string.Empty, message.Color == Colors.Red, CoopSession.ShowVerboseInGameMessages);
        }

        /// <summary>
        /// The result depends only on the three arguments. Verbose mode comes first, then the
        /// prefix test, then the allow-lists, then the error test. Every check after the prefix
        /// test can only add a reason to show, so their order among themselves does not change the
        /// result. For example, "[BT] Sync tick 12" in white with verbose off has the prefix but
        /// matches no list and no error word, so it returns false and is hidden.
        /// </summary>
        internal static bool ShouldDisplayText(string text, bool isRedMessage, bool showVerboseMessages)
        {
            if (showVerboseMessages)
            {
                return true;
            }

            // Null text is made empty so the StartsWith calls below cannot throw; empty text then
            // fails the prefix test and is shown.
            if (text == null)
            {
                text = string.Empty;
            }

            // Text from the game or other mods is never filtered; only text starting with "[BT" or
            // "BannerlordTogether" goes on to the checks below.
            if (!IsBannerlordTogetherMessage(text))
            {
                return true;
            }

            if (IsStartupInfoMessage(text))
            {
                return true;
            }

            if (IsSaveResyncMessage(text))
            {
                return true;
            }

            if (IsBattleMergeMessage(text))
            {
                return true;
            }

            if (IsBackgroundTickStatusMessage(text))
            {
                return true;
            }

            if (IsPlayerTradeMessage(text))
            {
                return true;
            }

            if (IsPlayerInteractionMessage(text))
            {
                return true;
            }

            if (IsKingdomUiMessage(text))
            {
                return true;
            }

            // "[BT Chat] " lines pass the "[BT" test above, so player chat has to be allowed here
            // explicitly or it would be hidden like any unlisted status line.
            if (IsPlayerChatMessage(text))
            {
                return true;
            }

            // Mod text that matched no list is shown only when it is red or contains an error
            // word. A line starting with "BannerlordTogether" can only be shown here, because
            // every allow-list expects a "[BT" prefix.
            return IsErrorMessage(isRedMessage, text);
        }

        /// <summary>
        /// This is an ordinal, case-sensitive prefix test. "[BT" covers both "[BT] " status lines
        /// and "[BT Chat] " lines, while text such as "[bt] x" does not count as mod text and is
        /// always shown.
        /// </summary>
        private static bool IsBannerlordTogetherMessage(string text)
        {
            return text.StartsWith("[BT", StringComparison.Ordinal)
                || text.StartsWith("BannerlordTogether", StringComparison.Ordinal);
        }

        /// <summary>
        /// A red color is enough on its own; the keywords are only checked for text in other
        /// colors.
        /// </summary>
        private static bool IsErrorMessage(bool isRedMessage, string text)
        {
            if (isRedMessage)
            {
                return true;
            }

            // Matching is by substring and ignores case, so "Failed", "ERROR" and words that
            // merely contain a keyword, such as "crashed", all count. For example, "[BT] Save
            // upload Failed" contains "failed" and is shown.
            return text.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("crash", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Allow-list of connection, hosting, join-queue, save-transfer and hero-setup messages.
        /// Entries using string.Equals must match the whole text exactly, punctuation and ellipsis
        /// included. StartsWith entries allow trailing details such as sizes or names. If any of
        /// these messages is reworded where it is produced, it falls through to the error test and
        /// disappears unless verbose is on.
        /// </summary>
        private static bool IsStartupInfoMessage(string text)
        {
            // Only the text before the port number is compared, so any port passes.
            if (text.StartsWith("[BT] Host listening on port ", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Connecting by Direct IP...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Connecting as spectator by Direct IP...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Connected to host", StringComparison.Ordinal))
            {
                return true;
            }

            // Only the bare text matches here; the longer "[BT] Client connected. Waiting for host
            // save" form is caught by its own StartsWith check further down.
            if (string.Equals(text, "[BT] Client connected", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Client disconnected ", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Disconnected from host ", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Connected as gameplay client.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Connected as spectator. Waiting for the next live co-op battle.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Hosting ready. You can play while waiting for a client.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Requested host save", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Client connected. Waiting for host save", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Client is waiting to join:", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Client is joining. Pausing to transfer the host save...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Client is choosing a character slot.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Character selected. Waiting for host save...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Empty character slot selected. Save transfer starting...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Character slot selected. Save transfer starting...", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Host save loaded.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Character created. Saving campaign before hosting...", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Saving new co-op campaign as ", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Capturing save for transfer", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Sending save (", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Sending save:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Join queue:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Save transfer busy;", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Receiving save (", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Receiving save:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Save received.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Save loaded.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Save transfer complete.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Client ready.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Waiting for client hero creation", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Host requested hero creation", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Hero created.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Sent stored hero data", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Applied stored co-op hero data", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Applied stored client player state", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Host waiting for", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Host sending save", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Session ready", StringComparison.Ordinal))
            {
                return true;
            }

            // Both ends must match, so any text between "[BT] Creating " and the fixed ending
            // passes, for example "[BT] Creating hero for this co-op session...".
            if (text.StartsWith("[BT] Creating ", StringComparison.Ordinal)
                && text.EndsWith(" for this co-op session...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Steam relay ready. No port forwarding required for Steam joins.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Steam relay lobby ready.", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Allow-list for the save resync flow on host, client and spectator; every entry is a
        /// prefix match, so details after the fixed text do not matter.
        /// </summary>
        private static bool IsSaveResyncMessage(string text)
        {
            if (text.StartsWith("[BT] Resync started.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync saving current campaign", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync sending save (", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync sending save:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync receiving save:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Host is resyncing the session. Receiving save (", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync reloading host campaign", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync save transfer complete.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Client loaded. Waiting for ", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Spectator resync skipped ", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Spectator disconnected during resync.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Host skipped waiting for spectator resync.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Skipped spectator resync wait.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Cannot skip spectator resync wait:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync complete.", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync cancelled:", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] Resync unavailable:", StringComparison.Ordinal))
            {
                return true;
            }

            // The broadest resync entry: any text starting with "[BT] Host resync " passes,
            // whatever follows.
            if (text.StartsWith("[BT] Host resync ", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Allow-list of battle merge notices; most are exact matches. Several contain an em dash,
        /// so the text where they are produced must use that same character, not a hyphen, for the
        /// match to succeed.
        /// </summary>
        private static bool IsBattleMergeMessage(string text)
        {
            if (string.Equals(text, "[BT] Your ally's forces have joined your battle.", StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(text, "[BT] Your forces are joining the host's battle — awaiting result...", StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(text, "[BT] Host has taken command of this battle — your forces will fight alongside them.", StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(text, "[BT] Taking command of your ally's battle.", StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(text, "[BT] Could not join host's battle — fighting separately.", StringComparison.Ordinal))
            {
                return true;
            }
            // Prefix matches let the outcome details after "Battle concluded:" and "Battle lost"
            // vary.
            if (text.StartsWith("[BT] Battle concluded:", StringComparison.Ordinal))
            {
                return true;
            }
            if (text.StartsWith("[BT] Battle lost", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first notice would also pass the error test, but the retry, recovered and disabled
        /// notices contain no error keyword and need these entries to be shown.
        /// </summary>
        private static bool IsBackgroundTickStatusMessage(string text)
        {
            if (text.StartsWith("[BT] Background ticking failed. Retrying in ", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Retrying background ticking after a cooldown.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Background ticking recovered.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Background ticking kept failing and was disabled for this session. Check the log for details.", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The two prefix entries accept any text after "[BT] Trade " or "[BT] The other player ";
        /// the other three must match exactly.
        /// </summary>
        private static bool IsPlayerTradeMessage(string text)
        {
            if (text.StartsWith("[BT] Trade ", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("[BT] The other player ", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Waiting for host to open the trade...", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] Add gold or items before marking the trade ready.", StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(text, "[BT] No items available to add.", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The space after "[BT Chat]" is required; text such as "[BT Chat]hi" is not treated as
        /// chat.
        /// </summary>
        private static bool IsPlayerChatMessage(string text)
        {
            return text.StartsWith("[BT Chat] ", StringComparison.Ordinal);
        }

        private static bool IsPlayerInteractionMessage(string text)
        {
            return text.StartsWith("[BT] Player interaction ", StringComparison.Ordinal);
        }

        /// <summary>
        /// A single exact match for the notice that kingdom army data is still syncing.
        /// </summary>
        private static bool IsKingdomUiMessage(string text)
        {
            return string.Equals(
                text,
                "[BT] Kingdom army data is still syncing; try opening the Kingdom tab again in a moment.",
                StringComparison.Ordinal);
        }
    }
}
