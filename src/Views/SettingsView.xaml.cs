using System.Windows;
using System.Windows.Controls;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>
/// 连接设置页：登录、连接服务端与本地运行参数。DataContext 为 MainViewModel。
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so the password is read here and handed to
    /// LoginAsync, which reports its outcome in AuthStatus and StatusText.
    /// </summary>
    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.LoginAsync(PasswordInput.Password);
        }
    }
}
