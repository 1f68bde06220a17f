/*
 * Clicks the tool shortcuts with PATH pointing at stub programs, and checks which program and
 * arguments each one starts and how a missing program is reported. WithPath swaps PATH for one
 * action and restores it afterwards, even when the action throws.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ToolsTests
{
    private static void WithPath(string path, Action work)
    {
        string saved = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", path);
        try { work(); }
        finally { Environment.SetEnvironmentVariable("PATH", saved); }
    }

    [Fact]
    public void EachShortcutStartsItsProgramWithItsArguments()
    {
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("WINDESK_TOOL_LOG", log);
        string[] shortcuts = { "Thông tin hệ thống", "Task Manager", "Device Manager", "Disk Management", "Event Viewer", "Services", "Control Panel", "Kết nối mạng", "DxDiag", "PowerShell" };
        // The stubs directory goes first on PATH, joined with ':', so it shadows any real programs
        // of the same names.
        WithPath(Ui.RepoFile("stubs/system32") + ":" + Environment.GetEnvironmentVariable("PATH"), delegate
        {
            foreach (string shortcut in shortcuts) Ui.Click(Ui.Button(Ui.Window, shortcut));
        });
        // Starts may finish in any order, so the log is compared only once it has one line per
        // shortcut, after an ordinal sort. That sort puts "Taskmgr.exe" first because uppercase
        // letters sort before lowercase ones.
        Ui.WaitUntil(delegate { return File.ReadAllLines(log).Length == shortcuts.Length; }, 10);
        Assert.Equal(new[] { "Taskmgr.exe", "control.exe", "control.exe ncpa.cpl", "dxdiag.exe", "mmc.exe devmgmt.msc", "mmc.exe diskmgmt.msc", "mmc.exe eventvwr.msc", "mmc.exe services.msc", "msinfo32.exe", "powershell.exe" },
            File.ReadAllLines(log).Select(line => line.Trim()).OrderBy(line => line, StringComparer.Ordinal));
    }

    [Fact]
    public void MissingProgramShowsItsErrorInTheStatusBar()
    {
        WithPath("/nonexistent", delegate { Ui.Click(Ui.Button(Ui.Window, "DxDiag")); });
        // The status bar shows the start failure's message unchanged.
        Assert.Equal("Cannot find the specified file", Ui.Run(delegate { return Ui.Status(Ui.Window); }));
    }
}
