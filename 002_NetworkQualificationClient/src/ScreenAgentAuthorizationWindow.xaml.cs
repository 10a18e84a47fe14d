/*
 * Modal step that collects an email and report-upload consent before the agent removal or
 * reinstall step. Continue closes with a true result only when the trimmed email parses and
 * consent is checked; otherwise it shows an error and stays open.
 */
using System.Net.Mail;
using System.Windows;

namespace NetworkQualification.Client;

public partial class ScreenAgentAuthorizationWindow : Window
{
    public string Email => EmailText.Text.Trim();

    public ScreenAgentAuthorizationWindow(string email, bool removeForRepair)
    {
        InitializeComponent();
        StepText.Text = removeForRepair
            ? "Step 1 of 3: Remove ScreenAgent. Your settings will be backed up. After restart, Mission Control can continue the reinstall using this email."
            : "Step 3 of 3: Reinstall ScreenAgent for NRTC. A report will be sent to Dalvobex support.";
        EmailText.Text = email;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (!MailAddress.TryCreate(Email, out _))
        {
            ErrorText.Text = "Enter your registered Dalvobex email.";
            return;
        }
        // IsChecked is a nullable bool, so an unset box also blocks.
        if (UploadConsent.IsChecked != true)
        {
            ErrorText.Text = "Confirm the report upload to continue.";
            return;
        }
        DialogResult = true;
    }
}
