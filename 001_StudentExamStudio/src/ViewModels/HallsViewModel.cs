/*
 * Maintains the list of halls in the shared application state and a single add/edit form for them.
 * OnActivated rebuilds the name-sorted list from the main view model's state and restores the
 * selection by Id. StartAddHall or StartEditHall fill the form fields and enter editing mode,
 * which disables add, edit and delete until SaveHall or CancelHall leaves it. SaveHall validates
 * the form, writes a new or updated Hall into the shared state, saves through the main view model
 * and reloads the list. DeleteHall first clears the hall from assignments and exam packets.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using StudentExamStudio.Models;
using StudentExamStudio.Services;

namespace StudentExamStudio.ViewModels;

public sealed class HallsViewModel : ViewModelBase
{
    private readonly MainViewModel _main;

    /// <summary>
    /// OnActivated replaces this collection wholesale instead of editing it, so the setter must
    /// raise change notification for bindings to pick up the new list.
    /// </summary>
    private ObservableCollection<Hall> _halls = new();
    /// <summary>
    /// A null selection while editing makes SaveHall create a new hall; otherwise SaveHall
    /// overwrites this same instance.
    /// </summary>
    private Hall? _selectedHall;
    private bool _isEditingHall;

    /// <summary>
    /// The F-prefixed fields buffer the form, so edits reach a Hall only on save and cancelling
    /// just leaves editing mode.
    /// </summary>
    private string _fName = string.Empty;
    /// <summary>
    /// The 5 by 6 default gives a 30-seat preview and must match the values StartAddHall resets to.
    /// </summary>
    private int _fRows = 5;
    private int _fColumns = 6;
    private string _fBuilding = string.Empty;
    private string _fFloor = string.Empty;
    private string _fDoorDirection = "Front";
    private string _fNotes = string.Empty;
    private string _hallFormError = string.Empty;

    public ObservableCollection<Hall> Halls
    {
        get => _halls;
        set => SetProperty(ref _halls, value);
    }

    public Hall? SelectedHall
    {
        get => _selectedHall;
        set
        {
            // Edit and delete availability depend on whether something is selected, so both
            // commands are re-queried after every change.
            SetProperty(ref _selectedHall, value);
            OnPropertyChanged(nameof(HasSelectedHall));
            EditHallCmd.RaiseCanExecuteChanged();
            DeleteHallCmd.RaiseCanExecuteChanged();
        }
    }

    public bool IsEditingHall
    {
        get => _isEditingHall;
        set
        {
            // Editing mode gates all five commands, so each one re-evaluates CanExecute whenever
            // the mode flips.
            SetProperty(ref _isEditingHall, value);
            OnPropertyChanged(nameof(IsNotEditingHall));
            AddHallCmd.RaiseCanExecuteChanged();
            EditHallCmd.RaiseCanExecuteChanged();
            DeleteHallCmd.RaiseCanExecuteChanged();
            SaveHallCmd.RaiseCanExecuteChanged();
            CancelHallCmd.RaiseCanExecuteChanged();
        }
    }

    public bool IsNotEditingHall => !IsEditingHall;
    public bool HasSelectedHall => SelectedHall != null;

    public string FName { get => _fName; set { SetProperty(ref _fName, value); SaveHallCmd.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// Rows and columns both notify FCapacityPreview because it is computed, e.g. 5 rows by 6
    /// columns previews 30 seats.
    /// </summary>
    public int FRows { get => _fRows; set { SetProperty(ref _fRows, value); OnPropertyChanged(nameof(FCapacityPreview)); } }
    public int FColumns { get => _fColumns; set { SetProperty(ref _fColumns, value); OnPropertyChanged(nameof(FCapacityPreview)); } }
    public string FBuilding { get => _fBuilding; set => SetProperty(ref _fBuilding, value); }
    public string FFloor { get => _fFloor; set => SetProperty(ref _fFloor, value); }
    public string FDoorDirection { get => _fDoorDirection; set => SetProperty(ref _fDoorDirection, value); }
    public string FNotes { get => _fNotes; set => SetProperty(ref _fNotes, value); }
    public string HallFormError { get => _hallFormError; set => SetProperty(ref _hallFormError, value); }
    public int FCapacityPreview => FRows * FColumns;

    public List<string> DoorDirectionOptions { get; } = new()
    {
        "Front", "Back", "Left", "Right"
    };

    public RelayCommand AddHallCmd { get; }
    public RelayCommand EditHallCmd { get; }
    public RelayCommand DeleteHallCmd { get; }
    public RelayCommand SaveHallCmd { get; }
    public RelayCommand CancelHallCmd { get; }

    public HallsViewModel(MainViewModel main)
    {
        _main = main;

        AddHallCmd = new RelayCommand(
            () => StartAddHall(),
            () => !IsEditingHall);

        EditHallCmd = new RelayCommand(
            () => StartEditHall(),
            () => HasSelectedHall && !IsEditingHall);

        DeleteHallCmd = new RelayCommand(
            () => DeleteHall(),
            () => HasSelectedHall && !IsEditingHall);

        // Save is enabled only for a non-blank name, yet SaveHall re-checks the trimmed name and
        // also validates the grid size.
        SaveHallCmd = new RelayCommand(
            () => SaveHall(),
            () => IsEditingHall && !string.IsNullOrWhiteSpace(FName));

        CancelHallCmd = new RelayCommand(
            () => CancelHall(),
            () => IsEditingHall);
    }

    public override void OnActivated()
    {
        // The Id is kept rather than the object because the reloaded state may hold new Hall
        // instances; a missing Id leaves nothing selected.
        string? keepId = SelectedHall?.Id;
        Halls = new ObservableCollection<Hall>(_main.State.Halls.OrderBy(h => h.Name));
        SelectedHall = string.IsNullOrWhiteSpace(keepId) ? null : Halls.FirstOrDefault(h => h.Id == keepId);
    }

    private void StartAddHall()
    {
        // Clearing the selection first is what sends SaveHall down the create branch.
        SelectedHall = null;
        FName = string.Empty;
        FRows = 5;
        FColumns = 6;
        FBuilding = string.Empty;
        FFloor = string.Empty;
        FDoorDirection = "Front";
        FNotes = string.Empty;
        HallFormError = string.Empty;
        IsEditingHall = true;
    }

    private void StartEditHall()
    {
        if (SelectedHall == null) return;

        FName = SelectedHall.Name;
        FRows = SelectedHall.Rows;
        FColumns = SelectedHall.Columns;
        FBuilding = SelectedHall.Building;
        FFloor = SelectedHall.Floor;
        // A blank stored direction falls back to "Front" so the picker always shows one of its
        // options.
        FDoorDirection = string.IsNullOrWhiteSpace(SelectedHall.DoorDirection) ? "Front" : SelectedHall.DoorDirection;
        FNotes = SelectedHall.Notes ?? string.Empty;
        HallFormError = string.Empty;
        IsEditingHall = true;
    }

    private void SaveHall()
    {
        string name = FName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            HallFormError = "الاسم مطلوب.";
            return;
        }

        if (FRows < 1 || FColumns < 1)
        {
            HallFormError = "عدد المقاعد بالطول والعرض يجب أن يكون ≥ 1.";
            return;
        }

        // The duplicate check ignores case and excludes the hall being edited, so a hall keeps its
        // own name while a new "hall a" is rejected next to an existing "Hall A".
        var dup = _main.State.Halls.FirstOrDefault(h =>
            string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase) &&
            h.Id != SelectedHall?.Id);
        if (dup != null)
        {
            HallFormError = "قاعة بهذا الاسم موجودة مسبقاً.";
            return;
        }

        // Capacity is recomputed on every save so it always follows the grid, e.g. 5 by 6 stores
        // 30.
        int capacity = FRows * FColumns;

        if (SelectedHall == null)
        {
            _main.State.Halls.Add(new Hall
            {
                Name = name,
                Rows = FRows,
                Columns = FColumns,
                Capacity = capacity,
                Building = FBuilding.Trim(),
                Floor = FFloor.Trim(),
                DoorDirection = FDoorDirection,
                Notes = FNotes.Trim()
            });
        }
        else
        {
            SelectedHall.Name = name;
            SelectedHall.Rows = FRows;
            SelectedHall.Columns = FColumns;
            SelectedHall.Capacity = capacity;
            SelectedHall.Building = FBuilding.Trim();
            SelectedHall.Floor = FFloor.Trim();
            SelectedHall.DoorDirection = FDoorDirection;
            SelectedHall.Notes = FNotes.Trim();
        }

        // After saving, OnActivated re-sorts the list and re-selects the edited hall by Id; a
        // newly added hall stays unselected because the selection was null.
        _main.SaveState();
        IsEditingHall = false;
        HallFormError = string.Empty;
        OnActivated();
    }

    private void CancelHall()
    {
        // Cancelling touches no Hall, and the form keeps its values until the next start call
        // refills them.
        IsEditingHall = false;
        HallFormError = string.Empty;
    }

    private void DeleteHall()
    {
        if (SelectedHall == null) return;
        var res = _main.Dialogs.Show(
            $"حذف قاعة \"{SelectedHall.Name}\"؟\nسيُزال تعيين الطلاب منها في جميع السجلات.",
            "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes aborts the delete.
        if (res != MessageBoxResult.Yes) return;

        // The Id is captured before removal; matching assignments are deleted, while matching exam
        // packets are kept with their hall Id and name emptied.
        string id = SelectedHall.Id;
        _main.State.HallAssignments.RemoveAll(a => string.Equals(a.HallId, id, StringComparison.OrdinalIgnoreCase));
        foreach (var exam in _main.State.Exams)
        foreach (var packet in exam.Packets.Where(p => p.HallId == id))
        {
            packet.HallId = string.Empty;
            packet.HallName = string.Empty;
        }
        // The hall is removed last, then saved; the reload clears the selection because its Id no
        // longer exists.
        _main.State.Halls.Remove(SelectedHall);
        _main.SaveState();
        OnActivated();
    }
}
