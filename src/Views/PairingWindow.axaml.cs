using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PatchVault.App.Views;

/// <summary>The request the pairing window hands back: a code and a name for this machine.</summary>
public sealed record PairingRequest(string Code, string DeviceName);

/// <summary>
/// Asks for the short pairing code that the account page on the web shows. The friendly device name
/// defaults to this machine's name and may be overridden.
/// </summary>
public sealed partial class PairingWindow : Window
{
    public PairingWindow() : this(Environment.MachineName) { }

    public PairingWindow(string suggestedDeviceName)
    {
        Icon = TrayIconImage.Create(paired: false);
        InitializeComponent();
        DeviceBox.Text = suggestedDeviceName;

        CodeBox.TextChanged += OnCodeChanged;
        DeviceBox.TextChanged += (_, _) => Validate();
        PairButton.Click += OnPair;
        CancelButton.Click += OnCancel;

        Opened += (_, _) => CodeBox.Focus();
        // Set the button and hint up front for the suggested name.
        Validate();
    }

    private void OnCodeChanged(object? sender, TextChangedEventArgs e)
    {
        var text = CodeBox.Text ?? string.Empty;
        var normalised = text.ToUpperInvariant();
        if (!string.Equals(text, normalised, StringComparison.Ordinal))
        {
            // Assigning Text moves the caret, so save it and restore it after the upper-cased text
            // goes in.
            var caret = CodeBox.CaretIndex;
            CodeBox.Text = normalised;
            CodeBox.CaretIndex = caret;
            // The assignment raises TextChanged again; that pass sees upper-case text and
            // validates, so returning avoids validating twice.
            return;
        }
        Validate();
    }

    private void Validate()
    {
        var code = CodeBox.Text ?? string.Empty;
        var codeLooksRight = Core.Net.PatchVaultClient.LooksLikePairingCode(code);
        // Whitespace-only names count as empty, matching the trimmed name OnPair returns.
        var nameOk = (DeviceBox.Text ?? string.Empty).Trim().Length > 0;
        PairButton.IsEnabled = codeLooksRight && nameOk;

        // Only warn once there is something to warn about - an empty box is not an error.
        var showHint = code.Length > 0 && !codeLooksRight;
        HintText.Text = showHint ? "That does not look like a pairing code." : string.Empty;
        HintText.IsVisible = showHint;
    }

    private void OnPair(object? sender, RoutedEventArgs e)
    {
        Close(new PairingRequest(
            Core.Net.PatchVaultClient.NormalisePairingCode(CodeBox.Text ?? string.Empty),
            (DeviceBox.Text ?? string.Empty).Trim()));
    }

    /// <summary>
    /// A null result means the user cancelled.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
