/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace LINTag_Capture.Views;

public partial class CruiseControl : UserControl
{
    public CruiseControl()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
