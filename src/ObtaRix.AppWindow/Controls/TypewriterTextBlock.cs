/*
 * Cycles through the Items strings, typing one character per tick of a DispatcherTimer whose
 * interval is TypeSpeed, holding each finished string for PauseDuration and then clearing it. The
 * animation restarts from the first item whenever the control becomes visible, and it stops and
 * clears the text when the control is hidden. Pauses are counted in ticks, so every duration is
 * converted by dividing it by TypeSpeed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObtaRix.AppWindow.Controls;

/// <summary>
/// A TextBlock that types out a series of strings character-by-character.
/// Starts animating when visible, stops when hidden.
/// </summary>
public class TypewriterTextBlock : TextBlock
{
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(string[]), typeof(TypewriterTextBlock),
            new PropertyMetadata(Array.Empty<string>()));

    public static readonly DependencyProperty TypeSpeedProperty =
        DependencyProperty.Register(nameof(TypeSpeed), typeof(TimeSpan), typeof(TypewriterTextBlock),
            new PropertyMetadata(TimeSpan.FromMilliseconds(50)));

    public static readonly DependencyProperty PauseDurationProperty =
        DependencyProperty.Register(nameof(PauseDuration), typeof(TimeSpan), typeof(TypewriterTextBlock),
            new PropertyMetadata(TimeSpan.FromSeconds(2)));

    private DispatcherTimer? _timer;
    /// <summary>
    /// Wraps back to 0 after the last item.
    /// </summary>
    private int _currentItemIndex;
    private int _currentCharIndex;
    /// <summary>
    /// While above zero, each tick only counts down; nothing is typed.
    /// </summary>
    private int _pauseTicksRemaining;

    public TypewriterTextBlock()
    {
        IsVisibleChanged += OnIsVisibleChanged;
    }

    public string[] Items
    {
        get => (string[])GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public TimeSpan TypeSpeed
    {
        get => (TimeSpan)GetValue(TypeSpeedProperty);
        set => SetValue(TypeSpeedProperty, value);
    }

    public TimeSpan PauseDuration
    {
        get => (TimeSpan)GetValue(PauseDurationProperty);
        set => SetValue(PauseDurationProperty, value);
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            StartAnimation();
        }
        else
        {
            StopAnimation();
        }
    }

    private void StartAnimation()
    {
        if (Items.Length == 0)
            return;

        _currentItemIndex = 0;
        _currentCharIndex = 0;
        // An initial delay before typing starts: 750 ms / 50 ms gives 15 ticks, and the cast
        // truncates any fraction.
        _pauseTicksRemaining = (int)(TimeSpan.FromMilliseconds(750) / TypeSpeed);
        Text = string.Empty;

        // A new timer is created on each show; StopAnimation drops the previous timer when the
        // control is hidden.
        _timer = new DispatcherTimer
        {
            Interval = TypeSpeed,
        };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void StopAnimation()
    {
        if (_timer != null)
        {
            _timer.Stop();
            // Detaching OnTick together with dropping the reference ensures a stopped timer never
            // updates the text.
            _timer.Tick -= OnTick;
            _timer = null;
        }
        Text = string.Empty;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (Items.Length == 0)
            return;

        if (_pauseTicksRemaining > 0)
        {
            _pauseTicksRemaining--;
            // The text is cleared on the last pause tick, so the next tick starts typing the new
            // item from its first character.
            if (_pauseTicksRemaining == 0)
            {
                _currentCharIndex = 0;
                Text = string.Empty;
            }
            return;
        }

        var currentItem = Items[_currentItemIndex];

        if (_currentCharIndex < currentItem.Length)
        {
            _currentCharIndex++;
            // The range slice shows the first _currentCharIndex characters; typing "abc" shows
            // "a", then "ab", then "abc".
            Text = currentItem[.._currentCharIndex];
        }
        else
        {
            // Once the whole item is shown, the index moves on (with 3 items, index 2 becomes 0)
            // and the hold begins, 2 s / 50 ms = 40 ticks with the defaults.
            _currentItemIndex = (_currentItemIndex + 1) % Items.Length;
            _pauseTicksRemaining = (int)(PauseDuration / TypeSpeed);
        }
    }
}
