/*
 * Drives the uninstall window through its accept and cancel buttons, with the static
 * `UninstallWindow.RunScriptAsync` hook replaced so that no script really runs. Each test sets the
 * hook before showing the window. It then checks what the hook was given and what the window
 * reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using CymetorUninstaller;
using Xunit;

namespace EvsaFen.Tests;

// Shows real windows: run under a display (xvfb-run on Linux).
public sealed class UninstallWindowTests
{
    [Fact]
    public void ConfirmedUninstallStartsTheInstallationsScriptAndReportsSuccess()
    {
        var started = new List<string>();
        // The hook only records the script path it is given and completes at once. The recorded
        // list is the only evidence of what accepting would have run.
        UninstallWindow.RunScriptAsync = (script, _) => { started.Add(script); return Task.CompletedTask; };
        using var window = Show();

        window.AcceptButton.PerformClick();

        // The expected script lies in the test assembly's base directory, so the window must
        // resolve the script next to the running program.
        Assert.Equal([Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall-CaldeFen.ps1")], started);
        Assert.Equal("Torterel VPN удалён с этого компьютера.", window.StatusText);
    }

    [Fact]
    public void DeclinedUninstallRunsNothing()
    {
        var started = false;
        UninstallWindow.RunScriptAsync = (_, _) => { started = true; return Task.CompletedTask; };
        using var window = Show();

        window.CancelButton.PerformClick();

        Assert.False(started);
        Assert.False(window.Visible);
    }

    [Fact]
    public void FailingScriptShowsItsError()
    {
        // The hook throws straight away instead of returning a faulted task. The window still
        // catches it and shows the exception message after its own prefix.
        UninstallWindow.RunScriptAsync = (_, _) => throw new InvalidOperationException("Не удалось удалить папки: C:\\Torterel.");
        using var window = Show();

        window.AcceptButton.PerformClick();

        Assert.Equal("Удаление не завершилось: Не удалось удалить папки: C:\\Torterel.", window.StatusText);
        // After a failure the accept button's caption changes to "Повторить", so the same button
        // is used to try again.
        Assert.Equal("Повторить", ((Button)window.AcceptButton).Text);
    }

    /// <summary>
    /// Returns the window already shown. Each test disposes it through its `using` declaration.
    /// </summary>
    private static UninstallWindow Show()
    {
        var window = new UninstallWindow();
        window.Show();
        return window;
    }
}
