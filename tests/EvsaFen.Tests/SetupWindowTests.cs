/*
 * These tests reach private members of SetupWindow and a public helper of Program. They check
 * refusal of an install with no embedded payload, the install-folder rules, acceptance of a folder
 * recorded in the per-user uninstall key, the Browse button's folder dialog and the parsing of
 * update arguments. Static members are reached through Call and instance members through Invoke,
 * and both rethrow the invoked method's own exception. That lets Assert.Throws match
 * InvalidOperationException rather than the reflection wrapper.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvsaFen;
using Microsoft.Win32;
using Xunit;

// Mono's Windows Forms draws from one thread at a time: the classes that show windows run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaFen.Tests;

public sealed class SetupWindowTests
{
    /// <summary>
    /// The registry test writes InstallLocation under this per-user key and expects the validators
    /// to accept that folder.
    /// </summary>
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CaldeFen";

    [Fact]
    public void InstallWithoutEmbeddedPayloadShowsMissingPackageMessage()
    {
        // A fresh GUID folder ensures the path cannot exist beforehand, so the check below shows
        // that the refused install created nothing.
        var root = Path.Combine(Path.GetTempPath(), "evsafen-" + Guid.NewGuid().ToString("N"), "1.0.0");

        var exception = Assert.Throws<InvalidOperationException>(() => Call("InstallPayload", null, root));

        Assert.Equal("В установщике отсутствует пакет файлов Torterel VPN.", exception.Message);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void InstallPathRulesRefuseBlankDriveRootAndForeignFolder()
    {
        Assert.Equal("Выберите папку установки Torterel VPN.", Assert.Throws<InvalidOperationException>(() => Call("ValidateInstallationRoot", " ")).Message);
        // The drive root of the temp path, for example "/" on Linux or "C:\" on Windows.
        Assert.Contains("корень диска", Assert.Throws<InvalidOperationException>(() => Call("ValidateInstallationRoot", Path.GetPathRoot(Path.GetTempPath()))).Message);

        // A folder that already holds an unrelated file, which the destination check must refuse.
        var foreign = CreateFolderWith("notes.txt");
        Assert.Contains("уже содержит файлы", Assert.Throws<InvalidOperationException>(() => Call("EnsureInstallationDestinationAvailable", foreign)).Message);
    }

    [Fact]
    public void RegisteredInstallationFolderIsAccepted()
    {
        var installed = CreateFolderWith("CaldeFen.exe");
        // This records whether the key existed, so that only a key the test created is deleted at
        // the end.
        var existed = Registry.CurrentUser.OpenSubKey(UninstallKeyPath) is not null;
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
        {
            var previous = key.GetValue("InstallLocation");
            key.SetValue("InstallLocation", installed);
            try
            {
                // The path goes in with a trailing separator and is expected back without one.
                Assert.Equal(installed, Call("ValidateInstallationRoot", installed + Path.DirectorySeparatorChar));
                Call("EnsureInstallationDestinationAvailable", installed);
            }
            finally
            {
                if (previous is not null)
                {
                    key.SetValue("InstallLocation", previous);
                }
            }
        }
        if (!existed)
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath);
        }
    }

    // Shows the folder dialog: run under a display (xvfb-run on Linux).
    [Theory]
    [InlineData("Torterel")]
    [InlineData("")]
    public void BrowseFromBareOrBlankFolderNameOpensTheFolderDialog(string text)
    {
        using var window = new SetupWindow();
        // _installPath is private, so the TextBox is read through reflection to set the text that
        // BrowseClicked starts from.
        var installPath = (TextBox)typeof(SetupWindow).GetField("_installPath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        installPath.Text = text;
        var dialogShown = false;
        // A Windows Forms timer ticks on the UI thread while the modal dialog runs its own message
        // loop. Each tick closes every open form other than the setup window and records that a
        // dialog appeared.
        using var closer = new Timer { Interval = 200 };
        closer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != window).ToArray())
            {
                dialogShown = true;
                form.Close();
            }
        };
        closer.Start();

        // The handler does not return until the timer has closed the dialog.
        Invoke(window, "BrowseClicked", null, EventArgs.Empty);

        Assert.True(dialogShown);
        // The dialog was closed without a choice, so the text must be unchanged.
        Assert.Equal(text, installPath.Text);
    }

    /// <summary>
    /// A numeric --wait-pid gives that id, a non-numeric one gives 0, and no arguments give null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--update", "--wait-pid=4242" }, 4242)]
    [InlineData(new[] { "--update", "--wait-pid=abc" }, 0)]
    [InlineData(new string[0], null)]
    public void UpdateArgumentsSelectSilentUpdateAndProcessToWaitFor(string[] args, int? expected)
        => Assert.Equal(expected, Program.GetUpdateWaitProcessId(args));

    private static string CreateFolderWith(string fileName)
    {
        var folder = Path.Combine(Path.GetTempPath(), "evsafen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, fileName), string.Empty);
        return folder;
    }

    private static object? Call(string method, params object?[] arguments) => Invoke(null, method, arguments);

    /// <summary>
    /// A null window selects a static method, and any other value selects an instance method.
    /// </summary>
    private static object? Invoke(SetupWindow? window, string method, params object?[] arguments)
    {
        try
        {
            return typeof(SetupWindow).GetMethod(method, BindingFlags.NonPublic | (window is null ? BindingFlags.Static : BindingFlags.Instance))!.Invoke(window, arguments);
        }
        catch (TargetInvocationException exception)
        {
            throw exception.InnerException!;
        }
    }
}
