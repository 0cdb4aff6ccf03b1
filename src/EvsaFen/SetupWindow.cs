/*
 * Runs a four-page Windows Forms setup wizard and an unattended update path, and both install the
 * application from resources embedded in the executing assembly. The wizard goes through options,
 * licence acceptance and folder choice. InstallAsync then validates the folder, runs
 * InstallPayload on a worker thread and, back on the UI thread, creates shortcuts and writes the
 * per-user uninstall registry entry. InstallPayload extracts the embedded zip into a staging
 * folder beside the target, places hash-checked tunnel runtime files under Program Files, then
 * swaps the staged folder into place with a backup for rollback. RunSilentUpdate repeats the
 * install, shortcut and registration sequence without UI against the registered or default folder,
 * then starts the application. The fields _currentStep, _installing and _installFailed are shared
 * wizard state that ShowStep, UpdateNavigation and the click handlers read and change.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvsaFen;

internal sealed class SetupWindow : Form
{
    private const string AppDisplayName = "Torterel VPN";
    /// <summary>
    /// File name of the main executable. It is used to detect an existing install, to find running
    /// copies by process name, and as the shortcut and launch target.
    /// </summary>
    private const string AppExecutableName = "CaldeFen.exe";
    private const string UninstallRegistryName = "CaldeFen";
    private const string StartMenuFolderName = "Torterel VPN";
    private const string AppShortcutName = "Torterel VPN.lnk";
    /// <summary>
    /// File name of the uninstaller shortcut placed in the Start Menu folder next to the app
    /// shortcut.
    /// </summary>
    private const string UninstallShortcutName = "Удалить Torterel VPN.lnk";
    private readonly Panel _welcomePage;
    private readonly Panel _licensePage;
    private readonly Panel _destinationPage;
    private readonly Panel _progressPage;
    private readonly Button _installButton;
    private readonly Button _backButton;
    private readonly TextBox _installPath;
    private readonly Button _browseButton;
    private readonly CheckBox _launchAfterInstall;
    private readonly CheckBox _createDesktopShortcut;
    private readonly CheckBox _licenseAccepted;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private readonly Label _stepLabel;
    /// <summary>
    /// Set when an install attempt threw. It makes page 4 show Back and a Retry button, and it is
    /// cleared only by going Back from the failed progress page.
    /// </summary>
    private bool _installFailed;
    /// <summary>
    /// True while InstallAsync runs. UpdateNavigation returns early and ShowStep disables Back, so
    /// the buttons cannot start a second install or leave the progress page mid-way.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Current wizard page, 1 to 4 (welcome, licence, folder, progress). Only ShowStep writes it.
    /// </summary>
    private int _currentStep = 1;

    public SetupWindow()
    {
        Text = "Установка Torterel VPN";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(580, 470);
        BackColor = Color.FromArgb(17, 19, 24);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        // The window icon is optional: when the resource is absent the form keeps its default
        // icon.
        var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvsaFen.Assets.TorterelVPN.ico");
        if (iconStream is not null)
        {
            using (iconStream)
            {
                Icon = new Icon(iconStream);
            }
        }

        var title = new Label { Text = "Torterel VPN", Font = new Font("Segoe UI Semibold", 23, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(28, 20) };
        // ShowStep rewrites this caption on every page change.
        _stepLabel = new Label { Text = "Шаг 1 из 4", ForeColor = Color.FromArgb(190, 197, 207), AutoSize = true, Location = new Point(31, 66) };

        // All four pages share the same bounds and start hidden; ShowStep makes exactly one of
        // them visible.
        _welcomePage = CreateWizardPage();
        _licensePage = CreateWizardPage();
        _destinationPage = CreateWizardPage();
        _progressPage = CreateWizardPage();

        var welcomeHeading = CreatePageTitle("Добро пожаловать");
        var welcomeText = new Label
        {
            Text = "Мастер установит Torterel VPN на этом компьютере. Перед началом выберите дополнительные параметры.",
            ForeColor = Color.FromArgb(190, 197, 207),
            Location = new Point(4, 42),
            Size = new Size(488, 54)
        };
        // Read after a successful install: the app is launched only when this is checked and no
        // restart is required.
        _launchAfterInstall = new CheckBox
        {
            Text = "Запустить Torterel VPN после установки",
            Checked = true,
            AutoSize = true,
            ForeColor = Color.White,
            Location = new Point(4, 122)
        };
        // Passed to CreateShortcuts. When unchecked, an existing desktop shortcut of the same name
        // is also deleted.
        _createDesktopShortcut = new CheckBox
        {
            Text = "Добавить ярлык на рабочий стол",
            Checked = true,
            AutoSize = true,
            ForeColor = Color.White,
            Location = new Point(4, 156)
        };
        _welcomePage.Controls.AddRange([welcomeHeading, welcomeText, _launchAfterInstall, _createDesktopShortcut]);

        var licenseHeading = CreatePageTitle("Лицензионное соглашение");
        var licenseText = new Label
        {
            Text = "Текст лицензионного соглашения будет добавлен позже. Чтобы продолжить установку, подтвердите принятие лицензионного соглашения Torterel VPN.",
            ForeColor = Color.FromArgb(190, 197, 207),
            Location = new Point(4, 44),
            Size = new Size(488, 92)
        };
        // Unchecked by default, so UpdateNavigation starts the licence page with its Next button
        // disabled.
        _licenseAccepted = new CheckBox
        {
            Text = "Я принимаю лицензионное соглашение Torterel VPN",
            AutoSize = true,
            ForeColor = Color.White,
            Location = new Point(4, 157)
        };
        _licensePage.Controls.AddRange([licenseHeading, licenseText, _licenseAccepted]);

        var destinationHeading = CreatePageTitle("Папка установки");
        // The hint shows the default root, which ends in the assembly version, e.g.
        // ...\<AppDisplayName>\1.4.2.
        var destinationText = new Label
        {
            Text = $"Выберите папку версии приложения. По умолчанию: {GetDefaultInstallationRoot()}.",
            ForeColor = Color.FromArgb(190, 197, 207),
            Location = new Point(4, 42),
            Size = new Size(488, 48)
        };
        // Starts at the default root. The text is validated only when the install begins, not
        // while the user types.
        _installPath = new TextBox { Text = GetPreferredInstallationRoot(), Location = new Point(4, 102), Size = new Size(384, 28), BackColor = Color.FromArgb(27, 31, 39), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        _browseButton = new Button { Text = "Обзор…", Location = new Point(398, 99), Size = new Size(95, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 41, 49), ForeColor = Color.White, Cursor = Cursors.Hand };
        _browseButton.FlatAppearance.BorderSize = 0;
        _browseButton.Click += BrowseClicked;
        _destinationPage.Controls.AddRange([destinationHeading, destinationText, _installPath, _browseButton]);

        var progressHeading = CreatePageTitle("Установка Torterel VPN");
        _progress = new ProgressBar { Location = new Point(4, 70), Size = new Size(488, 22), Style = ProgressBarStyle.Continuous };
        _status = new Label { Text = "Установщик готов.", ForeColor = Color.FromArgb(190, 197, 207), Location = new Point(4, 105), Size = new Size(488, 55) };
        _progressPage.Controls.AddRange([progressHeading, _progress, _status]);

        _backButton = new Button
        {
            Text = "Назад",
            Location = new Point(28, 411),
            Size = new Size(112, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(37, 41, 49),
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        _backButton.FlatAppearance.BorderSize = 0;
        _backButton.Click += BackClicked;

        _installButton = new Button
        {
            Text = "Далее",
            Location = new Point(408, 411),
            Size = new Size(144, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(87, 224, 192),
            ForeColor = Color.FromArgb(11, 17, 25),
            Cursor = Cursors.Hand
        };
        _installButton.FlatAppearance.BorderSize = 0;
        _installButton.Click += ContinueClicked;
        // Re-evaluates the primary button whenever the licence box is toggled, so accepting
        // enables Next without a page change.
        _licenseAccepted.CheckedChanged += (_, _) => UpdateNavigation();

        Controls.AddRange([title, _stepLabel, _welcomePage, _licensePage, _destinationPage, _progressPage, _backButton, _installButton]);
        // Enter presses the primary button, which goes through ContinueClicked like a mouse click.
        AcceptButton = _installButton;

        // Pages first become visible when the form is shown, not in the constructor.
        Shown += (_, _) => ShowStep(1);
    }

    private static Panel CreateWizardPage()
        => new()
        {
            Location = new Point(28, 102),
            Size = new Size(524, 292),
            BackColor = Color.FromArgb(17, 19, 24),
            Visible = false
        };

    private static Label CreatePageTitle(string text)
        => new()
        {
            Text = text,
            Font = new Font("Segoe UI Semibold", 16, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(4, 0)
        };

    /// <summary>
    /// Switches the visible page and recomputes the step caption and Back/primary button visibility
    /// from _currentStep, _installing and _installFailed. UpdateNavigation then sets the primary
    /// button's caption and enabled state.
    /// </summary>
    private void ShowStep(int step)
    {
        _currentStep = step;
        _welcomePage.Visible = step == 1;
        _licensePage.Visible = step == 2;
        _destinationPage.Visible = step == 3;
        _progressPage.Visible = step == 4;
        // During an install or after a successful one, page 4 drops the "step N of 4" caption.
        // After a failure it shows "step 4 of 4" again.
        _stepLabel.Text = step == 4 && !_installFailed ? "Установка" : $"Шаг {step} из 4";
        _backButton.Visible = step is 2 or 3 || (step == 4 && _installFailed);
        // While installing, Back stays disabled even on pages where it is visible.
        _backButton.Enabled = !_installing;
        // The primary button is hidden on the progress page unless the last attempt failed, in
        // which case it acts as Retry.
        _installButton.Visible = step < 4 || _installFailed;
        UpdateNavigation();
    }

    /// <summary>
    /// Returns without changes during an install, so the disabled state set by InstallAsync is not
    /// overwritten. Otherwise it picks the caption per page: Next on pages 1 and 2, Install on page
    /// 3, Retry on a failed page 4.
    /// </summary>
    private void UpdateNavigation()
    {
        if (_installing)
        {
            return;
        }
        _installButton.Text = _currentStep switch
        {
            2 => "Далее",
            3 => "Установить",
            4 when _installFailed => "Повторить",
            _ => "Далее"
        };
        // Only page 2 can disable the button, and only until the licence box is checked.
        _installButton.Enabled = _currentStep != 2 || _licenseAccepted.Checked;
        // Repeats ShowStep's Back rule, so callers that only call UpdateNavigation, such as the
        // licence checkbox handler, still get it right.
        _backButton.Visible = _currentStep is 2 or 3 || (_currentStep == 4 && _installFailed);
    }

    /// <summary>
    /// From a failed progress page, Back returns to the folder page and clears the failure flag so
    /// the next attempt starts clean. On pages 2 and 3 it steps back one page; page 1 ignores it.
    /// </summary>
    private void BackClicked(object? sender, EventArgs e)
    {
        if (_currentStep == 4 && _installFailed)
        {
            _installFailed = false;
            ShowStep(3);
        }
        else if (_currentStep > 1)
        {
            ShowStep(_currentStep - 1);
        }
    }

    /// <summary>
    /// Advances by page: 1 goes to 2, 2 goes to 3 only when the licence is accepted, and page 3 or
    /// a failed page 4 starts InstallAsync. It is async void because it is an event handler, and
    /// InstallAsync catches exceptions from its install steps itself.
    /// </summary>
    private async void ContinueClicked(object? sender, EventArgs e)
    {
        if (_currentStep == 1)
        {
            ShowStep(2);
        }
        else if (_currentStep == 2 && _licenseAccepted.Checked)
        {
            ShowStep(3);
        }
        else if (_currentStep == 3 || (_currentStep == 4 && _installFailed))
        {
            await InstallAsync();
        }
    }

    /// <summary>
    /// Opens a folder picker seeded with the nearest existing folder to the typed path, and writes
    /// the chosen folder back into the path box.
    /// </summary>
    private void BrowseClicked(object? sender, EventArgs e)
    {
        var current = _installPath.Text.Trim();
        // Seed choice: the typed path if it exists, else its parent, else the default root. An
        // empty box goes straight to the default.
        var selectedPath = Directory.Exists(current) ? current : current.Length > 0 && Path.GetDirectoryName(current) is { Length: > 0 } parentPath ? parentPath : GetDefaultInstallationRoot();
        // Climbs to the first existing ancestor. Example: typing D:\Apps\New\1.0 when only D:\Apps
        // exists seeds D:\Apps\New, which becomes D:\Apps after one step up. If even the drive
        // root is missing, the loop stops and the dialog gets a non-existent path.
        while (!Directory.Exists(selectedPath))
        {
            var parent = Directory.GetParent(selectedPath);
            if (parent is null)
            {
                break;
            }
            selectedPath = parent.FullName;
        }
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите папку, в которой будет находиться Torterel VPN.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = selectedPath
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _installPath.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Runs one install attempt from the progress page. Folder checks run on the UI thread, the
    /// payload copy runs on the thread pool, and shortcuts, registration and launch run back on the
    /// UI thread after the await. Success closes the form; failure writes a log, reports the error
    /// and leaves the page in its Retry/Back state.
    /// </summary>
    private async Task InstallAsync()
    {
        // Set before ShowStep(4) so that ShowStep disables Back and UpdateNavigation leaves the
        // buttons alone.
        _installing = true;
        ShowStep(4);
        _installButton.Enabled = false;
        // The inputs are locked so the path and options read after the await are the ones being
        // installed.
        _installPath.Enabled = false;
        _browseButton.Enabled = false;
        _launchAfterInstall.Enabled = false;
        _createDesktopShortcut.Enabled = false;
        _progress.Value = 0;
        _status.Text = "Подготовка установки…";

        try
        {
            // Created on the UI thread, so Progress<T> posts each report back to it and the worker
            // never touches controls. Payload percentages are squeezed into 0–88: 45 becomes 39
            // and 100 becomes 88, which leaves 88–100 for the steps that run after the worker.
            IProgress<InstallProgress> progress = new Progress<InstallProgress>(value =>
            {
                _progress.Value = Math.Clamp(value.Percent * 88 / 100, 0, 88);
                _status.Text = value.Message;
            });

            // Validation and the destination check throw InvalidOperationException with
            // user-facing text, which the catch below shows in the error box.
            var installationRoot = ValidateInstallationRoot(_installPath.Text);
            EnsureInstallationDestinationAvailable(installationRoot);
            // Extraction and folder moves run off the UI thread. The returned Installation carries
            // the final root and executable path.
            var installation = await Task.Run(() => InstallPayload(progress, installationRoot));
            (_progress.Value, _status.Text) = (92, "Создаём ярлыки приложения…");
            // Runs on the UI thread after the await, and this is where CreateShortcut creates its
            // late-bound shell object.
            CreateShortcuts(installation, _createDesktopShortcut.Checked);
            (_progress.Value, _status.Text) = (97, "Регистрируем удаление приложения…");
            // Registration comes after the files and shortcuts exist, because RegisterUninstaller
            // throws when the uninstaller executable is missing from the new folder.
            RegisterUninstaller(installation);
            (_progress.Value, _status.Text) = (100, "Установка завершена.");

            _progress.Value = 100;
            _status.Text = installation.RestartRequired ? "Установка завершена. Перезагрузите Windows." : "Torterel VPN установлен.";
            // Launch uses shell execution with the install folder as working directory, and it is
            // skipped when a restart is required.
            if (_launchAfterInstall.Checked && !installation.RestartRequired)
            {
                Process.Start(new ProcessStartInfo(installation.ExecutablePath)
                {
                    WorkingDirectory = installation.InstallationRoot,
                    UseShellExecute = true
                });
            }

            MessageBox.Show(
                GetCompletionMessage(installation.RestartRequired),
                "Torterel VPN",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Closing the form ends the wizard. Any exception raised up to this point, including
            // one from the launch, lands in the catch instead.
            Close();
        }
        catch (Exception exception)
        {
            // Re-enables the inputs so the user can change the folder or options before retrying.
            // The full exception goes to a temp log, and the log's path is appended to the message
            // when it was written.
            _status.Text = "Установка не завершилась.";
            _installButton.Enabled = true;
            _installPath.Enabled = true;
            _browseButton.Enabled = true;
            _launchAfterInstall.Enabled = true;
            _createDesktopShortcut.Enabled = true;
            var logPath = WriteErrorLog(exception);
            MessageBox.Show(
                string.IsNullOrWhiteSpace(logPath) ? exception.Message : exception.Message + "\n\nПодробности: " + logPath,
                "Ошибка установки Torterel VPN",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Failure state is set after the modal box returns. Back and Retry are set directly
            // because UpdateNavigation would skip while _installing is still true.
            _installFailed = true;
            _backButton.Visible = true;
            _status.Text = "Проверьте причину и повторите установку или вернитесь к выбору папки.";
            _backButton.Enabled = true;
            _installButton.Text = "Повторить";
            _installButton.Visible = true;
            _installButton.Enabled = true;
        }
        finally
        {
            // Cleared last, so later clicks call UpdateNavigation normally again.
            _installing = false;
            if (!_installFailed && !IsDisposed)
            {
                _createDesktopShortcut.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Unattended update entry point. It waits for a given process, reinstalls into the current
    /// location, refreshes shortcuts and the uninstall entry, then starts the installed executable.
    /// A failure in the install steps produces a warning box, but the launch is still attempted.
    /// </summary>
    internal static void RunSilentUpdate(int waitProcessId)
    {
        try
        {
            // Waits up to 30 seconds for the given process so its files can be replaced. A
            // non-positive id skips the wait, and an id with no running process throws
            // ArgumentException, which is ignored.
            if (waitProcessId > 0)
            {
                using var process = Process.GetProcessById(waitProcessId);
                process.WaitForExit(30000);
            }
        }
        catch (ArgumentException)
        {
        }

        var registeredRoot = GetRegisteredInstallationRoot();
        // Uses the registered root only if it still holds the main executable, otherwise the
        // default root for this setup's version. This call sits outside the try, so a validation
        // failure leaves the method as an exception without the warning box.
        var installationRoot = ValidateInstallationRoot(
            !string.IsNullOrWhiteSpace(registeredRoot) && File.Exists(Path.Combine(registeredRoot, AppExecutableName))
                ? registeredRoot
                : GetDefaultInstallationRoot());

        try
        {
            EnsureInstallationDestinationAvailable(installationRoot);
            // Reports go to a Progress object with no handler and are discarded.
            var installation = InstallPayload(new Progress<InstallProgress>(), installationRoot);
            var desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppShortcutName);
            // The desktop shortcut is recreated only if one already exists, which keeps the user's
            // earlier choice across updates.
            CreateShortcuts(installation, File.Exists(desktopShortcut));
            RegisterUninstaller(installation);
        }
        catch (Exception exception)
        {
            var logPath = WriteErrorLog(exception);
            MessageBox.Show(
                "Не удалось обновить Torterel VPN: " + exception.Message +
                (logPath is null ? string.Empty : "\n\nПодробности: " + logPath),
                "Обновление Torterel VPN",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // Launch happens even after a failed update, as long as an executable is present at the
        // root.
        var installedExecutable = Path.Combine(installationRoot, AppExecutableName);
        if (File.Exists(installedExecutable))
        {
            Process.Start(new ProcessStartInfo(installedExecutable)
            {
                WorkingDirectory = installationRoot,
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Writes the exception to a timestamped file in the temp folder and returns its path. It
    /// returns null if writing fails, so callers fall back to the bare message. File names are per
    /// second, so two failures in the same second overwrite one file.
    /// </summary>
    private static string? WriteErrorLog(Exception exception)
    {
        try
        {
            var path = Path.Combine(
                Path.GetTempPath(),
                $"TorterelVPN-Setup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // Content is the round-trip "O" timestamp followed by exception.ToString(), which
            // includes the stack trace and inner exceptions.
            File.WriteAllText(
                path,
                $"{DateTimeOffset.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}");
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both messages tell the user to sign in, because the device's VPN profile is issued after
    /// login. The restart variant adds a reboot instruction first.
    /// </summary>
    private static string GetCompletionMessage(bool restartRequired)
    {
        if (!restartRequired)
        {
            return "Torterel VPN установлен. Войдите в приложение — профиль VPN для этого устройства выдаётся после входа.";
        }
        return "Torterel VPN установлен. Перезагрузите Windows, затем войдите в приложение — профиль VPN для этого устройства выдаётся после входа.";
    }

    private static string GetDefaultInstallationRoot()
    {
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.1";
        return Path.Combine(programFilesX86, AppDisplayName, version);
    }

    /// <summary>
    /// Returns the default root unchanged; the wizard's path box starts with this value.
    /// </summary>
    private static string GetPreferredInstallationRoot()
    {
        return GetDefaultInstallationRoot();
    }

    /// <summary>
    /// Normalizes input to an absolute folder path without trailing separators, rejecting blank
    /// input and drive or share roots.
    /// </summary>
    private static string ValidateInstallationRoot(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new InvalidOperationException("Выберите папку установки Torterel VPN.");
        }

        // Environment variables are expanded, and relative paths resolve against the process's
        // current directory.
        var expanded = Environment.ExpandEnvironmentVariables(input.Trim());
        var fullPath = Path.GetFullPath(expanded);
        var root = Path.GetPathRoot(fullPath);
        // Example: "C:\" trims to "C:" on both sides and is rejected. "\\server\share" equals its
        // own root and is also rejected, while "C:\Apps" passes.
        if (string.IsNullOrWhiteSpace(root) || string.Equals(
            fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Нельзя установить Torterel VPN непосредственно в корень диска или сетевого ресурса.");
        }

        // Trimming makes "D:\Apps\VPN\" and "D:\Apps\VPN" the same value for later comparisons and
        // for Path.GetDirectoryName.
        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Checks the chosen root before anything is extracted. It creates the parent, rejects links
    /// and foreign non-empty folders, and proves write access with a probe file. The parent stays
    /// created even if a later check throws.
    /// </summary>
    private static void EnsureInstallationDestinationAvailable(string installationRoot)
    {
        var parent = Path.GetDirectoryName(installationRoot)
            ?? throw new InvalidOperationException("Не удалось определить выбранную папку установки.");
        Directory.CreateDirectory(parent);

        if (Directory.Exists(installationRoot))
        {
            var attributes = File.GetAttributes(installationRoot);
            // A junction or symbolic link as the root is refused, so the later folder swap acts on
            // a real directory.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Выбранная папка является ссылкой Windows. Выберите обычную папку для установки.");
            }
            // A non-empty folder is accepted only when it is the root recorded in the uninstall
            // key and still contains the main executable, that is, a reinstall over the current
            // installation.
            if (Directory.EnumerateFileSystemEntries(installationRoot).Any())
            {
                var registeredRoot = GetRegisteredInstallationRoot();
                var currentExecutable = Path.Combine(installationRoot, AppExecutableName);
                if (!PathsEqual(registeredRoot, installationRoot) || !File.Exists(currentExecutable))
                {
                    throw new InvalidOperationException("Выбранная папка уже содержит файлы. Выберите пустую папку или текущее расположение Torterel VPN.");
                }
            }
        }

        // The probe goes in the root when it exists, otherwise in the parent the staged folder
        // will be renamed into. A GUID name opened with CreateNew cannot touch an existing file.
        var probePath = Path.Combine(
            Directory.Exists(installationRoot) ? installationRoot : parent,
            ".cymetor-write-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var probe = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (UnauthorizedAccessException exception)
        {
            // Only access denial gets a friendly message; other I/O errors propagate unchanged.
            throw new InvalidOperationException("Нет прав на запись в выбранную папку. Выберите папку, доступную текущему пользователю Windows.", exception);
        }
        finally
        {
            // The probe is removed whatever happened, and a failed delete is ignored so it cannot
            // hide the original result.
            try
            {
                if (File.Exists(probePath))
                {
                    File.Delete(probePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns InstallLocation from the per-user uninstall key that RegisterUninstaller writes. It
    /// returns null when the key or value is missing or is not a string.
    /// </summary>
    private static string? GetRegisteredInstallationRoot()
    {
        const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CaldeFen";
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue("InstallLocation") as string;
    }

    /// <summary>
    /// Compares case-insensitively after full-path normalization and trailing-separator trimming. A
    /// blank first path, or any path Path.GetFullPath rejects, counts as not equal.
    /// </summary>
    private static bool PathsEqual(string? first, string second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return false;
        }
        try
        {
            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tunnel runtime files embedded as resources: resource name, file name under the runtime
    /// directory, and expected SHA-256 as hex. InstallAmneziaWgRuntime checks each file against its
    /// digest before and after copying.
    /// </summary>
    private static readonly (string Resource, string InstallName, string Sha256)[] AmneziaWgFiles =
    [
        (
            "EvsaFen.AmneziaWG.amneziawg.exe",
            "amneziawg.exe",
            "ba446f6e1a4093e43a65d6ff45f4b8c7b6485dc419327eedaa1a218549740e3a"
        ),
        (
            "EvsaFen.AmneziaWG.wintun.dll",
            "wintun.dll",
            "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce"
        )
    ];

    /// <summary>
    /// Does the file work of an install. It refuses to run while the installed executable is
    /// running from the target, extracts the embedded zip into a staging folder and checks the
    /// required files. It then installs the tunnel runtime and swaps the staging folder into the
    /// root. The extraction folder is removed in the finally, with errors ignored, and progress
    /// goes from 0 to 100.
    /// </summary>
    private static Installation InstallPayload(IProgress<InstallProgress> progress, string installationRoot)
    {
        // Staged beside the installation folder, on its volume, so that the final folder moves are renames.
        var extractionRoot = Path.Combine(Path.GetDirectoryName(installationRoot)!, "cymetor-vpn-setup-" + Guid.NewGuid().ToString("N"));
        // Both process names are checked, but only a process whose main module is the executable
        // inside this root blocks the install.
        foreach (var processName in new[] { Path.GetFileNameWithoutExtension(AppExecutableName), "MiroTia.App" })
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                using (process)
                {
                    try
                    {
                        // Reading MainModule throws Win32Exception when the process cannot be
                        // inspected.
                        var path = process.MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetFullPath(path), Path.Combine(installationRoot, AppExecutableName), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Закройте установленный Torterel VPN и повторно запустите установщик.");
                        }
                    }
                    catch (System.ComponentModel.Win32Exception exception)
                    {
                        // A process that cannot be inspected is tolerated for a folder that does
                        // not exist yet. When the root already exists, the install stops rather
                        // than replace files that process may hold.
                        if (Directory.Exists(installationRoot))
                        {
                            throw new InvalidOperationException("Не удалось проверить, запущен ли Torterel VPN. Закройте приложение и повторите установку.", exception);
                        }
                    }
                }
            }
        }
        // Created after the process check, so a refused install leaves no extraction folder
        // behind.
        Directory.CreateDirectory(extractionRoot);

        try
        {
            using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvsaFen.Payload.zip")
                ?? throw new InvalidOperationException("В установщике отсутствует пакет файлов Torterel VPN.");
            using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
            var stagingDirectory = Path.Combine(extractionRoot, "payload");
            Directory.CreateDirectory(stagingDirectory);

            // Each entry is resolved under the staging folder and rejected if it would land
            // outside it.
            for (var index = 0; index < archive.Entries.Count; index++)
            {
                var entry = archive.Entries[index];
                var destination = Path.GetFullPath(Path.Combine(stagingDirectory, entry.FullName));
                // Example: an entry "../x.exe" resolves next to "payload" and fails the prefix
                // test. The appended separator also stops a sibling such as "payload2" from
                // matching.
                if (!destination.StartsWith(Path.GetFullPath(stagingDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Пакет содержит недопустимый путь файла.");
                }

                // Zip directory entries end in a slash and only create the folder.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(destination);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    using var source = entry.Open();
                    // FileMode.Create overwrites a file written by an earlier entry with the same
                    // name.
                    using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                    source.CopyTo(target);
                }
                // Extraction covers 0–45 percent; with 10 entries the fifth reports 5 * 45 / 10 =
                // 22. Math.Max avoids division by zero, and an empty archive then fails the file
                // checks below.
                progress.Report(new InstallProgress((index + 1) * 45 / Math.Max(archive.Entries.Count, 1), "Распаковка Torterel VPN…"));
            }

            // The main executable, uninstall script, uninstaller and icon must all be in the
            // package, because shortcuts, registration and the uninstall entry point at them.
            if (!File.Exists(Path.Combine(stagingDirectory, AppExecutableName)))
            {
                throw new FileNotFoundException("В установочном пакете не найден файл CaldeFen.exe.");
            }
            if (!File.Exists(Path.Combine(stagingDirectory, "Uninstall-CaldeFen.ps1")))
            {
                throw new FileNotFoundException("В установочном пакете отсутствует модуль удаления.");
            }
            if (!File.Exists(Path.Combine(stagingDirectory, "CymetorUninstaller.exe")))
            {
                throw new FileNotFoundException("В установочном пакете отсутствует графический деинсталлятор.");
            }
            if (!File.Exists(Path.Combine(stagingDirectory, "TorterelVPN.ico")))
            {
                throw new FileNotFoundException("В установочном пакете отсутствует значок Torterel VPN.");
            }

            // The runtime goes to its own fixed directory before the app folder is replaced, so a
            // runtime failure leaves the previous installation in place.
            InstallAmneziaWgRuntime(extractionRoot, progress);
            // After this the staging directory no longer exists; the finally only removes what is
            // left of the extraction folder.
            ReplaceInstallation(stagingDirectory, installationRoot);
            progress.Report(new InstallProgress(100, "Установка завершена."));
            // RestartRequired is always false here, so the callers' restart branches do not run
            // for this result.
            return new Installation(installationRoot, Path.Combine(installationRoot, AppExecutableName), false);
        }
        finally
        {
            try
            {
                Directory.Delete(extractionRoot, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Swaps the staged folder into place. The current root is renamed to a GUID-named backup in
    /// the same parent, the staged folder is renamed to the root, and the backup is deleted only
    /// after success. On failure the backup is renamed back if the root is still free.
    /// </summary>
    private static void ReplaceInstallation(string stagingDirectory, string installationRoot)
    {
        var parent = Path.GetDirectoryName(installationRoot) ?? throw new InvalidOperationException("Не удалось определить папку установки Torterel VPN.");
        // Example: root ...\<AppDisplayName>\1.4.2 gets the backup
        // ...\<AppDisplayName>\<AppDisplayName>.backup-<32 hex digits>.
        var backupRoot = Path.Combine(parent, AppDisplayName + ".backup-" + Guid.NewGuid().ToString("N"));
        var originalMoved = false;
        try
        {
            if (Directory.Exists(installationRoot))
            {
                Directory.Move(installationRoot, backupRoot);
                // Recorded so rollback only moves a backup that this call created.
                originalMoved = true;
            }
            Directory.Move(stagingDirectory, installationRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Restore the folder instead of leaving Torterel VPN outside its installation root.
            try
            {
                // Rollback happens only if this call vacated the root and the new folder did not
                // take its place.
                if (!Directory.Exists(installationRoot) && originalMoved && Directory.Exists(backupRoot))
            {
                Directory.Move(backupRoot, installationRoot);
            }
        }
            catch (Exception restoreException)
            {
                // If the rollback rename fails too, the original error and the rollback error are
                // reported together.
                throw new AggregateException(
                    "Windows не разрешила заменить файлы Torterel VPN, и автоматически восстановить прежнюю папку тоже не удалось.",
                    exception,
                    restoreException);
            }
            // After a successful rollback, the message tells the user the previous version was
            // kept.
            throw new InvalidOperationException(
                "Windows не разрешила заменить папку установленной Torterel VPN. Закройте приложение и повторите установку. Прежняя версия сохранена.",
                exception);
        }
        catch
        {
            // Exceptions of other types get the same rollback and are rethrown unchanged.
            if (!Directory.Exists(installationRoot) && originalMoved && Directory.Exists(backupRoot))
            {
                Directory.Move(backupRoot, installationRoot);
            }
            throw;
        }

        if (originalMoved)
        {
            try
            {
                // Backup removal runs only after the swap succeeded, and a failure here does not
                // fail the install.
                DeleteInstallationDirectory(backupRoot);
            }
            catch
            {
                // Keeping an unused backup folder is safer than deleting files that a VPN process may still own.
            }
        }
    }

    /// <summary>
    /// Recursive delete that first clears attributes, such as read-only on files, that make
    /// Directory.Delete fail.
    /// </summary>
    private static void DeleteInstallationDirectory(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        // Deeper paths are longer, so sorting by length descending handles children before their
        // parents. Setting only the Directory attribute clears read-only and hidden flags.
        foreach (var subdirectory in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length))
        {
            File.SetAttributes(subdirectory, FileAttributes.Directory);
        }
        // The root itself is normalized last, then removed with everything under it.
        File.SetAttributes(directory, FileAttributes.Directory);
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Rebuilds the Start Menu folder from scratch with an app shortcut and an uninstaller
    /// shortcut, then adds or removes the desktop shortcut. Deleting the folder first drops
    /// shortcuts left from an earlier install, including ones pointing at a previous root.
    /// </summary>
    private static void CreateShortcuts(Installation installation, bool createDesktopShortcut)
    {
        var startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", StartMenuFolderName);
        if (Directory.Exists(startMenuFolder))
        {
            Directory.Delete(startMenuFolder, true);
        }
        Directory.CreateDirectory(startMenuFolder);

        // Every shortcut uses the installed icon file and the root as working directory.
        var iconPath = Path.Combine(installation.InstallationRoot, "TorterelVPN.ico");
        var appShortcut = Path.Combine(startMenuFolder, AppShortcutName);
        CreateShortcut(appShortcut, installation.ExecutablePath, null, installation.InstallationRoot, iconPath);
        var uninstaller = Path.Combine(installation.InstallationRoot, "CymetorUninstaller.exe");
        CreateShortcut(Path.Combine(startMenuFolder, UninstallShortcutName), uninstaller, null, installation.InstallationRoot, iconPath);

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var desktopShortcut = Path.Combine(desktopPath, AppShortcutName);
        if (createDesktopShortcut)
        {
            CreateShortcut(desktopShortcut, installation.ExecutablePath, null, installation.InstallationRoot, iconPath);
        }
        else if (File.Exists(desktopShortcut))
        {
            // When unchecked, an existing desktop shortcut with the same name is removed, so a
            // reinstall can turn the option off.
            File.Delete(desktopShortcut);
        }
    }

    /// <summary>
    /// Creates one .lnk through the WScript.Shell COM object, bound late by its ProgID, and
    /// releases the COM objects afterwards.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string? arguments, string workingDirectory, string iconPath)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Не удалось создать ярлыки меню «Пуск».");
        var shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Не удалось открыть средство создания ярлыков.");
        try
        {
            // The shell's CreateShortcut returns a shortcut object; properties set on it take
            // effect only when Save writes the file.
            dynamic shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [shortcutPath])!;
            shortcut.TargetPath = targetPath;
            shortcut.Arguments = arguments ?? string.Empty;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = "Torterel VPN";
            // ",0" selects the first icon in the .ico file.
            shortcut.IconLocation = iconPath + ",0";
            shortcut.Save();
            Marshal.FinalReleaseComObject(shortcut);
        }
        finally
        {
            // The shell object is released even if creating or saving the shortcut throws.
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Writes the per-user Add/Remove Programs entry and keeps an Installations subkey that lists
    /// install roots with their versions. The previous InstallLocation and DisplayVersion are read
    /// before being overwritten, so the earlier root stays tracked.
    /// </summary>
    private static void RegisterUninstaller(Installation installation)
    {
        const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CaldeFen";
        using var key = Registry.CurrentUser.CreateSubKey(keyPath, true)
            ?? throw new InvalidOperationException("Не удалось зарегистрировать удаление Torterel VPN.");
        // Read before the SetValue calls below replace them with the new install's values.
        var existingInstallationRoot = key.GetValue("InstallLocation") as string;
        var existingVersion = key.GetValue("DisplayVersion") as string;
        using (var trackedRoots = key.CreateSubKey("Installations", true)
            ?? throw new InvalidOperationException("Не удалось сохранить расположение установки Torterel VPN."))
        {
            AddTrackedInstallation(trackedRoots, existingInstallationRoot, existingVersion);
            // A per-user folder under LocalApplicationData\Programs is tracked too, when it holds
            // the executable and is neither the new root nor the root already taken from the key.
            var legacyRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                AppDisplayName);
            if (!PathsEqual(legacyRoot, installation.InstallationRoot)
                && File.Exists(Path.Combine(legacyRoot, AppExecutableName))
                && !PathsEqual(existingInstallationRoot, legacyRoot))
            {
                AddTrackedInstallation(trackedRoots, legacyRoot,
                    FileVersionInfo.GetVersionInfo(Path.Combine(legacyRoot, AppExecutableName)).ProductVersion);
            }
            AddTrackedInstallation(trackedRoots, installation.InstallationRoot,
                Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0");
        }

        var uninstallerPath = Path.Combine(installation.InstallationRoot, "CymetorUninstaller.exe");
        // When this check throws, the tracking entries above are already written but the top-level
        // values are not.
        if (!File.Exists(uninstallerPath))
        {
            throw new FileNotFoundException("Не найден графический деинсталлятор Torterel VPN.", uninstallerPath);
        }
        var iconPath = Path.Combine(installation.InstallationRoot, "TorterelVPN.ico");

        key.SetValue("DisplayName", AppDisplayName);
        key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0");
        key.SetValue("Publisher", AppDisplayName);
        key.SetValue("InstallLocation", installation.InstallationRoot);
        key.SetValue("DisplayIcon", iconPath);
        // DWORD 1 for NoModify and NoRepair leaves only the uninstall action in Windows' program
        // list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The uninstaller path is quoted because the default root contains spaces.
        key.SetValue("UninstallString", $"\"{uninstallerPath}\"");
    }

    /// <summary>
    /// Records one install root under a subkey named by hashing its path, so repeated calls for the
    /// same folder update a single entry. Blank paths, paths Path.GetFullPath rejects, and folders
    /// without the main executable are skipped.
    /// </summary>
    private static void AddTrackedInstallation(RegistryKey trackedRoots, string? path, string? version)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return;
        }
        if (!File.Exists(Path.Combine(fullPath, AppExecutableName)))
        {
            return;
        }

        var keyName = GetInstallLocationKeyName(fullPath);
        using var key = trackedRoots.CreateSubKey(keyName, true);
        if (key is null)
        {
            return;
        }
        key.SetValue("InstallLocation", fullPath);
        // An empty version leaves any stored DisplayVersion as it was.
        if (!string.IsNullOrWhiteSpace(version))
        {
            key.SetValue("DisplayVersion", version);
        }
    }

    private static string GetInstallLocationKeyName(string fullPath)
    {
        // Key names are the uppercase hex SHA-256 of the upper-cased UTF-8 path, 64 characters
        // long, so "c:\apps\vpn" and "C:\Apps\VPN" map to the same key.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())));
    }

    private static string GetAmneziaWgRuntimeDirectory()
    {
        // ProgramW6432 gives the 64-bit Program Files folder even from a 32-bit process; when it
        // is unset, the process's own Program Files folder is used instead.
        var programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine(programFiles, AppDisplayName, "AmneziaWG");
    }

    /// <summary>
    /// Places the embedded tunnel runtime files into the fixed runtime directory, skipping files
    /// whose current contents already match the expected digest. Each replacement is written to the
    /// extraction folder, hash-checked, copied over the destination, then hash-checked again.
    /// </summary>
    private static void InstallAmneziaWgRuntime(string extractionRoot, IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress(52, "Установка VPN-туннеля AmneziaWG…"));
        var runtimeDirectory = GetAmneziaWgRuntimeDirectory();
        // Neither the application folder under Program Files nor the runtime folder itself may be
        // a link; each is created if missing.
        foreach (var directory in new[] { Path.GetDirectoryName(runtimeDirectory), runtimeDirectory })
        {
            if (Directory.Exists(directory))
            {
                var attributes = File.GetAttributes(directory!);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("Папка VPN-туннеля не может быть ссылкой.");
                }
            }
            Directory.CreateDirectory(directory!);
        }

        foreach (var file in AmneziaWgFiles)
        {
            var destination = Path.Combine(runtimeDirectory, file.InstallName);
            // A file that already matches is left untouched, so a runtime file that may be in use
            // is not rewritten.
            if (File.Exists(destination) && HashMatches(destination, file.Sha256))
            {
                continue;
            }

            // The temporary copy lives in the extraction folder, which InstallPayload deletes
            // afterwards.
            var temporaryDestination = Path.Combine(extractionRoot, file.InstallName);
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(file.Resource)
                ?? throw new InvalidOperationException("В установщике отсутствует компонент VPN-туннеля AmneziaWG."))
            using (var target = new FileStream(temporaryDestination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(target);
            }

            if (!HashMatches(temporaryDestination, file.Sha256))
            {
                throw new InvalidDataException("Встроенный компонент AmneziaWG не прошёл проверку целостности.");
            }

            // An existing destination that is a link is refused rather than written through.
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Файл VPN-туннеля не может быть ссылкой.");
            }
            try
            {
                // An IOException here, such as a file held open by the running tunnel, becomes a
                // message asking the user to disconnect and retry.
                File.Copy(temporaryDestination, destination, true);
            }
            catch (IOException exception)
            {
                throw new InvalidOperationException(
                    "Не удалось обновить VPN-туннель: отключите VPN в Torterel VPN и повторите установку.",
                    exception);
            }
            // Verifying after the copy catches a destination that did not end up with the expected
            // contents.
            if (!HashMatches(destination, file.Sha256))
            {
                throw new InvalidDataException("Установленный компонент AmneziaWG не прошёл проверку целостности.");
            }
        }
        // This report is 92 on the payload scale, which shows as 80 on the wizard's bar.
        progress.Report(new InstallProgress(92, "VPN-туннель установлен. Завершение установки…"));
    }

    private static bool HashMatches(string path, string expectedSha256)
    {
        using var stream = File.OpenRead(path);
        // Compares the file's digest with the expected hex digest in constant time; digests of
        // different lengths compare as unequal.
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expectedSha256));
    }

    /// <summary>
    /// Percent is on a 0–100 payload scale that InstallAsync maps onto 0–88 of its bar.
    /// </summary>
    private sealed record InstallProgress(int Percent, string Message);
    /// <summary>
    /// Result of InstallPayload: the root, the full path of the main executable, and whether
    /// Windows must restart before launch.
    /// </summary>
    private sealed record Installation(string InstallationRoot, string ExecutablePath, bool RestartRequired);
}
