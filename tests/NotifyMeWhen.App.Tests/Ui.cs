namespace NotifyMeWhen.App.Tests;

/// <summary>
/// One UI thread for the whole test run, with its own message loop as the app has: Mono's
/// WinForms keeps one X connection, so every window lives on this thread. Errors its handlers
/// throw are collected in <see cref="Errors"/>.
/// </summary>
internal static class Ui
{
    public static readonly List<Exception> Errors = new();
    private static readonly Lazy<Control> Marshal = new(Start);

    private static Control Start()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => { lock (Errors) Errors.Add(e.Exception); };
            // As Program.Main does before its first window.
            typeof(frmMain).Assembly.GetType("NotifyMeWhen.ApplicationConfiguration")!.GetMethod("Initialize")!.Invoke(null, null);
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread and waits for it.</summary>
    public static T Invoke<T>(Func<T> action) => (T)Marshal.Value.Invoke(action);

    public static void Invoke(Action action) => Marshal.Value.Invoke(action);

    /// <summary>Checks <paramref name="condition"/> on the UI thread every 100 ms until it holds or the time is up.</summary>
    public static bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (Invoke(condition)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public static List<Exception> TakeErrors()
    {
        lock (Errors)
        {
            var taken = Errors.ToList();
            Errors.Clear();
            return taken;
        }
    }
}
