using System;
using System.Collections.Generic;
using TaleWorlds.Library;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Data source of the remote player marker movie: one target view model per marker key, kept
    /// in the list once created and switched off while hidden.
    /// </summary>
    internal sealed class RemotePlayerMarkerVM : ViewModel
    {
        /// <summary>Panel distances (metres) past this all use the smallest font.</summary>
        private const int MaxPanelDistance = 150;
        private const int NearTextFontSize = 26;
        private const int FarTextFontSize = 16;

        private readonly Dictionary<string, RemotePlayerMarkerTargetVM> _targetsByKey =
            new Dictionary<string, RemotePlayerMarkerTargetVM>(StringComparer.Ordinal);

        [DataSourceProperty]
        public MBBindingList<RemotePlayerMarkerTargetVM> Targets { get; } = new MBBindingList<RemotePlayerMarkerTargetVM>();

        /// <summary>The marker of the other co-op player.</summary>
        public void Show(string name, Vec2 screenPosition, int panelDistance, bool isEnemy, int distance)
        {
            ShowTarget(
                "remote",
                name,
                screenPosition,
                panelDistance,
                isEnemy ? RemotePlayerMarkerTargetVM.EnemyMarkerColor : RemotePlayerMarkerTargetVM.FriendlyMarkerColor,
                isEnemy,
                !isEnemy,
                distance);
        }

        public void ShowTarget(
            string key,
            string name,
            Vec2 screenPosition,
            int panelDistance,
            string markerColor,
            bool isEnemy,
            bool isFriendly,
            int distance)
        {
            if (!_targetsByKey.TryGetValue(key, out RemotePlayerMarkerTargetVM target))
            {
                target = new RemotePlayerMarkerTargetVM();
                _targetsByKey[key] = target;
                Targets.Add(target);
            }

            target.Name = name ?? "";
            target.ScreenPosition = screenPosition;
            target.MarkerColor = markerColor;
            target.IsEnemy = isEnemy;
            target.IsFriendly = isFriendly;
            target.Distance = distance;
            target.TextFontSize = CalculateTextFontSize(panelDistance);
            target.IsEnabled = true;
        }

        public void HideTarget(string key)
        {
            if (_targetsByKey.TryGetValue(key, out RemotePlayerMarkerTargetVM target))
                target.IsEnabled = false;
        }

        public void HideAll()
        {
            foreach (RemotePlayerMarkerTargetVM target in _targetsByKey.Values)
                target.IsEnabled = false;
        }

        public override void OnFinalize()
        {
            base.OnFinalize();
            foreach (RemotePlayerMarkerTargetVM target in _targetsByKey.Values)
                target.OnFinalize();
            _targetsByKey.Clear();
            Targets.Clear();
        }

        /// <summary>
        /// The distance a friendly marker is sized for: its real distance up to MaxPanelDistance,
        /// or 0 (full size) while the distance key is held.
        /// </summary>
        public static int CalculateFriendlyPanelDistance(int distance, bool zoomHeldForDistance)
        {
            return zoomHeldForDistance ? 0 : Math.Max(0, Math.Min(distance, MaxPanelDistance));
        }

        /// <summary>Font size shrinking linearly from NearTextFontSize at 0 m to FarTextFontSize at MaxPanelDistance.</summary>
        public static int CalculateTextFontSize(int panelDistance)
        {
            int clamped = Math.Max(0, Math.Min(panelDistance, MaxPanelDistance));
            return NearTextFontSize - (NearTextFontSize - FarTextFontSize) * clamped / MaxPanelDistance;
        }
    }
}
