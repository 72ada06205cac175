/*
 * The main window of the migration collector. It takes the code the user types, runs the flow
 * built by FlowFactory on a thread-pool task, and answers the flow's IFlowInteraction prompts by
 * showing the Continue or Stop button, whose clicks complete pending TaskCompletionSource gates.
 * Flow progress comes back through a Progress<FlowUpdate> created on the UI thread. The print and
 * terminal modules report status through BeginInvoke callbacks that also append to the shared log
 * list. Printing enrolment and the margwin.exe file dialog are static helpers so another form can
 * reuse them, and closing the form cancels a running flow and disposes both modules.
 */
using System.Text.Json;
using PmsCollector.Core;
using PmsCollector.Core.Marg;
using PmsCollector.Core.Upload;
using PmsCollector.Editions;
using PmsCollector.Flow;
using PmsCollector.Print;
using PmsCollector.Terminal;

namespace PmsCollector.Ui;

public sealed class MainForm : Form, IFlowInteraction
{
    private readonly CollectorSettings _settings = CollectorSettings.Load();
    private readonly PrintAgentModule _printModule;
    private readonly TerminalModule _terminalModule;
    private readonly Label _title = new();
    private readonly Label _status = new();
    private readonly TextBox _codeBox = new();
    private readonly Button _startButton = new();
    private readonly Button _continueButton = new();
    private readonly Button _stopButton = new();
    private readonly ListBox _logList = new();
    private readonly Label _version = new();

    private readonly Label _printStatus = new();
    private readonly Button _printButton = new();
    private readonly Label _posStatus = new();
    private readonly Button _posButton = new();

    /// <summary>
    /// Each gate is replaced by the prompt method that waits on it. After completion the field
    /// still holds the finished gate, so a later TrySetResult on it just returns false.
    /// </summary>
    private TaskCompletionSource<PromptAnswer>? _loginGate;
    private TaskCompletionSource<PromptAnswer>? _homeGate;
    private TaskCompletionSource<PromptAnswer>? _resendGate;
    private TaskCompletionSource? _companyGate;
    /// <summary>
    /// Created fresh by each StartAsync and cancelled on FormClosing, which unblocks any prompt
    /// gate registered on its token.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainForm()
    {
        Text = $"Obtafen — Move from MARG  ·  v{BuildInfo.Version}";
        Width = 640;
        Height = 480;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _title.Text = "Move your shop's data from MARG to Obtafen";
        _title.Font = new Font(Font.FontFamily, 13, FontStyle.Bold);
        _title.SetBounds(20, 18, 584, 30);

        _status.Text = "Enter the migration code from your Obtafen app to begin.";
        _status.SetBounds(20, 52, 584, 40);
        _status.AutoSize = false;

        _codeBox.CharacterCasing = CharacterCasing.Upper;
        _codeBox.Font = new Font(FontFamily.GenericMonospace, 14);
        _codeBox.SetBounds(20, 96, 220, 32);

        _startButton.Text = "Start";
        _startButton.SetBounds(252, 94, 100, 32);
        _startButton.Click += async (_, _) => await StartAsync();

        _continueButton.Text = "Continue — I'm logged in";
        _continueButton.SetBounds(364, 94, 220, 32);
        _continueButton.Visible = false;
        // One click answers whichever of the three gates are pending; gates that are null or
        // already finished ignore it.
        _continueButton.Click += (_, _) =>
        {
            _continueButton.Visible = false;
            _loginGate?.TrySetResult(PromptAnswer.Continue);
            _homeGate?.TrySetResult(PromptAnswer.Continue);
            _resendGate?.TrySetResult(PromptAnswer.Continue);
        };

        _stopButton.Text = "Stop — nothing more to move";
        _stopButton.SetBounds(364, 94, 220, 32);
        _stopButton.Visible = false;
        // Completes the company gate, which carries no answer value; the click itself is the
        // signal.
        _stopButton.Click += (_, _) =>
        {
            _stopButton.Visible = false;
            _companyGate?.TrySetResult();
        };

        _logList.SetBounds(20, 142, 584, 210);
        _logList.Font = new Font(FontFamily.GenericMonospace, 8.5f);
        _logList.HorizontalScrollbar = true;

        _posStatus.SetBounds(20, 366, 420, 22);
        _posStatus.Font = new Font(Font.FontFamily, 8.5f);
        _posStatus.Text = "Terminal is closed.";
        _posButton.Text = "Open Obtafen Terminal";
        _posButton.SetBounds(452, 362, 152, 26);

        // The callback posts to the UI thread with BeginInvoke and does nothing once the form is
        // disposed. Each message goes both to the terminal status label and to the log, scrolled
        // to the newest line.
        _terminalModule = new TerminalModule(_settings, message =>
        {
            if (IsDisposed) return;
            BeginInvoke(() =>
            {
                _posStatus.Text = message;
                _logList.Items.Add($"[terminal] {message}");
                _logList.TopIndex = _logList.Items.Count - 1;
            });
        });
        _posButton.Click += (_, _) => _terminalModule.ShowWindow();

        _printStatus.SetBounds(20, 394, 420, 22);
        _printStatus.Font = new Font(Font.FontFamily, 8.5f);
        _printStatus.Text = "Shop printing is off.";

        _printButton.SetBounds(452, 390, 152, 26);
        // _printModule is assigned only below, but the handler reads the field when clicked, after
        // the constructor has finished.
        _printButton.Click += async (_, _) => await TogglePrintingAsync(this, _printModule, _printButton, _printStatus);

        // The callback checks IsEnrolled on each message, so a revoked enrolment turns the button
        // back into an enrolment offer.
        _printModule = new PrintAgentModule(_settings.PlatformBaseUrl, message =>
        {
            if (IsDisposed) return;
            BeginInvoke(() =>
            {
                _printStatus.Text = message;
                _logList.Items.Add($"[print] {message}");
                _logList.TopIndex = _logList.Items.Count - 1;
                // A revoked agent's credential is gone: the button offers enrolment again.
                if (!_printModule.IsEnrolled) _printButton.Text = "Enable shop printing";
            });
        });

        _version.Text = $"Obtafen Migration Collector · v{BuildInfo.Version}";
        _version.SetBounds(20, 422, 584, 16);
        _version.ForeColor = SystemColors.GrayText;
        _version.Font = new Font(Font.FontFamily, 8F);
        _version.TextAlign = ContentAlignment.MiddleRight;

        Controls.AddRange(new Control[]
            { _title, _status, _codeBox, _startButton, _continueButton, _stopButton, _logList, _posStatus, _posButton, _printStatus, _printButton, _version });

        // The flow token is cancelled before the modules are disposed.
        FormClosing += (_, _) =>
        {
            _cts?.Cancel();
            _printModule.Dispose();
            _terminalModule.Dispose();
        };

        // Reopening the program resumes printing where a proved enrollment left off,
        // with no enrollment code to type (the device proof persisted on this disk).
        if (_printModule.IsEnrolled)
        {
            _printButton.Text = "Pause printing";
            // Started once the window has a handle: the module's status lines reach the form
            // through BeginInvoke.
            Load += (_, _) => _printModule.Start();
        }
        else
        {
            _printButton.Text = "Enable shop printing";
        }
    }

