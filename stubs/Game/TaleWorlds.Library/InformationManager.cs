// Stand-in for the game's API: on-screen messages and inquiries. Nothing is drawn; whoever shows them
// (the launcher) subscribes to the events and answers an inquiry through the actions it carries.
using System;
using System.Runtime.CompilerServices;

namespace TaleWorlds.Library
{
    public class InformationMessage
    {
        public InformationMessage()
            : this("", Color.White)
        {
        }

        public InformationMessage(string information)
            : this(information, Color.White)
        {
        }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }

        public string Information { get; set; }
        public Color Color { get; set; }
    }

    public class InquiryData
    {
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction)
        {
            TitleText = titleText;
            Text = text;
            IsAffirmativeOptionShown = isAffirmativeOptionShown;
            IsNegativeOptionShown = isNegativeOptionShown;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string Text { get; }
        public bool IsAffirmativeOptionShown { get; }
        public bool IsNegativeOptionShown { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action AffirmativeAction { get; }
        public Action NegativeAction { get; }
    }

    public class TextInquiryData
    {
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction, bool shouldInputBeObfuscated = false, Func<string, Tuple<bool, string>> textCondition = null, string soundEventPath = "", string defaultInputText = "")
        {
            TitleText = titleText;
            Text = text;
            IsAffirmativeOptionShown = isAffirmativeOptionShown;
            IsNegativeOptionShown = isNegativeOptionShown;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
            IsInputObfuscated = shouldInputBeObfuscated;
            TextCondition = textCondition;
            SoundEventPath = soundEventPath;
            DefaultInputText = defaultInputText;
        }

        public string TitleText { get; }
        public string Text { get; }
        public bool IsAffirmativeOptionShown { get; }
        public bool IsNegativeOptionShown { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action<string> AffirmativeAction { get; }
        public Action NegativeAction { get; }
        public bool IsInputObfuscated { get; }
        public Func<string, Tuple<bool, string>> TextCondition { get; }
        public string SoundEventPath { get; }
        public string DefaultInputText { get; }
    }

    public static class InformationManager
    {
        /// <summary>Raised for every message the modules display.</summary>
        public static event Action<InformationMessage> MessageDisplayed;

        /// <summary>Raised when an inquiry is shown; the listener answers through its actions.</summary>
        public static event Action<InquiryData> InquiryShown;

        /// <summary>Raised when a text inquiry is shown; the listener answers through its actions.</summary>
        public static event Action<TextInquiryData> TextInquiryShown;

        /// <summary>Raised when the shown inquiry is hidden.</summary>
        public static event Action InquiryHidden;

        /// <summary>Raised when all shown messages are cleared.</summary>
        public static event Action MessagesHidden;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisplayMessage(InformationMessage message)
        {
            MessageDisplayed?.Invoke(message);
        }

        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            InquiryShown?.Invoke(data);
        }

        public static void ShowTextInquiry(TextInquiryData textData, bool pauseGameActiveState = false, bool prioritize = false)
        {
            TextInquiryShown?.Invoke(textData);
        }

        public static void HideInquiry()
        {
            InquiryHidden?.Invoke();
        }

        public static void HideAllMessages()
        {
            MessagesHidden?.Invoke();
        }
    }
}
