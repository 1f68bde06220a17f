using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

// Readings that RefreshOverview takes beside its own WMI pass.
internal static class HardwareDetails
{
    internal sealed class ScreenDetails
    {
        public string Name;
        public string Resolution;
        public string Refresh;
        public string Description;
    }

    // CPU, memory and system-drive use in percent, in that order. These come from quick local
    // counters so the meters fill before the WMI pass; each is null when it can't be read.
    public static Nullable<int>[] ReadUsage()
    {
        Nullable<int>[] usage = new Nullable<int>[3];
        try
        {
            using (PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                // The first sample of a rate counter is always 0; the second covers the pause.
                counter.NextValue();
                System.Threading.Thread.Sleep(500);
                usage[0] = Percent(counter.NextValue(), 100);
            }
        }
        catch (Exception) { }
        try
        {
            Microsoft.VisualBasic.Devices.ComputerInfo memory = new Microsoft.VisualBasic.Devices.ComputerInfo();
            usage[1] = Percent(memory.TotalPhysicalMemory - memory.AvailablePhysicalMemory, memory.TotalPhysicalMemory);
        }
        catch (Exception) { }
        try
        {
            DriveInfo drive = new DriveInfo(Environment.GetEnvironmentVariable("SystemDrive") + "\\");
            usage[2] = Percent(drive.TotalSize - drive.TotalFreeSpace, drive.TotalSize);
        }
        catch (Exception) { }
        return usage;
    }

    private static Nullable<int> Percent(double used, double total)
    {
        return total <= 0 ? null : (Nullable<int>)Math.Max(0, Math.Min(100, (int)Math.Round(100 * used / total)));
    }

    // Adapter name (DriverDesc) → dedicated VRAM in bytes. WMI's AdapterRAM stops at 4 GiB, so
    // the display class keys of the registry are read instead.
    public static Dictionary<string, ulong> ReadVideoMemory()
    {
        Dictionary<string, ulong> memory = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        using (RegistryKey display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
        {
            if (display == null) return memory;
            foreach (string name in display.GetSubKeyNames())
            {
                try
                {
                    using (RegistryKey adapter = display.OpenSubKey(name))
                    {
                        string description = adapter == null ? null : adapter.GetValue("DriverDesc") as string;
                        object size = adapter == null ? null : adapter.GetValue("HardwareInformation.qwMemorySize");
                        byte[] bytes = size as byte[];
                        // The size is a QWORD, or on some drivers its eight bytes as binary.
                        ulong vram = bytes != null && bytes.Length >= 8 ? BitConverter.ToUInt64(bytes, 0) : (size is long ? (ulong)(long)size : 0);
                        if (!String.IsNullOrWhiteSpace(description) && vram > 0) memory[description.Trim()] = vram;
                    }
                }
                // Windows denies the "Properties" subkey to non-administrators.
                catch (System.Security.SecurityException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return memory;
    }

    // One entry per screen. Windows Forms gives the resolution; the refresh rate and the panel
    // size come from WMI, taken in the order WMI lists adapters and active monitors.
    public static List<ScreenDetails> ReadScreens()
    {
        List<uint> rates = WinDesk.Read("SELECT CurrentRefreshRate FROM Win32_VideoController", delegate(ManagementObject row) { return row["CurrentRefreshRate"] == null ? 0u : Convert.ToUInt32(row["CurrentRefreshRate"]); })
            .Where(delegate(uint rate) { return rate > 1; }).ToList();
        // Sizes are in centimetres; 0 means the monitor doesn't report them.
        List<double> inches = WinDesk.Read("SELECT Active,MaxHorizontalImageSize,MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams", delegate(ManagementObject row)
        {
            double width = Convert.ToDouble(row["MaxHorizontalImageSize"]);
            double height = Convert.ToDouble(row["MaxVerticalImageSize"]);
            return Convert.ToBoolean(row["Active"]) ? Math.Sqrt(width * width + height * height) / 2.54 : -1;
        }, @"root\wmi").Where(delegate(double size) { return size >= 0; }).ToList();

        List<ScreenDetails> screens = new List<ScreenDetails>();
        Screen[] all = Screen.AllScreens;
        for (int index = 0; index < all.Length; index++)
        {
            Screen screen = all[index];
            string resolution = screen.Bounds.Width + " × " + screen.Bounds.Height;
            string refresh = index < rates.Count ? rates[index] + " Hz" : "chưa đọc được";
            string size = index < inches.Count && inches[index] > 0 ? inches[index].ToString("0.#") + " inch" : "chưa đọc được";
            screens.Add(new ScreenDetails
            {
                Name = "Màn hình " + (index + 1) + (screen.Primary ? " (chính)" : ""),
                Resolution = resolution,
                Refresh = refresh,
                Description = "Độ phân giải: " + resolution + " · Tần số quét: " + refresh + "\r\nKích thước: " + size + " · Vùng làm việc: " + screen.WorkingArea.Width + " × " + screen.WorkingArea.Height
            });
        }
        return screens;
    }
}
