/*
 * Sign-in by e-mail: the first step checks the address and asks the backend to mail a six-digit
 * code, the second verifies the code (ApiClient stores the token), shows "Готово" and raises
 * LoggedIn, which MainViewModel follows to the shell. Errors of both steps go to ErrorMessage.
 * Terms and Privacy open the backend's pages in the OS browser.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    private readonly ApiClient _api;
    private readonly TokenStore _tokens;

    /// Код подтверждён и токен сохранён — пора показывать основной экран.
    public event Action? LoggedIn;

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VerifyHint))]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _code = "";

    [ObservableProperty]
    private bool _otpSent;

    [ObservableProperty]
    private bool _isVerifySuccess;

    /// null — ошибки нет (OtpInput.HasError следит именно за null).
    [ObservableProperty]
    private string? _errorMessage;

    public string VerifyHint => Loc.T("ВВЕДЕНО") + $" {Code.Length} / 6";

    public LoginViewModel(ApiClient api, TokenStore tokenStore)
    {
        _api = api;
        _tokens = tokenStore;
        Loc.Instance.Changed += () => OnPropertyChanged(nameof(VerifyHint));
    }

    [RelayCommand]
    private async Task SendOtpAsync()
    {
        var email = Email.Trim();
        if (email.Length == 0) { ErrorMessage = Loc.T("Введите почту"); return; }
        if (!EmailPattern.IsMatch(email)) { ErrorMessage = Loc.T("Похоже, в адресе почты ошибка"); return; }
        ErrorMessage = null;
        if (await Call(() => _api.RequestCodeAsync(email)))
        {
            Email = email;
            Code = "";
            OtpSent = true;
        }
    }

    private bool CanVerify() => Code.Length == 6 && Code.All(char.IsAsciiDigit);

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync()
    {
        ErrorMessage = null;
        if (!await Call(() => _api.VerifyCodeAsync(Email, Code))) return;
        if (!_tokens.IsLoggedIn) { ErrorMessage = Loc.T("Не удалось войти — попробуйте ещё раз"); return; }
        IsVerifySuccess = true;
        await Task.Delay(700);   // «Готово» видно мгновение, затем — основной экран
        LoggedIn?.Invoke();
    }

    [RelayCommand]
    private void ChangeEmail()
    {
        OtpSent = false;
        IsVerifySuccess = false;
        Code = "";
        ErrorMessage = null;
    }

    [RelayCommand]
    private void OpenTerms() => OpenPage("/terms");

    [RelayCommand]
    private void OpenPrivacy() => OpenPage("/privacy");

    /// ApiClient turns every failure (refusal, no connection) into an ApiException with a readable text.
    private async Task<bool> Call(Func<Task> call)
    {
        try { await call(); return true; }
        catch (Exception ex) { ErrorMessage = ex.Message; return false; }
    }

    private void OpenPage(string path)
    {
        try
        {
            Utils.Ui.OpenInOs(_api.BaseAddress.ToString().TrimEnd('/') + path);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}
