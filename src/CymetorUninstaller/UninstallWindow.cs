using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CymetorUninstaller;

internal sealed class UninstallWindow : Form
{
    private const string ScriptName = "Uninstall-CaldeFen.ps1";
    private readonly Button _uninstallButton;
    private readonly Button _cancelButton;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private bool _uninstalled;

    // Starts the removal script and completes when it ends; a failure is thrown with the script's error. Replaced by tests.
    internal static Func<string, CancellationToken, Task> RunScriptAsync = RunPowerShellScriptAsync;

    public UninstallWindow()
    {
        Text = "Удаление Torterel VPN";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(580, 330);
        BackColor = Color.FromArgb(17, 19, 24);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorterelVPN.ico");
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }

        var title = new Label { Text = "Torterel VPN", Font = new Font("Segoe UI Semibold", 23, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(28, 20) };
        var heading = new Label { Text = "Удаление Torterel VPN", Font = new Font("Segoe UI Semibold", 16, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(32, 80) };
        _status = new Label
        {
            Text = "Будут удалены приложение, VPN-туннель, ярлыки и сохранённые данные входа. Удалить Torterel VPN с этого компьютера?",
            ForeColor = Color.FromArgb(190, 197, 207),
            Location = new Point(32, 122),
            Size = new Size(516, 136)
        };
        _progress = new ProgressBar { Location = new Point(32, 204), Size = new Size(516, 22), Style = ProgressBarStyle.Marquee, Visible = false };

        _cancelButton = new Button
        {
            Text = "Отмена",
            Location = new Point(28, 271),
            Size = new Size(112, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(37, 41, 49),
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        _cancelButton.FlatAppearance.BorderSize = 0;
        _cancelButton.Click += (_, _) => Close();

        _uninstallButton = new Button
        {
            Text = "Удалить",
            Location = new Point(408, 271),
            Size = new Size(144, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(87, 224, 192),
            ForeColor = Color.FromArgb(11, 17, 25),
            Cursor = Cursors.Hand
        };
        _uninstallButton.FlatAppearance.BorderSize = 0;
        _uninstallButton.Click += async (_, _) =>
        {
            if (_uninstalled)
            {
                Close();
                return;
            }
            await UninstallAsync();
        };

        Controls.AddRange([title, heading, _progress, _status, _cancelButton, _uninstallButton]);
        AcceptButton = _uninstallButton;
        CancelButton = _cancelButton;
    }

    internal string StatusText => _status.Text;

    internal async Task UninstallAsync(CancellationToken cancellationToken = default)
    {
        _uninstallButton.Enabled = false;
        _cancelButton.Enabled = false;
        _progress.Visible = true;
        _status.Text = "Удаляем Torterel VPN…";
        try
        {
            await RunScriptAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ScriptName), cancellationToken);
            _uninstalled = true;
            _status.Text = "Torterel VPN удалён с этого компьютера.";
            _uninstallButton.Text = "Готово";
            _cancelButton.Visible = false;
        }
        catch (Exception exception)
        {
            _status.Text = "Удаление не завершилось: " + exception.Message;
            _uninstallButton.Text = "Повторить";
            _cancelButton.Text = "Закрыть";
            _cancelButton.Enabled = true;
        }
        finally
        {
            _progress.Visible = false;
            _uninstallButton.Enabled = true;
        }
    }

    private static async Task RunPowerShellScriptAsync(string scriptPath, CancellationToken cancellationToken = default)
    {
        using var process = Process.Start(new ProcessStartInfo("powershell.exe")
        {
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" -UninstallerProcessId {Process.GetCurrentProcess().Id}",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8
        }) ?? throw new InvalidOperationException("Не удалось запустить PowerShell.");
        var error = await Task.Run(() => process.StandardError.ReadToEnd(), cancellationToken);
        await Task.Run(process.WaitForExit, cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? $"сценарий удаления завершился с кодом {process.ExitCode}." : error.Trim());
        }
    }
}
