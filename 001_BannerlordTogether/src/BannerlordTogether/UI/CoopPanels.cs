using System;
using System.Collections.Generic;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace BannerlordTogether.UI
{
    /// <summary>
    /// A Gauntlet movie shown as a layer on whichever screen is on top. When another screen
    /// takes the top, the panel counts as hidden and the next Show builds it there anew.
    /// </summary>
    internal abstract class CoopOverlayPanel<TViewModel> where TViewModel : ViewModel
    {
        private readonly string _movieName;
        private readonly int _layerOrder;
        private GauntletLayer _layer;
        private ScreenBase _screen;

        protected CoopOverlayPanel(string movieName, int layerOrder)
        {
            _movieName = movieName;
            _layerOrder = layerOrder;
        }

        protected TViewModel DataSource { get; set; }

        protected GauntletLayer Layer => _layer;

        public bool IsVisible => _layer != null && _screen != null && ReferenceEquals(ScreenManager.TopScreen, _screen);

        protected abstract TViewModel CreateDataSource();

        /// <summary>
        /// False when there is no screen to show on; the caller retries later.
        /// </summary>
        protected bool EnsureShown()
        {
            if (IsVisible)
            {
                return true;
            }

            RemoveLayer();
            ScreenBase top = ScreenManager.TopScreen;
            if (top == null)
            {
                return false;
            }

            DataSource ??= CreateDataSource();
            _layer = new GauntletLayer(_movieName, _layerOrder, false);
            _layer.LoadMovie(_movieName, DataSource);
            top.AddLayer(_layer);
            _screen = top;
            return true;
        }

        protected void RemoveLayer()
        {
            if (_layer == null)
            {
                return;
            }

            if (_layer.IsFocusLayer)
            {
                _layer.IsFocusLayer = false;
                ScreenManager.TryLoseFocus(_layer);
            }

            _screen?.RemoveLayer(_layer);
            _layer = null;
            _screen = null;
        }

        protected void ClosePanel(string reason)
        {
            RemoveLayer();
            DataSource?.OnFinalize();
            DataSource = null;
            global::Diagnostics.DiagnosticLog2.Verbose("[BT UI] " + _movieName + " closed reason=" + (reason ?? "none"));
        }
    }

    internal sealed class MergedBattleWaitPanel : CoopOverlayPanel<MergedBattleWaitPanel.WaitVM>
    {
        public MergedBattleWaitPanel()
            : base("BTMergedBattleWaitPanel", 5000)
        {
        }

        protected override WaitVM CreateDataSource() => new WaitVM();

        public bool Show(string title, string body, string loadingText)
        {
            if (!EnsureShown())
            {
                return false;
            }

            DataSource.Title = title ?? "";
            DataSource.Body = body ?? "";
            DataSource.LoadingText = loadingText ?? "";
            return true;
        }

        public void UpdateElapsed(TimeSpan elapsed)
        {
            if (DataSource != null)
            {
                DataSource.ElapsedText = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
            }
        }

        public void Close(string reason) => ClosePanel(reason);

        internal sealed class WaitVM : ViewModel
        {
            private string _title = "";
            private string _body = "";
            private string _loadingText = "";
            private string _elapsedText = "";

            [DataSourceProperty]
            public string Title { get => _title; set { if (value != _title) { _title = value; OnPropertyChangedWithValue(value, nameof(Title)); } } }

            [DataSourceProperty]
            public string Body { get => _body; set { if (value != _body) { _body = value; OnPropertyChangedWithValue(value, nameof(Body)); } } }

            [DataSourceProperty]
            public string LoadingText { get => _loadingText; set { if (value != _loadingText) { _loadingText = value; OnPropertyChangedWithValue(value, nameof(LoadingText)); } } }

            [DataSourceProperty]
            public string ElapsedText { get => _elapsedText; set { if (value != _elapsedText) { _elapsedText = value; OnPropertyChangedWithValue(value, nameof(ElapsedText)); } } }
        }
    }

    internal sealed class SpectatorResyncWaitPanel : CoopOverlayPanel<SpectatorResyncWaitPanel.ResyncVM>
    {
        private readonly Action _onSkip;

        public SpectatorResyncWaitPanel(Action onSkip)
            : base("BTSpectatorResyncWaitPanel", 5000)
        {
            _onSkip = onSkip;
        }

        protected override ResyncVM CreateDataSource() => new ResyncVM(_onSkip);

        /// <summary>
        /// pendingCount is the number of spectators the resync still waits for.
        /// </summary>
        public bool Show(int pendingCount)
        {
            if (!EnsureShown())
            {
                return false;
            }

            DataSource.Text = $"Waiting for {pendingCount} spectator(s) to finish loading...";
            return true;
        }

        public void Close(string reason) => ClosePanel(reason);

        internal sealed class ResyncVM : ViewModel
        {
            private readonly Action _onSkip;
            private string _text = "";

            public ResyncVM(Action onSkip)
            {
                _onSkip = onSkip;
            }

            [DataSourceProperty]
            public string Text { get => _text; set { if (value != _text) { _text = value; OnPropertyChangedWithValue(value, nameof(Text)); } } }

            public void ExecuteSkip() => _onSkip?.Invoke();
        }
    }

    /// <summary>
    /// The map chat: recent lines stay on screen, and the input line takes focus only while
    /// expanded.
    /// </summary>
    internal sealed class PlayerChatPanel : CoopOverlayPanel<PlayerChatPanel.ChatVM>
    {
        private const int MaxVisibleLines = 8;
        private readonly Action<string> _send;
        private readonly Action _onClosed;

        public PlayerChatPanel(Action<string> send, Action onClosed)
            : base("BTPlayerChatPanel", 5050)
        {
            _send = send;
            _onClosed = onClosed;
        }

        public bool IsExpanded => IsVisible && DataSource?.IsExpanded == true;

        protected override ChatVM CreateDataSource() => new ChatVM(Submit);

        public bool Show() => EnsureShown();

        public bool Expand()
        {
            if (!EnsureShown())
            {
                return false;
            }

            DataSource.IsExpanded = true;
            Layer.InputRestrictions.SetInputRestrictions(true);
            Layer.IsFocusLayer = true;
            ScreenManager.TrySetFocus(Layer);
            return true;
        }

        public void Collapse()
        {
            if (DataSource != null)
            {
                DataSource.IsExpanded = false;
            }

            if (Layer != null && Layer.IsFocusLayer)
            {
                Layer.IsFocusLayer = false;
                ScreenManager.TryLoseFocus(Layer);
            }
        }

        /// <summary>
        /// Sends the typed line, if any, and collapses the input.
        /// </summary>
        public void Submit()
        {
            string text = DataSource?.InputText ?? "";
            if (DataSource != null)
            {
                DataSource.InputText = "";
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                _send?.Invoke(text.Trim());
            }

            Collapse();
        }

        public void AddMessage(string sender, string text)
        {
            DataSource ??= CreateDataSource();
            DataSource.AddLine((sender ?? "") + ": " + (text ?? ""), MaxVisibleLines);
        }

        public void Close()
        {
            ClosePanel("closed");
            _onClosed?.Invoke();
        }

        internal sealed class ChatVM : ViewModel
        {
            private readonly Action _submit;
            private readonly List<string> _lines = new List<string>();
            private string _messagesText = "";
            private string _inputText = "";
            private bool _isExpanded;

            public ChatVM(Action submit)
            {
                _submit = submit;
            }

            [DataSourceProperty]
            public string MessagesText { get => _messagesText; set { if (value != _messagesText) { _messagesText = value; OnPropertyChangedWithValue(value, nameof(MessagesText)); } } }

            [DataSourceProperty]
            public string InputText { get => _inputText; set { if (value != _inputText) { _inputText = value; OnPropertyChangedWithValue(value, nameof(InputText)); } } }

            [DataSourceProperty]
            public bool IsExpanded { get => _isExpanded; set { if (value != _isExpanded) { _isExpanded = value; OnPropertyChangedWithValue(value, nameof(IsExpanded)); } } }

            public void ExecuteSubmit() => _submit?.Invoke();

            internal void AddLine(string line, int maxLines)
            {
                _lines.Add(line);
                if (_lines.Count > maxLines)
                {
                    _lines.RemoveRange(0, _lines.Count - maxLines);
                }

                MessagesText = string.Join("\n", _lines);
            }
        }
    }
}
