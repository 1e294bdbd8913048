// Stand-in for the game's API: multi-selection inquiries. Nothing is drawn; whoever shows them (the
// launcher) subscribes to the event and answers through the actions the inquiry carries.
using System;
using System.Collections.Generic;
using TaleWorlds.Core.ImageIdentifiers;

namespace TaleWorlds.Core
{
    public class InquiryElement
    {
        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier)
            : this(identifier, title, imageIdentifier, true, null)
        {
        }

        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier, bool isEnabled, string hint)
        {
            Identifier = identifier;
            Title = title;
            ImageIdentifier = imageIdentifier;
            IsEnabled = isEnabled;
            Hint = hint;
        }

        public object Identifier { get; }
        public string Title { get; }
        public ImageIdentifier ImageIdentifier { get; }
        public bool IsEnabled { get; }
        public string Hint { get; }
    }

    public class MultiSelectionInquiryData
    {
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements, bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText, string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction, string soundEventPath = "", bool isSeachAvailable = false)
        {
            TitleText = titleText;
            DescriptionText = descriptionText;
            InquiryElements = inquiryElements;
            IsExitShown = isExitShown;
            MinSelectableOptionCount = minSelectableOptionCount;
            MaxSelectableOptionCount = maxSelectableOptionCount;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
            SoundEventPath = soundEventPath;
            IsSeachAvailable = isSeachAvailable;
        }

        public string TitleText { get; }
        public string DescriptionText { get; }
        public List<InquiryElement> InquiryElements { get; }
        public bool IsExitShown { get; }
        public int MinSelectableOptionCount { get; }
        public int MaxSelectableOptionCount { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action<List<InquiryElement>> AffirmativeAction { get; }
        public Action<List<InquiryElement>> NegativeAction { get; }
        public string SoundEventPath { get; }
        public bool IsSeachAvailable { get; }
    }

    public static class MBInformationManager
    {
        /// <summary>Raised when a multi-selection inquiry is shown; the listener answers through its actions.</summary>
        public static event Action<MultiSelectionInquiryData> MultiSelectionInquiryShown;

        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            MultiSelectionInquiryShown?.Invoke(data);
        }
    }
}
