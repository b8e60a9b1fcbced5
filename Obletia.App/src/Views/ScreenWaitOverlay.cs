using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

// The panel shown over a remote screen while no picture arrives from the other side,
// with its status text, a hint, and retry/close actions once waiting runs long.
public sealed class ScreenWaitOverlay : Border
{
    private readonly ScreenWait _model;
    private readonly Func<int> _pictures;
    private readonly Func<Task> _retry;
    private readonly Func<Task> _close;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly TextBlock _hint;
    private readonly ProgressBar _busy;
    private readonly StackPanel _actions;
    private readonly DispatcherTimer _timer;
    private int _frames;

    /// <summary>
    /// Replaceable so the wait thresholds can be driven without real time passing.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public ScreenWait Model => _model;

    public ScreenWaitView Shown { get; private set; } = ScreenWaitView.None;

    public Button RetryButton { get; }

    public Button CloseButton { get; }

    public ScreenWaitOverlay(ScreenWait model, Func<int> pictures, Func<Task> retry,
        Func<Task> close, int stallBeforeMs = 8000, int giveUpBeforeMs = 45000)
    {
        _model = model;
        _pictures = pictures;
        _retry = retry;
        _close = close;
        _title = new TextBlock { FontWeight = FontWeight.SemiBold };
        Ui.Ax(_title, Loc.Get("wait.status"));
        _detail = new TextBlock { FontSize = 12, Opacity = 0.72, TextWrapping = TextWrapping.Wrap, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        _hint = new TextBlock { FontSize = 12, Opacity = 0.6, TextWrapping = TextWrapping.Wrap, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        Ui.Ax(_hint, Loc.Get("wait.hint"));
        _busy = new ProgressBar { IsIndeterminate = true, Width = 180 };
        Avalonia.Automation.AutomationProperties.SetName(_busy, Loc.Get("wait.status"));
        RetryButton = Ui.Btn(Loc.Get("wait.retry"), "quiet", () => { _ = Retry(); });
        Ui.Ax(RetryButton, Loc.Get("wait.retryWhat"));
        CloseButton = Ui.Btn(Loc.Get("wait.close"), "quiet", () => { _ = _close(); });
        Ui.Ax(CloseButton, Loc.Get("wait.end"));
        _actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            IsVisible = false,
        };
        _actions.Children.Add(RetryButton);
        _actions.Children.Add(CloseButton);
        Child = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Children =
            {
                _title, _detail, _hint, _busy, _actions,
            },
        };
        Background = Brushes.Black;
        TextElement.SetForeground(this, Brushes.White);
        Opacity = 0.82;
        IsVisible = false;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Refresh();

        // The clock runs only while the overlay is in the visual tree.
        AttachedToVisualTree += (_, _) => { _timer.Start(); Refresh(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public void OnScreen(JsonNode d)
    {
        // Each field is passed as text or null when missing; the model decides what those mean.
        // The time is taken here so the model and the later refresh see one clock. Pictures that
        // came before the event are counted first, so they don't clear it as if they came after.
        _frames = _pictures();
        _model.OnHost(d["state"]?.ToString(), d["text"]?.ToString(),
            d["hint"]?.ToString(), Now());
        Refresh();
    }

    private async Task Retry()
    {
        // The model is reset and the panel redrawn before the retry request, so the user sees
        // waiting restart at once rather than after the call returns.
        _model.Retry(Now());
        Refresh();
        // A failed retry is swallowed so the click handler's discarded task never faults; the
        // model has already restarted its wait, so the panel keeps counting.
        try { await _retry(); } catch (EngineException) { }
    }

    public void Refresh()
    {
        int frames = _pictures();
        // The picture count only reports progress: any change, up or down, counts as a new
        // picture, and the first refresh after attach compares against zero.
        if (frames != _frames) { _frames = frames; _model.OnPicture(); }
        var view = _model.View(Now());
        Shown = view;
        IsVisible = view.Visible;
        // A hidden panel keeps its old texts; they are rewritten on the next visible refresh.
        if (!view.Visible) return;
        _title.Text = view.Title;
        _detail.Text = view.Detail;
        // An empty detail or hint is collapsed so the stack's 12-pixel spacing does not leave
        // gaps.
        _detail.IsVisible = view.Detail.Length > 0;
        _hint.Text = view.Hint;
        _hint.IsVisible = view.Hint.Length > 0;
        _busy.IsVisible = view.Busy;
        _actions.IsVisible = view.Actions;
    }
}
