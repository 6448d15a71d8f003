/*
 * The seating page; it binds to the AssignViewModel that the shell gives it as DataContext. A
 * student row dragged from the unassigned list or from the selected hall and dropped on a hall in
 * the hall list is moved into that hall through AssignViewModel.MoveStudentToHall.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StudentExamStudio.ViewModels;

namespace StudentExamStudio.Views.Sections;

public partial class AssignView : UserControl
{
    private Point _dragStart;

    public AssignView() { InitializeComponent(); }

    private void OnStudentMouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(this);

    private void OnStudentMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(this) - _dragStart;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The row under the pointer carries the student as its DataContext.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is StudentHallRow row)
            DragDrop.DoDragDrop((DependencyObject)sender, row, DragDropEffects.Move);
    }

    private void OnHallDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(StudentHallRow)) is StudentHallRow row &&
            (e.OriginalSource as FrameworkElement)?.DataContext is HallDistRow hall &&
            DataContext is AssignViewModel vm)
            vm.MoveStudentToHall(row, hall);
    }
}
