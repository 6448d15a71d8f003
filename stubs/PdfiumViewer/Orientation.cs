/*
 * Stands in for System.Windows.Forms.Orientation, the one Windows Forms type that PdfiumViewer's
 * API names (PdfPrintMultiplePages takes it). Windows Forms is not referenced here.
 */
namespace System.Windows.Forms;

public enum Orientation
{
    Horizontal,
    Vertical
}
