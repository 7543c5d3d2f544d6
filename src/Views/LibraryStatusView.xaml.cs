/*
 * Only loads the XAML layout; the shared status row has no code of its own.
 */
using System.Windows.Controls;

namespace Calnolin.Client.Views;

/// <summary>知识库与素材库页共用的扫描、导入进度与状态行。</summary>
public partial class LibraryStatusView : UserControl
{
    public LibraryStatusView()
    {
        InitializeComponent();
    }
}
