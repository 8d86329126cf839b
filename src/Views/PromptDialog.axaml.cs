/*
 * Modal prompt shown with Ui.ShowDialogAsync<T>: a confirmation closes with true, an input closes with
 * the typed text; «Отмена», Escape or the window's close button give false (confirmation) or null
 * (input). The properties write straight into the controls, so they may be set in an initializer.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorvaRo.Services;

namespace TorvaRo.Views;

public sealed partial class PromptDialog : Window
{
    public PromptDialog()
    {
        InitializeComponent();
        Opened += (_, _) => { if (ShowInput) Input.Focus(); };
    }

    public string PromptTitle
    {
        get => TitleText.Text ?? "";
        set { TitleText.Text = Loc.T(value); Title = TitleText.Text; }
    }

    public string Message
    {
        get => MessageText.Text ?? "";
        set => MessageText.Text = Loc.T(value);
    }

    /// true — есть поле ввода, и результат диалога — его текст.
    public bool ShowInput
    {
        get => Input.IsVisible;
        set => Input.IsVisible = value;
    }

    public string PrimaryText
    {
        get => PrimaryButton.Content as string ?? "";
        set => PrimaryButton.Content = Loc.T(value);
    }

    public string? InputText
    {
        get => Input.Text;
        set => Input.Text = value;
    }

    private void OnPrimary(object? sender, RoutedEventArgs e) => Close(ShowInput ? InputText ?? "" : true);

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(ShowInput ? null : false);
}
