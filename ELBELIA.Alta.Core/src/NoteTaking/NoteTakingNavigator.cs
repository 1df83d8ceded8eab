/*
 * Tracks which note-taking value editor has focus and moves that focus through a flat editor list
 * in response to Move calls. Assigning ValueEditors groups the editors by plot and by trait,
 * subscribes to their focus events and focuses the first one. The number of distinct traits then
 * acts as the stride for left and right moves, while up and down step by one and wrap around.
 * MoveNext walks a lazily built linked list in plot-first or trait-first order. Each change of
 * Current raises CurrentEditorChanged, and clearing Current starts a background loop that pulls
 * focus back to the previous editor.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;

using AsyncAwaitBestPractices;
using ELBELIA.Alta.Map;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using InputManager = System.Windows.Input.InputManager;

namespace ELBELIA.Alta.NoteTaking;

public class NoteTakingNavigator : INoteTakingNavigator
{
    /// <summary>
    /// Used by the polling loop in the Current setter to run the focus and mouse checks through
    /// BeginInvoke instead of on the thread-pool task, since WPF Keyboard and Mouse state belongs
    /// to the UI thread.
    /// </summary>
    private readonly IAsyncDispatcher _dispatcher;

    public NoteTakingNavigator(IAsyncDispatcher dispatcher) : base()
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    #region Lists

    /// <summary>
    /// Built on first read by flattening the plot grouping, then cached until UpdateLists resets
    /// the field so that the next read rebuilds it.
    /// </summary>
    public LinkedList<INoteTakingEditor> PlotFirstList => _plotFirstList ?? (_plotFirstList = CreatePlotFirstList());

    /// <summary>
    /// Cached the same way as PlotFirstList, but flattened from the trait grouping, so editors of
    /// one trait sit next to each other.
    /// </summary>
    public LinkedList<INoteTakingEditor> TraitFirstList => _traitFirstList ?? (_traitFirstList = CreateTraitFirstList());


    #endregion

    #region Events

    public event EventHandler<AsyncEventArgs>? CollectionOrderChanged;
    public event EventHandler<CurrentEditorChangedEventArgs>? CurrentEditorChanged;
    public event EventHandler<AsyncEventArgs>? ReachedEnd;
    public event EventHandler<AsyncEventArgs>? NavigateBackRequested;

    #endregion

    #region INoteTakingNavigator

    /// <summary>
    /// Only a real change stores the order and raises CollectionOrderChanged; passing the current
    /// order returns without an event.
    /// </summary>
    public async Task ChangeCollectionOrder(NoteTakingCollectionOrder order)
    {
        if (NoteTakingCollectionOrder == order)
        {
            return;
        }
        NoteTakingCollectionOrder = order;
        await RaiseCollectionOrderChanged();
    }
    /// <summary>
    /// Holds the editor that was current before the last assignment to Current, including an
    /// assignment of null; MoveNext falls back to it so navigation can resume after Current was
    /// cleared.
    /// </summary>
    public INoteTakingEditor? Previous
    {
        get;
        private set;
    }

    public NoteTakingCollectionOrder NoteTakingCollectionOrder { get; private set; }

    public INoteTakingEditor? Current
    {
        get => _current;
        set
        {
            // Previous is updated on every assignment, even an unchanged one, so assigning the
            // same editor twice makes Previous equal Current.
            Previous = _current;
            var previous = _current;
            _current = value;

            // Only a change from an editor to null starts the focus-recovery loop; null to null,
            // or any assignment of an editor, does not.
            if (Current == null && previous != null)
            {
                Task.Run(async () =>
                {
                    // force focus back into Current editor
                    //
                    var stopwatch = Stopwatch.StartNew();
                    // Polls every 80 ms for at most 60 seconds and stops as soon as anything sets
                    // Current again, either an editor gaining focus or the dispatched action
                    // below.
                    while (Current == null && stopwatch.ElapsedMilliseconds < 60000)
                    {
                        await Task.Delay(80);
                        // While a user notification is shown nothing is dispatched, so focus stays
                        // with the notification and the loop keeps waiting within its time limit.
                        if (!UserNotificationViewModel.IsNotificationVisible)
                        {
                            if (Current is not null)
                            {
                                break;
                            }

                            _dispatcher.BeginInvoke(() =>
                            {
                                if (Mouse.LeftButton != MouseButtonState.Pressed && Current == null)
                                {
                                    // there's a race condition here when going back to the value edit page from the search panel: the search textbox steals focus away from the value editor.
                                    // So this checks to see if the focused element is a text box (might be wrong, but I can't think of when we'd want to transfer focus away from a text box to an editor), and that the left
                                    // mouse button isn't pressed (in case the user clicked inside of a textbox, that way the user can still click a search button that isn't a submit style button).
                                    //
                                    if (Keyboard.FocusedElement is not TextBoxBase and not (ComboBox or ComboBoxItem) )
                                    {
                                        // A ScrollViewer holding focus is tolerated only for the
                                        // first 750 ms; a check at 800 ms, for example, restores
                                        // the editor even though a ScrollViewer has focus.
                                        if (Keyboard.FocusedElement is not ScrollViewer || stopwatch.ElapsedMilliseconds >= 750)
                                        {
                                            previous.SetFocus();
                                            // This re-enters the setter with a non-null value,
                                            // which ends the loop at its next check and raises
                                            // CurrentEditorChanged from null to the restored
                                            // editor.
                                            Current = previous;
                                        }
                                    }
                                }
                            });
                        }
                    }
                }).SafeFireAndForget();
            }

            // Raised without awaiting, so handlers may still be running after the setter returns.
            NotifyCurrentEditorChanged(previous, _current).SafeFireAndForget();
        }
    }

    public IList<INoteTakingEditor>? ValueEditors
    {
        get => _valueEditors;
        set
        {
            // A non-empty list rebuilds the groupings and focuses its first editor through
            // UpdateLists; null or an empty list only stores the value.
            _valueEditors = value;
            UpdateLists();
        }
    }
    public Task<bool> MoveDown()
    {
        // _traitToEditor stays null until UpdateLists has processed a non-empty list, so this also
        // rejects moves before the editors are grouped.
        if (_valueEditors == null || _traitToEditor == null)
        {
            return Task.FromResult(false);
        }

        // From the last editor, down wraps to the first; with an empty list both sides are null,
        // FirstOrDefault also gives null and the move reports false.
        if (Current == _valueEditors.LastOrDefault())
        {
            Current = _valueEditors.FirstOrDefault();
            if (Current != null)
            {
                Current.SetFocus();
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        // IndexOf gives -1 when Current is null or not in the list, which makes the move fail; the
        // last index was handled above, so index + 1 stays in range.
        var index = _valueEditors.IndexOf(Current);
        if (index >= 0)
        {
            Current = _valueEditors[index + 1];
            Current.SetFocus();
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    public async Task<bool> MoveLeft()
    {
        if (_valueEditors == null || _traitToEditor == null)
        {
            return false;
        }

        // The flat list is stepped through in blocks of T, the number of distinct traits, so left
        // goes back T places: with T = 3 and 9 editors, index 5 moves to 2.
        var index = _valueEditors.IndexOf(Current);
        if (index >= _traitToEditor.Keys.Count)
        {
            Current = _valueEditors[index - _traitToEditor.Keys.Count];
            Current.SetFocus();
            return true;
        }
        else if (index > 0)
        {
            // From the first block, left jumps into the final block one position earlier: with T =
            // 3 and 9 editors, index 2 gives 8 - (3 - 2) = 7 and index 1 gives 6.
            var lastIndex = _valueEditors.Count - 1 - (_traitToEditor.Keys.Count -  index % _traitToEditor.Keys.Count);
            if (lastIndex >= 0)
            {
                Current = _valueEditors[lastIndex];
                Current.SetFocus();
                return true;
            }
        }

        // Index 0, or -1 for a Current not in the list, asks listeners to navigate back, and true
        // is returned in that case too.
        await RaiseNavigateBackRequest();
        return true;
    }

    public async Task MoveNext()
    {
        // Current falls back to Previous so that a move after focus was cleared continues from the
        // last editor; Find returns null when the editor is not in the list, which is reported as
        // reaching the end.
        LinkedListNode<INoteTakingEditor>? node = NoteTakingCollectionOrder switch
        {
            NoteTakingCollectionOrder.PlotFirst => PlotFirstList.Find(Current ?? Previous),
            NoteTakingCollectionOrder.TraitFirst => TraitFirstList.Find(Current ?? Previous),
            _ => throw new ArgumentOutOfRangeException()
        };
        
        if (node?.Next != null)
        {
            Current = node.Next.Value;
            Current.SetFocus();
        }
        else
        {
            await RaiseReachedEnd();
        }
    }

    public async Task<bool> MoveRight()
    {
        if (_valueEditors == null || _traitToEditor == null)
        {
            return false;
        }

        var index = _valueEditors.IndexOf(Current);
        // Right steps forward by T: with T = 3 and 9 editors, index 4 moves to 7.
        if (index + _traitToEditor.Keys.Count < _valueEditors.Count)
        {
            Current = _valueEditors[index + _traitToEditor.Keys.Count];
            Current.SetFocus();
            return true;
        }
        else if (Current != _valueEditors.LastOrDefault())
        {
            // When a step of T would pass the end, right wraps to the next position in the first
            // block: index 7 gives 7 % 3 + 1 = 2.
            var firstIndex = index % _traitToEditor.Keys.Count + 1;
            if (firstIndex > 0 && firstIndex < _valueEditors.Count)
            {
                Current = _valueEditors[firstIndex];
                Current.SetFocus();
                return true;
            }
        }
        // Reached from the last editor or when the wrapped index is out of range; the method still
        // returns true.
        await RaiseReachedEnd();
        return true;
    }

    public Task<bool> MoveUp()
    {
        if (_valueEditors == null || _traitToEditor == null || _valueEditors.Count == 0)
        {
            return Task.FromResult(false);
        }

        // Up steps back one; index 0, or -1 when Current is not in the list, wraps to the last
        // editor, so with a non-empty list this method returns true.
        var index = _valueEditors.IndexOf(Current);
        if (index > 0)
        {
            Current = _valueEditors[index - 1];
            Current.SetFocus();
            return Task.FromResult(true);
        }

        // wrap around
        Current = _valueEditors[^1];
        Current.SetFocus();
        return Task.FromResult(true);
    }

    public void SetCurrent(TraitDataKey currentTraitDataKey)
    {
        if (_valueEditors == null)
        {
            return;
        }

        // A null key clears Current, which starts the focus-recovery loop in the setter and keeps
        // the cleared editor in Previous.
        if (currentTraitDataKey == null && Current != null)
        {
            Current = null;
        }

        // The first editor whose view model key matches becomes current; unlike the Move methods,
        // no focus call is made here.
        foreach (var editor in _valueEditors)
        {
            if (editor.ViewModel.TraitDataKey == currentTraitDataKey)
            {
                Current = editor;
                return;
            }
        }
    }

    protected async ValueTask RaiseNavigateBackRequest()
    {
        await NavigateBackRequested.InvokeAsync(this);
    }

    protected async ValueTask RaiseReachedEnd()
    {
        await ReachedEnd.InvokeAsync(this);
    }

    #endregion

    private LinkedList<INoteTakingEditor> CreatePlotFirstList()
    {
        var result = new LinkedList<INoteTakingEditor>();
        foreach (var editor in _plotToEditor.SelectMany(item => item.Value))
        {
            result.AddLast(editor);
        }
        return result;
    }
    
    private LinkedList<INoteTakingEditor> CreateTraitFirstList()
    {
        var result = new LinkedList<INoteTakingEditor>();
        foreach (var editor in _traitToEditor.SelectMany(item => item.Value))
        {
            result.AddLast(editor);
        }
        return result;
    }

    private async ValueTask NotifyCurrentEditorChanged(INoteTakingEditor? previous, INoteTakingEditor? current)
    {
        // Skips the event when the same editor is assigned again.
        if (previous == current)
        {
            return;
        }
        await CurrentEditorChanged.InvokeAsync(this, new CurrentEditorChangedEventArgs(previous, current));
    }

    private void OnValueEditorReceivedFocus(object? sender, EventArgs e)
    {
        // Keeps Current in step when an editor gains focus by means other than the Move methods,
        // so the next move starts from the focused editor.
        if (sender is INoteTakingEditor editor)
        {
            Current = editor;
        }
    }

    private async ValueTask RaiseCollectionOrderChanged()
    {
        await CollectionOrderChanged.InvokeAsync(this);
    }

    private void UpdateLists()
    {
        if (ValueEditors == null || ValueEditors.Count == 0)
        {
            return;
        }

        // Resetting the cached linked lists makes PlotFirstList and TraitFirstList rebuild from
        // the new groupings on their next read.
        _plotFirstList = null;
        _traitFirstList = null;
        _plotToEditor = new();
        _traitToEditor = new();
        foreach (var editor in ValueEditors)
        {
            // Each editor passed in gets a focus handler, and none are removed here.
            editor.EditorGotFocus += OnValueEditorReceivedFocus;
            if (!_plotToEditor.ContainsKey(editor.ViewModel.Plot))
            {
                _plotToEditor.Add(editor.ViewModel.Plot, new List<INoteTakingEditor>());
            }
            _plotToEditor[editor.ViewModel.Plot].Add(editor);

            if (!_traitToEditor.ContainsKey(editor.ViewModel.Trait))
            {
                _traitToEditor.Add(editor.ViewModel.Trait, new List<INoteTakingEditor>());
            }
            _traitToEditor[editor.ViewModel.Trait].Add(editor);
        }

        // Going through the setter means CurrentEditorChanged fires for the first editor as well.
        Current = ValueEditors[0];
        Current.SetFocus();
    }

    private INoteTakingEditor? _current;
    private LinkedList<INoteTakingEditor>? _plotFirstList;
    private Dictionary<PlotPosition, IList<INoteTakingEditor>>? _plotToEditor;
    private LinkedList<INoteTakingEditor>? _traitFirstList;
    private Dictionary<Trait, IList<INoteTakingEditor>>? _traitToEditor;
    private IList<INoteTakingEditor>? _valueEditors;
}
