using System.Windows;
using System.Windows.Controls;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// The license window: the end of the preview and its closing countdown, buying, entering a key,
/// and making room when a license is already on all its computers. It follows the license
/// controller and closes itself once this PC is licensed.
/// </summary>
public partial class PaywallWindow : Window
{
    private readonly AppController _app;
    /// <summary>
    /// The devices the list was last built from. The controller raises Changed every second, and
    /// rebuilding the rows each time would throw away the button under the mouse.
    /// </summary>
    private IReadOnlyList<LicenseClient.Device> _shownDevices = Array.Empty<LicenseClient.Device>();

    internal PaywallWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        _app.License.Changed += Refresh;
        // Detached so a closed window isn't kept alive by the controller or asked to close again.
        Closed += (_, _) => _app.License.Changed -= Refresh;
        Refresh();
    }

    private static Visibility Shown(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void Refresh()
    {
        var license = _app.License;
        if (license.IsLicensed) { Close(); return; }

        Heading.Text = license.PreviewOver ? "Your free preview has ended" : "Get the full version";
        var remaining = license.CountdownRemaining;
        CountdownText.Visibility = Shown(remaining is not null);
        if (remaining is { } left)
        {
            // The last tick can land just past the end; it reads 0:00 rather than a negative time.
            var seconds = Math.Max(0, (int)left.TotalSeconds);
            CountdownText.Text = $"Closing your profiles in {seconds / 60}:{seconds % 60:00}";
        }
        KeepsRunningText.Visibility = Shown(license.PreviewOver && license.KeepsRunningAfterPreview());

        // Once paid, Buy retries the activation instead of opening a new checkout, and cancelling
        // would give up the payment's key, so only an unpaid wait can be cancelled.
        BuyButton.Content = license.PaidAwaitingActivation ? "Try activating now"
            : license.WaitingForPayment ? "Reopen checkout" : "Buy for $15";
        PaymentPanel.Visibility = Shown(license.WaitingForPayment);
        PaymentText.Text = license.PaidAwaitingActivation
            ? "Your payment went through. Activating this PC…"
            : "Waiting for your payment… finish checkout in your browser.";
        CancelWaitingButton.Visibility = Shown(!license.PaidAwaitingActivation);

        var devices = license.DeviceLimitDevices;
        DevicePanel.Visibility = Shown(devices.Count > 0 || license.DevicePackPending);
        DeviceLimitText.Text = (license.DeviceLimitMax is { } max
            ? $"This license is on its {max} computers."
            : "This license is on all its computers.") + " Deactivate one to use it here, or add 3 more.";
        if (!devices.SequenceEqual(_shownDevices)) ShowDevices(devices);
        PackPendingText.Visibility = Shown(license.DevicePackPending);

        MessageText.Text = license.Message ?? "";
        MessageText.Visibility = Shown(!string.IsNullOrEmpty(license.Message));

        // The key box stays enabled so typing in it isn't interrupted; only the actions wait.
        BuyButton.IsEnabled = CancelWaitingButton.IsEnabled = ActivateButton.IsEnabled =
            BuyPackButton.IsEnabled = CancelDeviceButton.IsEnabled = DeviceList.IsEnabled = !license.Busy;
    }

    /// <summary>One row per computer holding the license, each with a button that frees its slot
    /// for this PC.</summary>
    private void ShowDevices(IReadOnlyList<LicenseClient.Device> devices)
    {
        _shownDevices = devices;
        DeviceList.Children.Clear();
        foreach (var device in devices)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var button = new Button { Content = "Deactivate", Padding = new Thickness(10, 2, 10, 2) };
            button.Click += async (_, _) => await _app.License.DeactivateOtherAndActivateAsync(device);
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(new TextBlock
            {
                Text = device.Name + (device.LastSeen is { } seen ? $" · last seen {seen.LocalDateTime:d}" : ""),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            DeviceList.Children.Add(row);
        }
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e) => _app.License.Buy();

    private void CancelWaitingButton_Click(object sender, RoutedEventArgs e) => _app.License.CancelWaiting();

    // Success closes the window through Changed, so nothing is left to do here either way.
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        => await _app.License.ActivateAsync(KeyBox.Text);

    private async void BuyPackButton_Click(object sender, RoutedEventArgs e)
        => await _app.License.BuyDevicePackAsync();

    private void CancelDeviceButton_Click(object sender, RoutedEventArgs e) => _app.License.CancelDeviceLimit();
}
