using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Engine;
using PageCaptureStudio.Core.Imaging;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>One captured page as it appears in the Review page grid.</summary>
public sealed partial class PageItemViewModel : ObservableObject
{
    private readonly string _capturesFolder;
    private readonly string _thumbnailsFolder;

    public PageItemViewModel(CapturePage model, string capturesFolder, string thumbnailsFolder)
    {
        Model = model;
        _capturesFolder = capturesFolder;
        _thumbnailsFolder = thumbnailsFolder;
        _rotationDegrees = model.RotationDegrees;
    }

    public CapturePage Model { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int _rotationDegrees;

    /// <summary>Set by duplicate detection so the user can see borderline matches.</summary>
    [ObservableProperty]
    private bool _isPossibleDuplicate;

    public int Order => Model.Order;

    /// <summary>Path to the square thumbnail (falls back to the full image).</summary>
    public string ThumbnailPath =>
        string.IsNullOrEmpty(Model.ThumbnailFileName)
            ? FullImagePath
            : Path.Combine(_thumbnailsFolder, Model.ThumbnailFileName);

    public string FullImagePath => Path.Combine(_capturesFolder, Model.FileName);

    public string Title => string.IsNullOrWhiteSpace(Model.DisplayName)
        ? $"Page {Order}"
        : Model.DisplayName!;

    public string Dimensions => $"{Model.Width} × {Model.Height}";

    /// <summary>
    /// Writes the rotation straight to the model, so Persist saves it without copying it
    /// separately.
    /// </summary>
    partial void OnRotationDegreesChanged(int value) => Model.RotationDegrees = value;

    public void RaiseOrderChanged()
    {
        OnPropertyChanged(nameof(Order));
        OnPropertyChanged(nameof(Title));
    }
}

/// <summary>
/// Backs the Review page: the page-management grid with
/// select all / clear, rotate, move, delete, undo, remove-duplicates and possible-duplicate review.
/// </summary>
public sealed partial class ReviewViewModel : ObservableObject, IRefreshable
{
    private readonly WorkspaceState _workspace;
    private readonly ISessionService _sessions;
    private readonly IImageComparisonService _compare;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly CaptureCoordinator _coordinator;

    public ReviewViewModel(
        WorkspaceState workspace,
        ISessionService sessions,
        IImageComparisonService compare,
        INavigationService navigation,
        IDialogService dialogs,
        CaptureCoordinator coordinator)
    {
        _workspace = workspace;
        _sessions = sessions;
        _compare = compare;
        _navigation = navigation;
        _dialogs = dialogs;
        _coordinator = coordinator;

        _coordinator.PageCaptured += OnPageCaptured;
        // Capture can stop on its own, so the flag is cleared from the coordinator event rather
        // than only on refresh.
        _coordinator.SessionStopped += (_, _) => IsCapturing = false;
        // A run started from the wizard begins after this page's refresh, so the flag is set here.
        _coordinator.SessionStarted += _ => IsCapturing = true;
        // Deleted pages belong to the session they were deleted from, so Undo forgets them when
        // another session opens.
        _workspace.CurrentSessionChanged += (_, _) => { _undo.Clear(); CanUndo = false; };
    }

    public ObservableCollection<PageItemViewModel> Pages { get; } = new();

    [ObservableProperty]
    private string _sessionName = string.Empty;

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private bool _isCapturing;

    [ObservableProperty]
    private int _pageCount;

    [ObservableProperty]
    private bool _canUndo;

    public Task RefreshAsync()
    {
        IsCapturing = _coordinator.IsRunning;
        Reload();
        return Task.CompletedTask;
    }

    private void Reload()
    {
        // Rebuilds the grid from the session. New view models start unselected and unflagged, so
        // any selection is lost.
        Pages.Clear();
        CaptureSession? session = _workspace.CurrentSession;
        if (session is null)
        {
            IsEmpty = true;
            PageCount = 0;
            SessionName = string.Empty;
            return;
        }

        SessionName = session.Name;
        foreach (CapturePage page in session.Pages.OrderBy(p => p.Order))
            Pages.Add(new PageItemViewModel(page, session.CapturesPath, session.ThumbnailsPath));

        PageCount = Pages.Count;
        IsEmpty = Pages.Count == 0;
    }

    private void OnPageCaptured(CapturePage page)
    {
        CaptureSession? session = _workspace.CurrentSession;
        if (session is null)
            return;

        Pages.Add(new PageItemViewModel(page, session.CapturesPath, session.ThumbnailsPath));
        PageCount = Pages.Count;
        IsEmpty = false;
    }

    private IEnumerable<PageItemViewModel> Selected => Pages.Where(p => p.IsSelected);

    [RelayCommand] private void SelectAll() { foreach (var p in Pages) p.IsSelected = true; }
    [RelayCommand] private void ClearSelection() { foreach (var p in Pages) p.IsSelected = false; }

    [RelayCommand]
    private void RotateLeft() => RotateSelected(-90);

    [RelayCommand]
    private void RotateRight() => RotateSelected(90);

    /// <summary>
    /// Rotates each selected page by delta degrees and saves. With nothing selected, the first page
    /// is rotated instead, so the command always acts on something while pages exist.
    /// </summary>
    private void RotateSelected(int delta)
    {
        var targets = Selected.ToList();
        if (targets.Count == 0 && Pages.Count > 0)
            targets.Add(Pages[0]);

        foreach (var target in targets)
            target.RotationDegrees = ((target.RotationDegrees + delta) % 360 + 360) % 360;

        Persist();
    }

