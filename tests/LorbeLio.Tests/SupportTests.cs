/*
 * Support through its view models against the stand-in: a new ticket (empty message refused, then
 * created: its chat opens, it is listed, an active ticket blocks another), a message with a file
 * and an inserted log (missing / too large refused), paging of the closed tab and a read-only
 * closed chat, the FAQ answer and back, and the window showing the list.
 */
using System.Net.Http.Headers;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using TorvaRo.Views;
using Xunit;

namespace TorvaRo.Tests;

[Collection("backend")]
public class SupportTests(BackendFixture fixture)
{
    /// <summary>
    /// Polls up to 400 times at 25 ms, about 10 seconds. The final assert makes a timeout fail the
    /// test instead of letting it continue.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>
    /// Each test signs in its own account, so tickets created by one test never show up in another.
    /// The navigator gets "sub-42" as the subscription id.
    /// </summary>
    private async Task<SupportNavigator> OpenAsync(string email)
    {
        var (api, _) = await fixture.SignInAsync(email);
        var nav = new SupportNavigator(api, () => "sub-42");
        nav.ShowList();
        await Until(() => !nav.List.Loading);
        return nav;
    }

    private static async Task<NewTicketViewModel> NewTicketAsync(SupportNavigator nav)
    {
        // The command swaps the navigator's Current to the new-ticket form. The form then loads
        // its queues, hence the wait.
        nav.List.NewTicketCommand.Execute(null);
        var form = Assert.IsType<NewTicketViewModel>(nav.Current);
        await Until(() => !form.Loading);
        return form;
    }

    private static async Task<TicketChatViewModel> ChatAsync(SupportNavigator nav)
    {
        var chat = Assert.IsType<TicketChatViewModel>(nav.Current);
        await Until(() => !chat.Loading);
        return chat;
    }

    [Fact]
    public async Task New_ticket_needs_a_message_opens_its_chat_and_blocks_another()
    {
        var nav = await OpenAsync("support-new@example.test");
        Assert.True(nav.List.ShowEmpty);
        var form = await NewTicketAsync(nav);
        Assert.True(form.CanCreate);
        Assert.True(form.ShowQueuePicker);

        // Submitting with no message must set the error and keep the form as Current.
        await form.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Напишите сообщение", form.ErrorMessage);
        Assert.Same(form, nav.Current);

        // The chat title is expected to begin with the chosen queue's name.
        form.SelectQueueCommand.Execute(form.Queues[1]);
        form.Message = "Не проходит оплата";
        await form.SubmitCommand.ExecuteAsync(null);
        var chat = await ChatAsync(nav);
        Assert.StartsWith(form.Queues[1].Name, chat.Title);
        Assert.Contains(chat.Messages, m => m.IsMine && m.Text == "Не проходит оплата");
        // At least one message must carry a sender name.
        Assert.Contains(chat.Messages, m => m.HasSenderName);

        // Going back reloads the list, which now holds exactly this ticket.
        chat.BackCommand.Execute(null);
        await Until(() => !nav.List.Loading);
        Assert.Equal(chat.Title, Assert.Single(nav.List.Tickets).Title);

        // While that ticket is active, a second form refuses to create another and offers to open
        // the active one instead.
        var again = await NewTicketAsync(nav);
        Assert.False(again.CanCreate);
        again.OpenActiveTicketCommand.Execute(null);
        Assert.Equal(chat.Title, (await ChatAsync(nav)).Title);
    }

