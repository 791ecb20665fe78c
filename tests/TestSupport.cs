using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MelvoTia;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenrivexSetup.Tests;

/// <summary>
/// Runs the setup window as the program does, in its own message loop, and answers its dialogs
/// through their buttons: questions from the given answers, messages with OK. Each test gets an
/// empty launcher registry key, a temp folder and no bootstrap-config.json beside the test host.
/// </summary>
public abstract class SetupTestBase : IDisposable
{
    protected const string RegistryKey = @"Software\ZenrivexLauncher";
    protected static readonly string ConfigPath =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootstrap-config.json");
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "zenrivex-test-" + Guid.NewGuid().ToString("N"));

    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    protected SetupTestBase()
    {
        ResetSettings();
        Directory.CreateDirectory(Temp);
    }

    public void Dispose()
    {
        ResetSettings();
        Directory.Delete(Temp, recursive: true);
    }

    private static void ResetSettings()
    {
        Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, throwOnMissingSubKey: false);
        File.Delete(ConfigPath);
    }

    /// <summary>Opens the window, then types path into the path box and clicks the install button.</summary>
    protected static List<string> RunSetup(string path, params bool[] answers) =>
        RunForm(form => Install(form, path), answers);

    private protected static void Install(InstallForm form, string path)
    {
        Find<SetupPathTextBox>(form).Text = path;
        form.AcceptButton.PerformClick();
    }

    /// <summary>Makes the opened window take the download path, as a setup built without the embedded archive does.</summary>
    private protected static void WithoutEmbeddedArchive(InstallForm form) =>
        typeof(InstallForm).GetField("_hasEmbeddedPayload", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(form, false);

    /// <summary>Runs the window until it closes or, once onShown has run, is idle with no dialog open.</summary>
    private protected static List<string> RunForm(Action<InstallForm> onShown, params bool[] answers)
    {
        var dialogs = new List<string>();
        OnUiThread(() =>
        {
            using var form = new InstallForm();
            var pending = new Queue<bool>(answers);
            var acted = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, __) =>
            {
                var dialog = Application.OpenForms.OfType<SetupMessageDialog>().FirstOrDefault(d => d.Visible);
                if (dialog != null)
                {
                    dialogs.Add(string.Join("\n", dialog.Controls.OfType<Label>().Select(l => l.Text)));
                    var buttons = dialog.Controls.OfType<SetupButton>().ToList();
                    var yes = buttons.Count == 1 || pending.Dequeue();
                    buttons.Single(b => buttons.Count == 1 || b.Text == (yes ? "Да" : "Нет")).PerformClick();
                }
                else if (acted && ((Control)form.AcceptButton).Enabled)
                    form.Close();
            };
            form.Shown += (_, __) =>
            {
                onShown(form);
                acted = true;
            };
            timer.Start();
            Application.Run(form);
        });
        return dialogs;
    }

    /// <summary>
    /// Runs the action on the one thread that all windows of the tests live on: under Mono, a
    /// window loop on a second thread never gets the continuations of its awaits.
    /// </summary>
    protected static void OnUiThread(Action action)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "The window did not finish in time.");
        if (error != null) throw new Exception("UI thread failed", error);
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // An exception in an event handler then leaves Application.Run instead of opening a dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            foreach (var action in work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    protected static T Find<T>(Control root) where T : Control => Descendants(root).OfType<T>().First();

    protected static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    protected static byte[] Zip(params string[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var name in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(name);
            }
        }
        return memory.ToArray();
    }

    protected static string Sha256(byte[] data) => string.Concat(
        System.Security.Cryptography.SHA256.Create().ComputeHash(data).Select(b => b.ToString("x2")));
}

/// <summary>
/// An HTTP server on 127.0.0.1: /r/X redirects to /X, /loop to itself, /launcher.zip serves
/// the archive, anything else is 404.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer(byte[] zip)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    var response = context.Response;
                    if (path.StartsWith("/r/") || path == "/loop")
                    {
                        response.StatusCode = 302;
                        response.RedirectLocation = path == "/loop" ? "/loop" : path.Substring(2);
                    }
                    else if (path == "/launcher.zip")
                        response.OutputStream.Write(zip, 0, zip.Length);
                    else
                        response.StatusCode = 404;
                    response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }) { IsBackground = true }.Start();
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