    [RelayCommand]
    private void MoveUp()
    {
        // Pages are visited in grid order, so a selected block moves up as a unit. A page whose
        // upper neighbour is selected stays put, which keeps a block at the top from reordering
        // itself.
        foreach (var target in Selected.ToList())
        {
            int index = Pages.IndexOf(target);
            if (index > 0 && !Pages[index - 1].IsSelected)
                Pages.Move(index, index - 1);
        }
        Reindex();
    }

    [RelayCommand]
    private void MoveDown()
    {
        // Visits selected pages from the bottom up, so a lower selected page moves before the one
        // above it checks its neighbour. In grid order, a block would stay stuck behind its own
        // selected pages.
        foreach (var target in Selected.OrderByDescending(Pages.IndexOf).ToList())
        {
            int index = Pages.IndexOf(target);
            if (index < Pages.Count - 1 && !Pages[index + 1].IsSelected)
                Pages.Move(index, index + 1);
        }
        Reindex();
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        var targets = Selected.ToList();
        if (targets.Count == 0)
            return;

        // Each removal is pushed with the index it had at that moment, after earlier targets were
        // already removed. Undo pops in reverse, so each page goes back into the same gap it left.
        foreach (var target in targets)
        {
            int index = Pages.IndexOf(target);
            _undo.Push((target, index));
            Pages.Remove(target);
        }

        CanUndo = _undo.Count > 0;
        Reindex();
    }

    /// <summary>
    /// Holds deleted pages for Undo, newest on top. DeleteSelected and RemoveExactDuplicates push
    /// onto it, and it is cleared when another session opens.
    /// </summary>
    private readonly Stack<(PageItemViewModel Page, int Index)> _undo = new();

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0)
            return;

        var (page, index) = _undo.Pop();
        // The clamp keeps Insert in range if the grid has shrunk since the delete, for example
        // after removing duplicates. The page is then appended at the end.
        Pages.Insert(Math.Clamp(index, 0, Pages.Count), page);
        CanUndo = _undo.Count > 0;
        Reindex();
    }

    [RelayCommand]
    private void RemoveExactDuplicates()
    {
        var seen = new HashSet<string>();
        var removed = new List<PageItemViewModel>();

        // The first page in grid order with given file contents is kept, and later pages with the
        // same contents are removed. The perceptual hash is not used: distinct pages that look alike
        // can share it. A missing file keys on its path, so it matches nothing. Removal happens after
        // the scan because the collection cannot change during foreach.
        foreach (var page in Pages)
        {
            string hash = File.Exists(page.FullImagePath)
                ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(page.FullImagePath)))
                : page.FullImagePath;
            if (!seen.Add(hash))
                removed.Add(page);
        }

        // Pushed like DeleteSelected's removals, so Undo brings each page back.
        foreach (var page in removed)
        {
            _undo.Push((page, Pages.IndexOf(page)));
            Pages.Remove(page);
        }

        if (removed.Count > 0)
        {
            CanUndo = true;
            Reindex();
        }

        _dialogs.Info("Remove duplicates", $"Removed {removed.Count} exact duplicate page(s).");
    }

    [RelayCommand]
    private void HighlightPossibleDuplicates()
    {
        int flagged = 0;
        // Compares each page only with the page just before it, so a near-match further away is
        // not flagged. Page 0 has no page before it, so its flag, left from an earlier position, is
        // cleared.
        if (Pages.Count > 0)
            Pages[0].IsPossibleDuplicate = false;
        for (int i = 1; i < Pages.Count; i++)
        {
            FrameComparison comparison = _compare.Compare(Pages[i].Model.PerceptualHash, Pages[i - 1].Model.PerceptualHash);
            // A page is flagged at similarity 0.97 or above. The flag is set back to false below
            // that, so running this again after reordering refreshes earlier flags.
            Pages[i].IsPossibleDuplicate = comparison.Similarity >= 0.97;
            if (Pages[i].IsPossibleDuplicate)
                flagged++;
        }

        _dialogs.Info("Possible duplicates", $"Flagged {flagged} page(s) that closely match a neighbour.");
    }

    [RelayCommand]
    private void Rename()
    {
        PageItemViewModel? target = Selected.FirstOrDefault() ?? Pages.FirstOrDefault();
        if (target is null)
            return;

        string? name = _dialogs.Prompt("Rename page", "Page name:", target.Title);
        if (name is not null)
        {
            target.Model.DisplayName = name;
            // Raises Title along with Order, so the grid shows the new display name.
            target.RaiseOrderChanged();
            Persist();
        }
    }

    [RelayCommand]
    private void GoToExport()
    {
        Persist();
        _navigation.Navigate("Export", null);
    }

    private void Reindex()
    {
        // Order is 1-based and follows the grid position. It is written back to each model before
        // Persist copies the models into the session.
        for (int i = 0; i < Pages.Count; i++)
        {
            Pages[i].Model.Order = i + 1;
            Pages[i].RaiseOrderChanged();
        }

        PageCount = Pages.Count;
        IsEmpty = Pages.Count == 0;
        Persist();
    }

    private void Persist()
    {
        CaptureSession? session = _workspace.CurrentSession;
        if (session is null)
            return;

        // The session page list is rebuilt from the grid, so the grid order becomes the saved
        // order and deleted pages drop out of the session.
        session.Pages.Clear();
        session.Pages.AddRange(Pages.Select(p => p.Model));
        session.ReindexPages();
        // The save task is not awaited, so the caller continues before the write finishes.
        _ = _sessions.SaveAsync(session);
    }
}
