/*
 * Runs the modal licence dialog for one licensing service. The constructor fills the labels and
 * renders the service's current status. Each action button runs an async service call through
 * RunAsync, which re-renders with the status it returns. The link buttons open configured
 * addresses in the browser. ShowFor is the caller's entry point: it shows the dialog modally, then
 * asks the service again once it closes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using IXNENO.Licensing.Providers;
using IXNENO.UI;
using IXNENO.UI.Icons;
using IXNENO.UI.Windows;

namespace IXNENO.Licensing.UI;

/// <summary>
/// The IXNENO licence window: shows the current status, lets the user
/// enter a key, start a trial and release the activation from this PC.
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly ILicenseService _service;

    /// <summary>Creates the window for <paramref name="service"/> and shows its current state.</summary>
    public ActivationWindow(ILicenseService service, string reason = null)
    {
        InitializeComponent();
        WindowIcon.Apply(this);

        _service = service;
        // A blank or whitespace-only reason falls back to the generic prompt.
        lbl_reason.Text = string.IsNullOrWhiteSpace(reason)
            ? "Manage the IXNENO licence on this computer."
            : reason;

        lbl_support.Text = "Support: support@vendor.example";
        lbl_provider.Text = "Provider: " + service.ProviderName;

        // _service must already be set here, because Render reads SupportsTrial from it.
        Render(service.GetStatus());
    }

    /// <summary>Shows the window owned by <paramref name="ownerHandle"/> and returns true if allowed now.</summary>
    public static bool ShowFor(ILicenseService service, System.IntPtr ownerHandle, string reason = null)
    {
        var window = new ActivationWindow(service, reason);
        WindowOwner.Attach(window, ownerHandle);
        // Without an owner, CenterOwner has nothing to centre on, so the window is centred on the
        // screen instead.
        if (ownerHandle == System.IntPtr.Zero)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        window.ShowDialog();
        // Re-reads the status after closing instead of trusting the last render. The result is
        // true only for Licensed, Trial or Developer.
        return service.GetStatus().IsAllowed;
    }

    private void Render(LicenseStatus status)
    {
        // The trial is offered only when the service supports one and nothing has been activated
        // yet. Once a trial starts, the state leaves NotActivated and the button collapses.
        btn_trial.Visibility = (_service.SupportsTrial && status.State == LicenseState.NotActivated)
            ? Visibility.Visible
            : Visibility.Collapsed;

        lbl_state.Text = status.Summary;
        // Green when tools may run and red otherwise; a new brush is built on each render.
        lbl_state.Foreground = status.IsAllowed
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));

        string detail = status.Message;
        if (!string.IsNullOrEmpty(status.UserEmail)) { detail += "\nUser: " + status.UserEmail; }
        if (!string.IsNullOrEmpty(status.LicenseKeyMasked)) { detail += "\nKey: " + status.LicenseKeyMasked; }
        lbl_detail.Text = detail;

        // Deactivate is enabled only in states that imply a key is bound to this machine. Trial,
        // Suspended and Revoked leave it disabled.
        btn_deactivate.IsEnabled = status.State == LicenseState.Licensed
            || status.State == LicenseState.Expired
            || status.State == LicenseState.GracePeriodOver;
    }

    private async Task RunAsync(System.Func<Task<LicenseStatus>> action)
    {
        // Disabling the whole window blocks a second click while the call is pending, since the
        // click handlers are async void and return immediately.
        IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            Render(await action());
        }
        catch (System.Exception ex)
        {
            // On failure the error is shown and the labels keep the previous render.
            Dialogs.Error(this, ex.Message, "IXNENO");
        }
        finally
        {
            // Runs on success and on failure alike, so the window never stays locked with a wait
            // cursor.
            Cursor = null;
            IsEnabled = true;
        }
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is trimmed, and the null-conditional covers a null Text.
        string key = txt_key.Text?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            Dialogs.Warn(this, "Paste your licence key first.", "IXNENO");
            return;
        }
        await RunAsync(() => _service.ActivateAsync(key));
    }

    private async void OnTrial(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => _service.StartTrialAsync());
    }

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        // Cancelling leaves the service untouched.
        if (!Dialogs.Confirm(this,
            "Release the licence from this computer so it can be used on another one?",
            "IXNENO")) { return; }
        await RunAsync(() => _service.DeactivateAsync());
    }

    private void OnBuy(object sender, RoutedEventArgs e) { OpenUrl(LicensingConfig.BuyUrl); }
    private void OnPrivacy(object sender, RoutedEventArgs e) { OpenUrl(LicensingConfig.PrivacyUrl); }
    private void OnTerms(object sender, RoutedEventArgs e) { OpenUrl(LicensingConfig.TermsUrl); }
    private void OnRefunds(object sender, RoutedEventArgs e) { OpenUrl(LicensingConfig.RefundUrl); }

    private void OpenUrl(string url)
    {
        // UseShellExecute must be true for a URL to open in the default browser on .NET 8; any
        // failure is shown as an error dialog.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.Exception ex) { Dialogs.Error(this, "Could not open the browser: " + ex.Message, "IXNENO"); }
    }

    private void OnClose(object sender, RoutedEventArgs e) { Close(); }
}
