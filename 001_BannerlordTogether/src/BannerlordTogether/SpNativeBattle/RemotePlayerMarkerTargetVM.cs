/*
 * Holds the bindable state for one on-screen marker: position, name, friendly/enemy flags, colour,
 * distance, font size and enabled flag. Each settable property stores its value and raises a
 * change notification only when the new value differs, so callers can push the same values every
 * update without triggering rebinding. A fresh instance is a disabled friendly marker with no
 * distance yet.
 */
using TaleWorlds.Library;

namespace BannerlordTogether.SpNativeBattle
{
    internal sealed class RemotePlayerMarkerTargetVM : ViewModel
    {
        /// <summary>
        /// Hex colour strings; the friendly one is also the initial MarkerColor.
        /// </summary>
        public const string FriendlyMarkerColor = "#0F6F24FF";
        public const string EnemyMarkerColor = "#9B1B1BFF";
        public const string SpectatorMarkerColor = "#D6B21EFF";

        [DataSourceProperty]
        public Vec2 ScreenPosition
        {
            get => _screenPosition;
            set
            {
                // Floats are compared exactly, so any change in either component, however small,
                // still raises a notification.
                if (value.x == _screenPosition.x && value.y == _screenPosition.y) return;
                _screenPosition = value;
                OnPropertyChangedWithValue(value, nameof(ScreenPosition));
            }
        }

        [DataSourceProperty]
        public string Name
        {
            get => _name;
            set
            {
                if (value == _name) return;
                _name = value;
                OnPropertyChangedWithValue(value, nameof(Name));
            }
        }

        /// <summary>
        /// IconType and NameType return fixed values and have no setters, so they never raise
        /// change notifications.
        /// </summary>
        [DataSourceProperty]
        public string IconType => "";

        [DataSourceProperty]
        public string NameType => "Normal";

        [DataSourceProperty]
        public bool IsFriendly
        {
            get => _isFriendly;
            set
            {
                if (value == _isFriendly) return;
                _isFriendly = value;
                OnPropertyChangedWithValue(value, nameof(IsFriendly));
            }
        }

        [DataSourceProperty]
        public bool IsEnemy
        {
            get => _isEnemy;
            set
            {
                if (value == _isEnemy) return;
                _isEnemy = value;
                OnPropertyChangedWithValue(value, nameof(IsEnemy));
            }
        }

        [DataSourceProperty]
        public string MarkerColor
        {
            get => _markerColor;
            set
            {
                if (value == _markerColor) return;
                _markerColor = value;
                OnPropertyChangedWithValue(value, nameof(MarkerColor));
            }
        }

        [DataSourceProperty]
        public int Distance
        {
            get => _distance;
            set
            {
                if (value == _distance) return;
                _distance = value;
                OnPropertyChangedWithValue(value, nameof(Distance));
            }
        }

        [DataSourceProperty]
        public int TextFontSize
        {
            get => _textFontSize;
            set
            {
                if (value == _textFontSize) return;
                _textFontSize = value;
                OnPropertyChangedWithValue(value, nameof(TextFontSize));
            }
        }

        [DataSourceProperty]
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (value == _isEnabled) return;
                _isEnabled = value;
                OnPropertyChangedWithValue(value, nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Until the first ScreenPosition set, the marker sits at (-500, -500).
        /// </summary>
        private Vec2 _screenPosition = new Vec2(-500f, -500f);
        private string _name = "";
        private string _markerColor = FriendlyMarkerColor;
        /// <summary>
        /// -1 marks a distance not set yet; assigning -1 again is ignored by the equality check.
        /// </summary>
        private int _distance = -1;
        /// <summary>
        /// Uses the same sizing function as RemotePlayerMarkerVM, called with 0, for the initial
        /// value.
        /// </summary>
        private int _textFontSize = RemotePlayerMarkerVM.CalculateTextFontSize(0);
        private bool _isFriendly = true;

        /// <summary>
        /// Defaults to false, so a new marker starts disabled and the first true raises a
        /// notification.
        /// </summary>
        private bool _isEnabled;
        /// <summary>
        /// Starts false while _isFriendly starts true, matching the friendly default colour.
        /// </summary>
        private bool _isEnemy = false;
    }
}
