/*
 * One ticket's chat: loads its messages, sends a text with attachments (photos/videos or PDF from
 * the file picker, or one of the app's log files), shows attachment and send errors. A closed
 * ticket is read-only (the view hides the input).
 */
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class TicketChatViewModel : ObservableObject
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes. The long literal keeps the product in 64-bit.
    /// AddAttachment rejects only files larger than this, so a file of exactly this size is
    /// accepted.
    /// </summary>
    public const long MaxAttachmentBytes = 20L * 1024 * 1024;

    /// <summary>
    /// A single picker filter for photos and videos. It carries file patterns, MIME types and Apple
    /// type identifiers so that pickers filtering by any of these show the same kinds of files.
    /// </summary>
    private static readonly FilePickerFileType MediaType = new(Loc.T("Фото/видео"))
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.heic", "*.mp4", "*.mov", "*.m4v", "*.avi", "*.mkv", "*.webm"],
        MimeTypes = ["image/*", "video/*"],
        AppleUniformTypeIdentifiers = ["public.image", "public.movie"]
    };

    private readonly SupportNavigator _nav;
    private readonly SupportTicket _ticket;

    public TicketChatViewModel(SupportNavigator nav, SupportTicket ticket)
    {
        _nav = nav;
        _ticket = ticket;
        // Loading starts without being awaited. A failure ends in LoadError, which Retry clears by
        // calling LoadAsync again.
        _ = LoadAsync();
    }

    public string Title => _ticket.Title;
    public bool IsClosed => _ticket.IsClosed;
    public ObservableCollection<TicketMessageRow> Messages { get; } = [];
    public ObservableCollection<AttachmentRow> Attachments { get; } = [];

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _loadError;
    [ObservableProperty] private string _input = "";
    [ObservableProperty] private bool _sending;
    [ObservableProperty] private bool _sendError;
    [ObservableProperty] private bool _showAttachMenu;
    [ObservableProperty] private bool _showLogPicker;
    [ObservableProperty] private string? _attachmentError;

    public async Task LoadAsync()
    {
        Loading = true;
        LoadError = false;
        try
        {
            var messages = await _nav.Api.GetSupportMessagesAsync(_ticket.Id);
            // Messages are cleared only after the fetch succeeds, so a failed retry keeps the
            // messages already on screen.
            Messages.Clear();
            foreach (var m in messages) Messages.Add(new TicketMessageRow(m));
        }
        catch (Exception) { LoadError = true; }
        finally { Loading = false; }
    }

    /// <summary>
    /// Goes back through the navigator, which shows the kept list and reloads it.
    /// </summary>
    [RelayCommand] private void Back() => _nav.ShowList();
    [RelayCommand] private Task Retry() => LoadAsync();

    [RelayCommand]
    private async Task Send()
    {
        var text = Input.Trim();
        // A message needs trimmed text or at least one attachment, so "   " with no files does
        // nothing. A closed ticket never sends, even if the command is invoked.
        if (IsClosed || (text.Length == 0 && Attachments.Count == 0)) return;
        Sending = true;
        SendError = false;
        try
        {
            // Only paths are sent. Existence and size were checked when each file was added, not
            // again here.
            var sent = await _nav.Api.SendSupportMessageAsync(_ticket.Id, text, Attachments.Select(a => a.Path).ToList());
            Messages.Add(new TicketMessageRow(sent));
            // The input and attachments are cleared only after the server returns the sent
            // message. On failure they stay for another try.
            Input = "";
            Attachments.Clear();
            AttachmentError = null;
        }
        catch (Exception) { SendError = true; }
        finally { Sending = false; }
    }

    [RelayCommand]
    private void ToggleAttachMenu()
    {
        ShowAttachMenu = !ShowAttachMenu;
        // Opening or closing the attach menu always hides the log picker that sits under it.
        ShowLogPicker = false;
    }

    [RelayCommand] private void ToggleLogPicker() => ShowLogPicker = !ShowLogPicker;
    [RelayCommand] private Task PickMedia() => PickAsync(MediaType);
    [RelayCommand] private Task PickPdf() => PickAsync(FilePickerFileTypes.Pdf);

    private async Task PickAsync(FilePickerFileType type)
    {
        // Without a storage provider the picker cannot open, and the menu stays as it was.
        if (_nav.Storage is not { } storage) return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, FileTypeFilter = [type] });
        // Files with no local path are skipped. Each call to AddAttachment overwrites
        // AttachmentError, so after picking a missing file and then a valid one, the error ends up
        // null.
        foreach (var f in files)
            if (f.TryGetLocalPath() is { } path) AddAttachment(path);
        ShowAttachMenu = false;
    }

    /// <summary>name: engine.log, xray.log or sing-box.log of the app's log folder.</summary>
    [RelayCommand]
    private void InsertLog(string name)
    {
        // The log name is combined with the log folder. Both menus close even when the file was
        // missing and only AttachmentError was set.
        AddAttachment(Path.Combine(VpnEngine.LogDirectory, name));
        ShowLogPicker = false;
        ShowAttachMenu = false;
    }

    /// <summary>Adds a file to the next message, or sets AttachmentError when it is missing or too large.</summary>
    public void AddAttachment(string path)
    {
        var file = new FileInfo(path);
        // A missing file is reported before its size is checked, and a valid file clears any
        // earlier error.
        AttachmentError = !file.Exists ? string.Format(Loc.T("Файл не найден: {0}"), file.Name)
            : file.Length > MaxAttachmentBytes ? string.Format(Loc.T("Файл больше 20 МБ: {0}"), file.Name)
            : null;
        // A file already attached under the same full path is not added twice, and no error is
        // shown.
        if (AttachmentError == null && Attachments.All(a => a.Path != file.FullName))
            Attachments.Add(new AttachmentRow(file.Name, file.FullName));
    }

    [RelayCommand] private void RemoveAttachment(AttachmentRow row) => Attachments.Remove(row);
}

/// <summary>A file waiting to go with the next message.</summary>
public sealed record AttachmentRow(string FileName, string Path);

/// <summary>One message (or an event line, e.g. "closed") of the chat.</summary>
public sealed class TicketMessageRow(SupportMessage message)
{
    public string Text => message.Text;
    public bool IsEvent => message.IsEvent;
    public bool IsMine => message.IsMine;
    public string? SenderName => message.SenderName;
    /// <summary>
    /// The sender name is shown only on messages that are not the user's own, and only when it is
    /// not empty.
    /// </summary>
    public bool HasSenderName => !IsMine && !string.IsNullOrEmpty(SenderName);
    public List<string> AttachmentNames => message.Attachments.Select(a => a.Name).ToList();
    public bool HasAttachments => message.Attachments.Count > 0;
    /// <summary>
    /// The server time is converted to local time and shown as hours and minutes.
    /// </summary>
    public string TimeLabel => message.CreatedAt.ToLocalTime().ToString("HH:mm");
}
