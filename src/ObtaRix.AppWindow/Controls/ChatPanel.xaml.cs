/*
 * Code-behind for the chat view. It follows whichever MainViewModel is set as DataContext,
 * listening to its property changes and to its Messages collection, and scrolls the message list
 * to the end when a message is added, the collection is replaced, or IsBusy changes.
 * _subscribedMessages records the one collection currently hooked so it can be detached later. The
 * panel also gives visual feedback when a message is copied, passes mouse-wheel scrolling from
 * embedded markdown viewers on to the chat list, and makes Enter send while Shift+Enter inserts a
 * newline.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MdXaml;
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.AppWindow.Controls;

public partial class ChatPanel
{
    /// <summary>
    /// The only collection whose CollectionChanged is currently hooked, or null when none is.
    /// Keeping it lets the handler be removed even after the view model has swapped in a new
    /// Messages instance.
    /// </summary>
    INotifyCollectionChanged? _subscribedMessages;

    public ChatPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            UnsubscribeMessages(oldVm.Messages);
        }

        if (e.NewValue is MainViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            SubscribeMessages(newVm.Messages);
        }
    }

    void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Messages) && sender is MainViewModel vm)
        {
            // UnsubscribeMessages ignores its argument and detaches whatever _subscribedMessages
            // holds, so passing null still removes the handler from the replaced collection before
            // the new one is hooked.
            UnsubscribeMessages(null);
            SubscribeMessages(vm.Messages);
            // Scroll to show the new last message
            ScrollToBottom();
        }
        else if (e.PropertyName == nameof(MainViewModel.IsBusy))
        {
            // When busy indicator appears, scroll it into view
            ScrollToBottom();
        }
    }

    void SubscribeMessages(INotifyCollectionChanged? messages)
    {
        _subscribedMessages = messages;
        if (messages != null)
            messages.CollectionChanged += OnMessagesCollectionChanged;
    }

    void UnsubscribeMessages(INotifyCollectionChanged? _)
    {
        if (_subscribedMessages != null)
        {
            _subscribedMessages.CollectionChanged -= OnMessagesCollectionChanged;
            _subscribedMessages = null;
        }
    }

    void OnMessagesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            ScrollToBottom();
    }

    void ScrollToBottom()
    {
        // Queued at Loaded priority so the scroll runs after layout has taken in the newly added
        // item or busy indicator.
        Dispatcher.InvokeAsync(() => MessagesScrollViewer.ScrollToEnd(), DispatcherPriority.Loaded);
    }

    void AiDisclaimerLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://assistant.example/support") { UseShellExecute = true });
        }
        catch { }
    }

    void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string text)
            return;

        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
            return;
        }

        // The button's content must be a Grid whose first two children are the copy and check
        // icons. Any other layout skips the icon swap, but the text has already been copied.
        if (btn.Content is not Grid grid || grid.Children.Count < 2)
            return;

        if (grid.Children[0] is not TextBlock copyIcon ||
            grid.Children[1] is not TextBlock checkIcon)
            return;

        copyIcon.Visibility = Visibility.Collapsed;
        checkIcon.Visibility = Visibility.Visible;

        // Each click creates its own timer, which swaps the icons back after 1.5 s and stops
        // itself so it fires once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            copyIcon.Visibility = Visibility.Visible;
            checkIcon.Visibility = Visibility.Collapsed;
        };
        timer.Start();
    }

    /// <summary>
    /// Prevent MarkdownScrollViewer from consuming mouse wheel events;
    /// re-raise them on the chat ScrollViewer so it scrolls naturally.
    /// </summary>
    void MarkdownViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the original event handled stops the markdown viewer from scrolling itself. The
        // new event raised on MessagesScrollViewer carries the same delta, so the chat list
        // scrolls by the same amount.
        e.Handled = true;
        var raised = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender
        };
        MessagesScrollViewer.RaiseEvent(raised);
    }

    /// <summary>
    /// Enter sends the message. Shift+Enter inserts a newline in the input TextBox.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter && MessageInput.IsFocused)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Insert literal newline at the caret position
                var caret = MessageInput.CaretIndex;
                // Setting SelectedText replaces any selection with the newline. The caret is then
                // moved past the inserted text by NewLine's length, which is 2 characters on
                // Windows.
                MessageInput.SelectedText = Environment.NewLine;
                MessageInput.CaretIndex = caret + Environment.NewLine.Length;
            }
            else
            {
                // Trigger binding update so ViewModel.CurrentMessage is up to date
                MessageInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                // The command runs only when CanExecute allows it. In either case the key is
                // marked handled below, so a plain Enter never reaches the TextBox as a newline.
                if (DataContext is MainViewModel vm && vm.SendMessageCommand.CanExecute(null))
                    vm.SendMessageCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }
}
