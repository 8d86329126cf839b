/*
 * Connects the sign-in view to whichever LoginViewModel is its DataContext. A completed code runs
 * verification, Enter in the e-mail box sends the code, and OtpSent turning true moves focus to
 * the code input.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TorvaRo.ViewModels;
using System.ComponentModel;

namespace TorvaRo.Views;

public partial class LoginView : UserControl
{
    private LoginViewModel? _vm;

    public LoginView()
    {
        InitializeComponent();
        Otp.Completed += () =>
        {
            // CanExecute is checked first, so completing the code never runs a disabled verify
            // command.
            if (_vm?.VerifyCommand.CanExecute(null) == true) _vm.VerifyCommand.Execute(null);
        };
        // Enter in email field sends code (always bound to the current VM)
        EmailBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return && _vm?.SendOtpCommand.CanExecute(null) == true)
                _vm.SendOtpCommand.Execute(null);
        };
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing the previous view model stops a replaced instance from still moving
            // focus in this view.
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as LoginViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.OtpSent) && _vm?.OtpSent == true)
            Dispatcher.UIThread.Post(() => Otp.FocusFirst(), DispatcherPriority.Background);
    }
}
