// Stand-in for the game's API: screens and their layers. Nothing is drawn; the stack of screens is kept
// so the top screen can be asked for and ticked, and each screen's layers so the launcher can print them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.InputSystem;
using TaleWorlds.Localization;

namespace TaleWorlds.ScreenSystem
{
    public class ScreenLayer
    {
        public InputContext Input { get; } = new InputContext();
        public InputRestrictions InputRestrictions { get; } = new InputRestrictions();
        public bool IsFocusLayer { get; set; }
        public bool IsSuspended { get; internal set; }
    }

    public class InputRestrictions
    {
        public void SetInputRestrictions(bool isMouseVisible = true)
        {
        }
    }

    public class ScreenBase
    {
        private readonly List<ScreenLayer> _layers = new List<ScreenLayer>();

        public IReadOnlyList<ScreenLayer> Layers => _layers;

        public void AddLayer(ScreenLayer layer)
        {
            if (layer != null && !_layers.Contains(layer))
            {
                _layers.Add(layer);
            }
        }

        public void RemoveLayer(ScreenLayer layer)
        {
            _layers.Remove(layer);
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnFrameTick(float dt)
        {
        }

        protected virtual void OnFinalize()
        {
        }

        internal void HandleInitialize() => OnInitialize();
        internal void HandleFrameTick(float dt) => OnFrameTick(dt);
        internal void HandleFinalize() => OnFinalize();
    }

    public static class ScreenManager
    {
        private static readonly List<ScreenBase> Screens = new List<ScreenBase>();

        public static ScreenBase TopScreen => Screens.Count > 0 ? Screens[Screens.Count - 1] : null;

        public static void PushScreen(ScreenBase screen)
        {
            Screens.Add(screen);
            screen.HandleInitialize();
        }

        public static void PopScreen()
        {
            ScreenBase top = TopScreen;
            if (top == null)
            {
                return;
            }
            Screens.RemoveAt(Screens.Count - 1);
            top.HandleFinalize();
        }

        /// <summary>Ticks the top screen (called by the launcher each frame).</summary>
        public static void Tick(float dt)
        {
            TopScreen?.HandleFrameTick(dt);
        }

        public static void SetSuspendLayer(ScreenLayer layer, bool isSuspended)
        {
            layer.IsSuspended = isSuspended;
        }

        public static void TrySetFocus(ScreenLayer layer)
        {
        }

        public static void TryLoseFocus(ScreenLayer layer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnGameWindowFocusChange(bool focusGained)
        {
        }
    }

    public class InitialStateOption
    {
        private readonly Action _action;
        private readonly Func<(bool, TextObject)> _isDisabledAndReason;
        private readonly Func<bool> _isHidden;

        public InitialStateOption(string id, TextObject name, int orderIndex, Action action, Func<(bool, TextObject)> isDisabledAndReason, TextObject enabledHint = null, Func<bool> isHidden = null)
        {
            Id = id;
            Name = name;
            OrderIndex = orderIndex;
            _action = action;
            _isDisabledAndReason = isDisabledAndReason;
            _isHidden = isHidden;
        }

        public string Id { get; }
        public TextObject Name { get; }
        public int OrderIndex { get; }

        public void DoAction() => _action?.Invoke();
        public (bool, TextObject) IsDisabledAndReason() => _isDisabledAndReason?.Invoke() ?? (false, null);
        public bool IsHidden() => _isHidden?.Invoke() ?? false;
    }
}
