using System;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Inbox;

namespace ZaltaTro.App;

/// <summary>
/// Modal used to compose and send a new message to a specific user by
/// user id. The dialog stays open on send errors so the admin can fix
/// and retry without retyping.
///
/// The recipient field is a free-form numeric user id.
/// </summary>
public partial class ComposeMessageDialog : Window
{
    private readonly IInboxClient _inboxClient;

    public bool SentSuccessfully { get; private set; }

    public ComposeMessageDialog(IInboxClient inboxClient)
    {
        InitializeComponent();
        _inboxClient = inboxClient;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing both lines first means a retry never shows a stale error next to a fresh one.
        ErrorText.Text = "";
        StatusText.Text = "";

        // Zero, negative, blank or non-numeric input stops here; ids above int.MaxValue also fail
        // to parse.
        if (!int.TryParse(RecipientIdBox.Text.Trim(), out int recipientUserId) || recipientUserId <= 0)
        {
            ErrorText.Text = "Recipient User ID must be a positive number.";
            return;
        }

        string subject = SubjectBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(subject))
        {
            ErrorText.Text = "Subject is required.";
            return;
        }

        // Both buttons stay disabled while the send is awaited, so Enter or Escape cannot send
        // twice or close mid-send.
        SendButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        try
        {
            await _inboxClient.SendMessageAsync(recipientUserId, subject, BodyBox.Text, "user");
            SentSuccessfully = true;
            DialogResult = true;
            Close();
        }
        catch (InboxException ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            SendButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }
}