    /// <summary>The shop-printing button's click, shared with <see cref="FieldMainForm"/>.</summary>
    internal static async Task TogglePrintingAsync(Form owner, PrintAgentModule printModule, Button printButton, Label printStatus)
    {
        // There are three paths. If the module is running, it stops. If it is not enrolled, the
        // user is prompted, enrolment runs, and then the module starts. If it is enrolled but
        // stopped, it starts directly.
        if (printModule.IsRunning)
        {
            printModule.Stop();
            printButton.Text = printModule.IsEnrolled ? "Resume printing" : "Enable shop printing";
            printStatus.Text = "Shop printing paused.";
            return;
        }

        if (!printModule.IsEnrolled)
        {
            using var prompt = new EnrollPromptForm();
            // A cancelled dialog, or a code shorter than 4 characters, returns without changing
            // anything.
            if (prompt.ShowDialog(owner) != DialogResult.OK || prompt.Code.Length < 4) return;

            // The button stays disabled while enrolment is awaited, so a second click cannot start
            // a second enrolment.
            printButton.Enabled = false;
            try
            {
                await printModule.EnrollAsync(prompt.Code, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // On failure the module is not started, and the finally block still re-enables the
                // button.
                printStatus.Text = "Could not connect: " + ex.Message;
                return;
            }
            finally
            {
                printButton.Enabled = true;
            }
        }

        printModule.Start();
        printButton.Text = "Pause printing";
    }

    private async Task StartAsync()
    {
        var code = _codeBox.Text.Trim();
        // The trimmed code must have at least 5 characters. For example, "AB12" is rejected here
        // before any flow is built.
        if (code.Length < 5)
        {
            _status.Text = "That code looks too short — copy it from the Obtafen app.";
            return;
        }

        _codeBox.Enabled = false;
        _startButton.Enabled = false;
        _cts = new CancellationTokenSource();

        // Progress captures the UI thread's context when it is constructed here, so this handler
        // runs on the UI thread even though the flow reports from a worker.
        var progress = new Progress<FlowUpdate>(update =>
        {
            _status.Text = update.Message;
            _logList.Items.Add($"[{update.Phase}] {update.Message}");
            _logList.TopIndex = _logList.Items.Count - 1;
            // Continue shows only during the "login" phase; every other phase hides it. Detail lines
            // leave it alone, so a prompt's button outlives the log lines of its wait.
            if (update.Phase != "detail") _continueButton.Visible = update.Phase == "login";
        });

        var flow = FlowFactory.Create(_settings, this, progress).Flow;

        try
        {
            // Task.Run keeps the flow off the UI thread, so awaiting a prompt gate never blocks
            // the buttons that complete it. The catch blocks below resume on the UI thread.
            await Task.Run(() => flow.RunAsync(new RunCredential.Typed(code), _cts.Token));
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            // Only a general failure re-enables the code box and Start, so the user can retry with
            // a corrected code.
            _status.Text = "Something went wrong: " + ex.Message;
            _logList.Items.Add($"[error] {ex.Message}");
            _codeBox.Enabled = true;
            _startButton.Enabled = true;
        }
    }

    public Task<PromptAnswer> WaitForLoginConfirmedAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the flow's continuation from running inline inside
        // the button's click handler. The Continue button for this gate is shown by the "login"
        // progress phase, not here.
        _loginGate = new TaskCompletionSource<PromptAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        ct.Register(() => _loginGate.TrySetCanceled(ct));
        return _loginGate.Task;
    }

