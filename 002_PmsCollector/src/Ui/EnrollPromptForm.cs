namespace PmsCollector.Ui;

/// <summary>
/// Asks for the shop-printing code shown in Obtafen's Print Settings. MainForm shows it modally
/// and reads <see cref="Code"/> only after OK; whether the code is long enough is MainForm's call.
/// </summary>
internal sealed class EnrollPromptForm : Form
{
    private readonly TextBox _codeBox = new();

    /// <summary>The typed code without surrounding white space (pasted codes often carry some).</summary>
    internal string Code => _codeBox.Text.Trim();

    internal EnrollPromptForm()
    {
        Text = "Enable shop printing";
        ClientSize = new Size(400, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        var prompt = new Label
        {
            Text = "Enter the printing code from Obtafen's Print Settings to connect this PC.",
            AutoSize = false,
        };
        prompt.SetBounds(16, 14, 368, 36);

        // Codes are shown in capitals; typing them so avoids a mismatch that looks like a typo.
        _codeBox.CharacterCasing = CharacterCasing.Upper;
        _codeBox.Font = new Font(FontFamily.GenericMonospace, 14);
        _codeBox.SetBounds(16, 56, 368, 32);

        var ok = new Button { Text = "Connect", DialogResult = DialogResult.OK };
        ok.SetBounds(196, 104, 90, 30);
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(294, 104, 90, 30);

        // Enter connects and Escape cancels, so the whole prompt works from the keyboard.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { prompt, _codeBox, ok, cancel });
    }
}
