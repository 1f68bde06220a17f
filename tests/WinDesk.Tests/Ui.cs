using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One Windows Forms thread for every test, set up as Main sets it up, with a message loop.
internal static class Ui
{
    private static readonly Form host;
    private static readonly Lazy<Form> window = new Lazy<Form>(delegate { return StartWindow(TestData("laptop.xml")); });
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static Ui()
    {
        // The expected texts are written with invariant number formats.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Form created = null;
        ManualResetEvent ready = new ManualResetEvent(false);
        Thread thread = new Thread(delegate()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            created = new Form();
            IntPtr handle = created.Handle;
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
        host = created;
    }

    // The window that the tests share, refreshed from the test laptop.
    public static Form Window { get { return window.Value; } }

    public static T Run<T>(Func<T> work) { return (T)host.Invoke(work); }

    public static void Run(Action work) { host.Invoke(work); }

    // For work that opens a modal box and so doesn't return until it is closed.
    public static void Post(Action work) { host.BeginInvoke(work); }

    public static void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!Run(condition))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }

    // WinDesk as Main creates it, shown, with its Shown refresh finished.
    public static Form StartWindow(string repository)
    {
        UseRepository(repository);
        Form window = Run(delegate { Form form = (Form)Activator.CreateInstance(typeof(WinDesk), true); form.Show(); return form; });
        WaitUntil(delegate { return Field<string>(window, "lastReading") != "" || Status(window).StartsWith("Làm mới thất bại"); });
        return window;
    }

    // Runs the refresh again over another repository and waits for it.
    public static void Refresh(Form window, string repository)
    {
        UseRepository(repository);
        Task pass = Run(delegate { return (Task)Call(window, "RefreshOverview"); });
        pass.Wait(30000);
    }

    public static void UseRepository(string repository)
    {
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
        Environment.SetEnvironmentVariable("SystemDrive", "C:");
    }

    // A repository of the given instances, one string per namespace.
    public static string Repository(string cimv2, string wmi = "", string storage = "")
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<repository><namespace name=\"root\\cimv2\">" + cimv2 + "</namespace><namespace name=\"root\\wmi\">" + wmi
            + "</namespace><namespace name=\"root\\Microsoft\\Windows\\Storage\">" + storage + "</namespace></repository>");
        return file;
    }

    // A new empty folder that Mono takes as the Desktop.
    public static string NewDesktop()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", folder);
        return folder;
    }

    public static string TestData(string name)
    {
        // The output folder, not xunit's shadow copy of the assembly.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }

    public static string RepoFile(string relative)
    {
        return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../..", relative));
    }

    public static string Status(Form window)
    {
        return Field<Label>(window, "status").Text;
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, Any).GetValue(owner);
    }

    public static object Call(object owner, string name, params object[] arguments)
    {
        Type type = owner as Type ?? owner.GetType();
        return type.GetMethod(name, Any).Invoke(owner is Type ? null : owner, arguments);
    }

    // The controls under root, depth first.
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    public static Button Button(Form window, string text)
    {
        return Run(delegate { return All(window).OfType<Button>().First(button => button.Text.StartsWith(text)); });
    }

    // Raises Click as a user's click does, also on pages that aren't showing.
    public static void Click(Control control)
    {
        Run(delegate { Call(control, "OnClick", EventArgs.Empty); });
    }

    // The forms that a button opened, newest last.
    public static Form OpenedForm(Func<Form, bool> match)
    {
        Form found = null;
        WaitUntil(delegate { found = Application.OpenForms.Cast<Form>().LastOrDefault(match); return found != null; }, 10);
        return found;
    }
}