    [Fact]
    public async Task Chat_sends_a_file_and_a_log_and_refuses_missing_or_large_files()
    {
        var nav = await OpenAsync("support-chat@example.test");
        var form = await NewTicketAsync(nav);
        form.Message = "VPN не подключается";
        await form.SubmitCommand.ExecuteAsync(null);
        var chat = await ChatAsync(nav);

        Directory.CreateDirectory(VpnEngine.LogDirectory);
        File.WriteAllText(Path.Combine(VpnEngine.LogDirectory, "engine.log"), "engine started\n");
        // Deleting sing-box.log guarantees that inserting it hits the missing-file case.
        File.Delete(Path.Combine(VpnEngine.LogDirectory, "sing-box.log"));
        var pdf = Path.Combine(TestHome.Path, "report.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        var big = Path.Combine(TestHome.Path, "big.mp4");
        // SetLength makes the file one byte over the limit without writing its contents.
        using (var f = File.Create(big)) f.SetLength(TicketChatViewModel.MaxAttachmentBytes + 1);

        chat.AddAttachment(pdf);
        chat.InsertLogCommand.Execute("engine.log");
        chat.InsertLogCommand.Execute("sing-box.log");
        Assert.Equal("Файл не найден: sing-box.log", chat.AttachmentError);
        chat.AddAttachment(big);
        Assert.Equal("Файл больше 20 МБ: big.mp4", chat.AttachmentError);
        // Only accepted files stay, in the order they were added. AttachmentError holds the latest
        // refusal.
        Assert.Equal(new[] { "report.pdf", "engine.log" }, chat.Attachments.Select(a => a.FileName));

        chat.Input = "Логи во вложении";
        await chat.SendCommand.ExecuteAsync(null);
        Assert.False(chat.SendError);
        // A successful send clears the pending attachments.
        Assert.Empty(chat.Attachments);
        // Reloading from the server shows what was actually stored with the last message.
        await chat.LoadAsync();
        Assert.Equal(new[] { "report.pdf", "engine.log" }, chat.Messages[^1].AttachmentNames);
        Assert.Equal("Логи во вложении", chat.Messages[^1].Text);
    }

    [Fact]
    public async Task Closed_tab_pages_with_load_more_and_a_closed_chat_is_read_only()
    {
        var (api, tokens) = await fixture.SignInAsync("support-paging@example.test");
        // A second client with the same bearer token closes tickets through the raw endpoint.
        using var operatorSide = new HttpClient { BaseAddress = new Uri(fixture.Url) };
        operatorSide.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.Token);
        // Because the loop runs to PageSize inclusive, it creates one ticket more than a page.
        for (var i = 0; i <= SupportListViewModel.PageSize; i++)
        {
            var t = await api.CreateSupportTicketAsync(null, $"Тема {i}", "Текст", null);
            (await operatorSide.PostAsync($"/support/tickets/{t.Id}/close", null)).EnsureSuccessStatusCode();
        }
        // No subscription id provider is given here.
        var nav = new SupportNavigator(api, null);
        nav.ShowList();
        await Until(() => !nav.List.Loading);
        // All the tickets are closed, so the default tab is empty.
        Assert.True(nav.List.ShowEmpty);

        // Tab index 1 is the closed tab. The first page fills it, and Load more fetches the one
        // extra ticket.
        nav.List.SelectTabCommand.Execute(1);
        await Until(() => !nav.List.Loading);
        Assert.Equal(SupportListViewModel.PageSize, nav.List.Tickets.Count);
        Assert.True(nav.List.ShowLoadMore);
        await nav.List.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(SupportListViewModel.PageSize + 1, nav.List.Tickets.Count);
        Assert.False(nav.List.ShowLoadMore);

        nav.List.OpenTicketCommand.Execute(nav.List.Tickets[0]);
        var chat = await ChatAsync(nav);
        Assert.True(chat.IsClosed);
        chat.Input = "Ещё вопрос";
        // Sending in a closed chat must not add the message.
        await chat.SendCommand.ExecuteAsync(null);
        Assert.DoesNotContain(chat.Messages, m => m.Text == "Ещё вопрос");
    }

    [Fact]
    public async Task Faq_opens_an_answer_and_goes_back_to_the_list_then_the_tickets()
    {
        var nav = await OpenAsync("support-faq@example.test");
        nav.List.OpenFaqCommand.Execute(null);
        var faq = Assert.IsType<FaqViewModel>(nav.Current);
        await Until(() => !faq.Loading);
        Assert.IsType<FaqHeaderRow>(faq.Rows[0]);

        var item = faq.Rows.OfType<FaqItemUi>().First();
        faq.OpenAnswerCommand.Execute(item);
        Assert.True(faq.IsAnswerOpen);
        Assert.Same(item, faq.OpenedItem);
        // The first Back returns from the answer to the FAQ list. The second leaves the FAQ for
        // the ticket list.
        faq.BackCommand.Execute(null);
        Assert.True(faq.IsListOpen);
        Assert.Same(faq, nav.Current);
        faq.BackCommand.Execute(null);
        Assert.Same(nav.List, nav.Current);
    }

    [AvaloniaFact]
    public async Task Window_shows_the_current_view()
    {
        var nav = await OpenAsync("support-window@example.test");
        var window = new SupportWindow { DataContext = nav, FontFamily = Avalonia.Media.FontFamily.Default };
        window.Show();
        Assert.Single(window.GetVisualDescendants().OfType<SupportListView>());
        nav.List.OpenFaqCommand.Execute(null);
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<FaqView>());
        // The ticket id 0 does not exist, but the window must still switch to the chat view for
        // Current.
        nav.OpenTicket(new SupportTicket(0, "Нет такого", null, false, DateTime.UtcNow, 0));
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<TicketChatView>());
        window.Close();
    }
}
