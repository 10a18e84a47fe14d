/*
 * Shows an inventory summary and a fixed authorization text, and allows approval only while the
 * acknowledgment box is ticked. Approval records a UTC acceptance time and closes the dialog with
 * a true result; cancel closes it with false. Callers read ConsentVersion, ConsentText and
 * AcceptedAt once the dialog returns true.
 */
using System;
using System.Windows;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>
/// Captures explicit customer/owner authorization for locally collected
/// account cleanup. It does not perform cleanup or uninstall operations.
/// </summary>
public partial class CleanupConsentWindow : Window
{
    /// <summary>
    /// Exposed through ConsentVersion next to ConsentText, so a recorded acceptance can be matched
    /// to the exact wording it covers.
    /// </summary>
    public const string CurrentConsentVersion = "srw-cleanup-consent-2026-08-10-v1";
    public const string CurrentConsentText = "By proceeding, I expressly authorize the Dalvobex Support Tools to perform the cleanup actions described above. I understand that cleanup can interrupt applications or access, remove local accounts, profiles, settings, logs, configuration files, or other data associated with SRW/BELVOTO, and may result in software conflicts, loss of locally stored information, system instability, downtime, loss of connectivity, or the need to restart, reinstall, reconfigure, restore, or obtain additional technical support. I confirm that I have saved my work and created any backups I consider necessary. To the maximum extent permitted by applicable law, I accept the risks of this requested cleanup and responsibility for restoring third-party software, settings, and data afterward. I represent that I own this computer or am authorized by its owner to approve these changes. To the maximum extent permitted by law, I release and hold harmless Dalvobex, its affiliates, and their employees, contractors, and agents from claims, costs, losses, or damages arising from the cleanup actions I authorize. The cleanup tool is provided without warranties or a guarantee that it will resolve every issue or preserve every local configuration. This acknowledgment does not exclude liability, rights, or remedies that cannot lawfully be excluded or waived.";

    public CleanupConsentWindow(SupportInventory inventory)
    {
        // Must run first, because it creates the named controls that the next lines assign.
        InitializeComponent();
        InventorySummary.Text =
            $"Detected: {inventory.Applications.Count} application(s), {inventory.LocalAccounts.Count} BELVOTO account(s), {inventory.Folders.Count} approved folder(s), " +
            $"and {inventory.RegistryKeys.Count} ThinScale registry key(s).";
        ConsentBody.Text = CurrentConsentText;
    }

    public string ConsentVersion => CurrentConsentVersion;
    public string ConsentText => CurrentConsentText;
    public DateTimeOffset? AcceptedAt { get; private set; }

    private void AcknowledgmentCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run while the XAML is still loading, before ProceedButton exists; the
        // null check skips that call.
        if (ProceedButton is not null)
            ProceedButton.IsEnabled = AcknowledgmentCheck.IsChecked == true;
    }

    private void ProceedButton_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so only an explicit true counts as acceptance, even if the button
        // was somehow enabled.
        if (AcknowledgmentCheck.IsChecked != true)
            return;

        // Set before DialogResult, since assigning DialogResult closes the window; after a cancel
        // or close, AcceptedAt stays null.
        AcceptedAt = DateTimeOffset.UtcNow;
        DialogResult = true;
    }

    /// <summary>
    /// Leaves AcceptedAt null, so callers can tell a refusal from an acceptance.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