    public Task<PromptAnswer> PromptForHomeScreenAsync(CancellationToken ct)
    {
        _homeGate = new TaskCompletionSource<PromptAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This local copy lets the cancellation callback target this gate even if a later prompt
        // replaces _homeGate.
        var gate = _homeGate;
        BeginInvoke(() =>
        {
            _continueButton.Text = "On the home screen — look again";
            _continueButton.Visible = true;
        });
        // On cancellation the button is hidden and its default label restored, so a later login
        // prompt does not show the home-screen text.
        ct.Register(() =>
        {
            gate.TrySetCanceled(ct);
            if (!IsDisposed) BeginInvoke(() =>
            {
                _continueButton.Visible = false;
                _continueButton.Text = "Continue — I'm logged in";
            });
        });
        return gate.Task;
    }

    public Task<PromptAnswer> PromptForResendAsync(string sentence, CancellationToken ct)
    {
        // The sentence replaces the status line, and a "Send again" click answers the gate with
        // Continue, like the other prompts.
        _resendGate = new TaskCompletionSource<PromptAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        var gate = _resendGate;
        BeginInvoke(() =>
        {
            _status.Text = sentence;
            _continueButton.Text = "Send again";
            _continueButton.Visible = true;
        });

        ct.Register(() =>
        {
            gate.TrySetCanceled(ct);
            if (!IsDisposed) BeginInvoke(() =>
            {
                _continueButton.Visible = false;
                _continueButton.Text = "Continue — I'm logged in";
            });
        });

        return gate.Task;
    }

    public Task PromptForCompanyAsync(MargCompany empty, CancellationToken ct)
    {
        // The Stop button completes this gate. Cancellation faults it as cancelled and hides the
        // button again.
        _companyGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var gate = _companyGate;
        BeginInvoke(() => _stopButton.Visible = true);

        ct.Register(() =>
        {
            gate.TrySetCanceled(ct);
            if (!IsDisposed) BeginInvoke(() => _stopButton.Visible = false);
        });

        return gate.Task;
    }

    /// <summary>
    /// Delegates to the shared dialog helper with this form as the owner.
    /// </summary>
    public Task<string?> RequestMargExePathAsync(CancellationToken ct) => RequestMargExePathAsync(this);

    /// <summary>The dialog that finds margwin.exe, shared with <see cref="FieldMainForm"/>.</summary>
    internal static Task<string?> RequestMargExePathAsync(Form owner)
    {
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The dialog is opened through BeginInvoke so the flow can request it from its worker
        // thread.
        owner.BeginInvoke(() =>
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Find margwin.exe (usually in C:\\MARGERP)",
                Filter = "MARG application|margwin.exe|Programs|*.exe"
            };

            // The result is the chosen path, or null when the user cancels the dialog.
            tcs.TrySetResult(dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null);
        });

        return tcs.Task;
    }

}
