using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>
/// 账户页：用量、购买套餐、订单与登录密码。DataContext 为 AccountViewModel；
/// 支付链接由 MainWindow 打开。
/// </summary>
public partial class AccountView : UserControl
{
    /// <summary>The view model whose PropertyChanged this view listens to while loaded.</summary>
    private AccountViewModel? _subscribedVm;

    private AccountViewModel? Vm => DataContext as AccountViewModel;

    public AccountView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is null && Vm is { } vm)
        {
            _subscribedVm = vm;
            vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
            _subscribedVm = null;
        }
    }

    // PasswordBox.Password cannot be bound, so each box pushes its text into the view model.
    private void OnCurrentPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.CurrentPassword = CurrentPasswordBox.Password;
    }

    private void OnNewPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.NewPassword = NewPasswordBox.Password;
    }

    private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.ConfirmPassword = ConfirmPasswordBox.Password;
    }

    /// <summary>
    /// The view model empties the three fields after a successful change and on Reset; the boxes
    /// follow so they do not keep showing text the view model no longer holds.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AccountViewModel vm)
        {
            return;
        }
        switch (e.PropertyName)
        {
            case nameof(AccountViewModel.CurrentPassword) when vm.CurrentPassword.Length == 0:
                CurrentPasswordBox.Clear();
                break;
            case nameof(AccountViewModel.NewPassword) when vm.NewPassword.Length == 0:
                NewPasswordBox.Clear();
                break;
            case nameof(AccountViewModel.ConfirmPassword) when vm.ConfirmPassword.Length == 0:
                ConfirmPasswordBox.Clear();
                break;
        }
    }
}
