/*
 * Keeps one running copy per session: the first copy takes a named mutex, starts the controller
 * and listens on a named pipe, while a later copy writes its arguments to that pipe and shuts
 * down. Startup-task and protocol activations are first turned into extra arguments, so both paths
 * carry the same kind of argument list.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Windows.ApplicationModel.Activation;

namespace SessionsPro.App;

/// <summary>
/// One copy of the app owns the tray and the windows. A second copy hands its arguments to the first one
/// over a pipe and exits.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Built from the user's SID, which is null when it cannot be read, and the session id, so the
    /// client and the server compute the same name.
    /// </summary>
    private static readonly string PipeName = SessionsPro.Core.SingleInstance.PipeName(CurrentUserSid(), CurrentSessionId());

    private Mutex? _mutex;
    private AppController? _controller;

    /// <summary>
    /// The command-line arguments, plus what the package was activated with: "--background" when started
    /// by the startup task, or the URI of a protocol activation.
    /// </summary>
    private static string[] ActivationArguments(string[] args)
    {
        try
        {
            switch (global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs())
            {
                case IStartupTaskActivatedEventArgs:
                    // For example, an empty command line from the startup task becomes
                    // ["--background"].
                    return args.Append("--background").ToArray();
                case IProtocolActivatedEventArgs protocol:
                    return args.Append(protocol.Uri.AbsoluteUri).ToArray();
            }
        }
        catch (Exception)
        {
        }

        // Any failure reading the activation leaves the command-line arguments unchanged.
        return args;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var args = ActivationArguments(e.Args);
        // Created already owned; firstInstance is false when a copy in this session holds the
        // name, and that sends this copy down the forwarding path.
        _mutex = new Mutex(true, @"Local\SessionsProForCodex.SingleInstance", out var firstInstance);
        if (!firstInstance)
        {
            ForwardToFirstInstance(args);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("unhandled: " + ex.Exception);
            // Marking it handled logs the error and keeps the app running instead of ending it.
            ex.Handled = true;
        };

        _controller = new AppController();
        _controller.Start(args);
        _ = ListenForActivationsAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private static string? CurrentUserSid()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static int CurrentSessionId()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.SessionId;
    }

    private static void ForwardToFirstInstance(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to three seconds; a timeout throws and is only logged, so the second copy
            // still exits.
            pipe.Connect(3000);
            // The first copy may bring its window to the front.
            if (Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcessId) && serverProcessId != 0)
                Native.AllowSetForegroundWindow((int)serverProcessId);
            using var writer = new StreamWriter(pipe);
            // One argument per line, and an empty list sends "--show". Disposing the writer
            // flushes it and closes the pipe, which is what ends the listener's ReadToEndAsync.
            writer.Write(string.Join("\n", args.Length == 0 ? new[] { "--show" } : args));
        }
        catch (Exception ex)
        {
            Log.Write("forward to first instance failed: " + ex.Message);
        }
    }

    private async Task ListenForActivationsAsync()
    {
        while (true)
        {
            try
            {
                // A fresh single-instance server for each connection, since each one is read to
                // the end and disposed.
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                var args = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // Runs on the UI thread, flagged as a second launch so the window is shown even
                // when "--background" is among the arguments.
                Dispatcher.Invoke(() => _controller?.HandleArguments(args, true));
            }
            catch (Exception ex)
            {
                Log.Write("activation pipe: " + ex.Message);
                // The pause keeps a repeating failure from spinning the loop.
                await Task.Delay(1000);
            }
        }
    }
}
