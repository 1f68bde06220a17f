/*
 * Checks how WMI-shaped XML test data becomes the main window's overview, report text and
 * checklist. It also checks how static readers such as ReadBattery, ReadWindowsActivation and
 * ReadStorageHealth interpret individual classes. Each test builds a repository from XML
 * fragments, often by filling the format constants declared beside it. It then reads the resulting
 * fields, labels or return values. Tests that swap the data on the window restore laptop.xml in a
 * finally block, so later tests see the usual machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class OverviewTests
{
    [Fact]
    public void StartFillsOverviewAndDetailsFromWmi()
    {
        // This test starts and later disposes a window of its own on laptop.xml.
        Form window = Ui.StartWindow(Ui.TestData("laptop.xml"));
        Assert.StartsWith("Cập nhật lúc", Ui.Field<string>(window, "lastReading"));
        Assert.Equal("LENOVO ThinkPad T480", Ui.Run(delegate { return Ui.Field<Label>(window, "deviceName").Text; }));
        Assert.Equal("Microsoft Windows 10 Pro  ·  Serial: PF1ABC23", Ui.Run(delegate { return Ui.Field<Label>(window, "deviceDetails").Text; }));
        List<string> cardText = Ui.Run(delegate { return Ui.All(Ui.Field<TableLayoutPanel>(window, "overviewCards")).Select(control => control.Text).ToList(); });
        Assert.Contains("Intel(R) Core(TM) i7-8650U CPU @ 1.90GHz", cardText);
        // The generation card joins the generation, core count and thread count with CRLF line
        // breaks.
        Assert.Contains("Đời 8 (2017–2018)\r\n4 nhân\r\n8 luồng", cardText);
        // Each badge pairs its text with a number, compared here in order as "text:number".
        Assert.Equal(new[] { "Pin: 85%:1", "Ổ cứng: Cảnh báo:2", "Driver: 1 lỗi:3", "Windows: Bản quyền:1" },
            Ui.Field<List<KeyValuePair<string, int>>>(window, "lastBadges").Select(badge => badge.Key + ":" + badge.Value));
        string battery = Ui.Run(delegate { return Ui.Field<Label>(window, "batteryText").Text; });
        // The test data has no current charge or time estimate, so both show the unread text,
        // while wear and cycle count still come through.
        Assert.Contains("Pin hiện tại: chưa đọc được  ·  Còn khoảng: chưa có ước tính", battery);
        Assert.Contains("Độ chai: 15%\r\nChu kỳ sạc: 312", battery);
        Assert.Equal("Phát hiện 1 thiết bị có lỗi:\r\n- Synaptics Fingerprint Sensor (mã lỗi 28)", Ui.Run(delegate { return Ui.Field<Label>(window, "driverLabel").Text; }));
        Assert.Contains("Tình trạng: Cảnh báo · Hao mòn: 12% · Nhiệt độ: 41 °C · Đã chạy: 9,000 giờ", Ui.Run(delegate { return Ui.Field<Label>(window, "storageHealthText").Text; }));
        string report = Ui.Field<string>(window, "report");
        Assert.Contains("SAMSUNG MZVLB512HAJQ · C: · 500 GB", report);
        Assert.Contains("Intel(R) UHD Graphics 620\r\nVRAM riêng: chưa đọc được", report);
        // Only the resolution is taken from the primary screen the tests run on.
        Assert.Contains("Thông số màn hình\r\nMàn hình 1 (chính)\r\nĐộ phân giải: " + Screen.PrimaryScreen.Bounds.Width + " × " + Screen.PrimaryScreen.Bounds.Height + " · Tần số quét: 60 Hz", report);
        Assert.Contains("Mạng\r\nIntel(R) Ethernet I219-V\r\n10.0.0.5", report);
        // The tabs switch pages: the test page holds the driver scan.
        Button scan = Ui.Button(window, "Quét lại Driver");
        // The driver scan button already exists but stays hidden until "Test phần cứng" is
        // clicked.
        Assert.False(Ui.Run(delegate { return scan.Visible; }));
        Ui.Click(Ui.Button(window, "Test phần cứng"));
        Assert.True(Ui.Run(delegate { return scan.Visible; }));
        Ui.Run(delegate { window.Dispose(); });
    }

    [Fact]
    public void CopyPutsTheReportOnTheClipboard()
    {
        Form window = Ui.Window;
        Ui.Click(Ui.Button(window, "Sao chép"));
        Assert.Equal("Đã sao chép thông tin máy.", Ui.Run(delegate { return Ui.Status(window); }));
        // The clipboard must hold exactly the report field's text.
        Assert.Equal(Ui.Field<string>(window, "report"), Ui.Run(delegate { return Clipboard.GetText(); }));
    }

    [Fact]
    public void ChecklistItemCyclesThroughItsStates()
    {
        Form window = Ui.Window;
        Button item = Ui.Button(window, "Loa:");
        // Three clicks walk the item through Đạt and Lỗi back to Chưa test, which also leaves it
        // as it was for later tests. The checklist dictionary is keyed by the name without the
        // colon.
        foreach (string state in new[] { "Đạt", "Lỗi", "Chưa test" })
        {
            Ui.Click(item);
            Assert.Equal("Loa: " + state, Ui.Run(delegate { return item.Text; }));
            Assert.Equal(state, Ui.Field<Dictionary<string, string>>(window, "testChecklist")["Loa"]);
        }
    }

    [Fact]
    public void SecondClickStopsCpuStress()
    {
        Form window = Ui.Window;
        Button stress = Ui.Button(window, "Stress Test CPU");
        Ui.Click(stress);
        // While running, the button offers to stop. The second click stops the run early, and the
        // wait gives the work time to wind down before the label returns.
        Assert.StartsWith("Dừng Stress (30s)", Ui.Run(delegate { return stress.Text; }));
        Ui.Click(stress);
        Ui.WaitUntil(delegate { return stress.Text == "Stress Test CPU (30s)"; }, 5);
        // Stopping early reports the same completion status as a full run.
        Assert.Equal("Đã hoàn tất Stress Test CPU.", Ui.Run(delegate { return Ui.Status(window); }));
    }

    [Theory]
    [InlineData("Intel(R) Core(TM) Ultra 7 155H", "Core Ultra Đời 1 (2024)")]
    [InlineData("Intel(R) Core(TM) i7-10510U CPU @ 1.80GHz", "Đời 10 (2019–2020)")]
    [InlineData("Intel(R) Core(TM) i5-3320M CPU @ 2.60GHz", "Đời 3")]
    [InlineData("Intel(R) Core(TM) 5 120U", "Core Series 1 (2024)")]
    [InlineData("AMD Ryzen AI 9 HX 370 w/ Radeon 890M", "Ryzen AI 300 (2024–2025)")]
    [InlineData("AMD Ryzen 7 PRO 5850U with Radeon Graphics", "Ryzen 5000 (2021)")]
    [InlineData("Intel(R) Celeron(R) N4020 CPU @ 1.10GHz", "")]
    public void CpuGenerationNames(string name, string generation)
    {
        // CpuGenerationYear is static and is reached by name, with the CPU string as its only
        // argument.
        Assert.Equal(generation, Ui.Call(typeof(WinDesk), "CpuGenerationYear", name));
    }

    /// <summary>
    /// Describes one 16 GB module of 17179869184 bytes, and {0} takes the form factor that the rows
    /// vary.
    /// </summary>
    private const string Module = "<Win32_PhysicalMemory><Capacity type=\"uint64\">17179869184</Capacity><SMBIOSMemoryType type=\"uint32\">26</SMBIOSMemoryType><FormFactor type=\"uint16\">{0}</FormFactor></Win32_PhysicalMemory>";
    /// <summary>
    /// {0}, {1} and {2} take the slot count, MaxCapacity and MaxCapacityEx from the row's comma
    /// list. The third row shows the maxima are read as kilobytes: 67108864 KB is 64 GB, and less
    /// the 16 GB installed that gives +48 GB. In the fourth row, 16777216 KB equals the 16 GB
    /// already in the only slot, so the maximum has been reached.
    /// </summary>
    private const string Slots = "<Win32_PhysicalMemoryArray><Use type=\"uint16\">3</Use><MemoryDevices type=\"uint16\">{0}</MemoryDevices><MaxCapacity type=\"uint32\">{1}</MaxCapacity><MaxCapacityEx type=\"uint64\">{2}</MaxCapacityEx></Win32_PhysicalMemoryArray>";

    [Theory]
    [InlineData("Dell Inc.", "Latitude 5510", "12", "2,0,0", "Có thể nâng cấp tối đa 32 GB DDR4 (Dell)", "Service Tag: R90XYZ")]
    [InlineData("HP", "EliteBook 840", "21", "1,0,67108864", "RAM hàn theo BIOS · Không thấy khe nâng cấp", "Serial: R90XYZ")]
    [InlineData("HP", "EliteBook 840", "12", "2,0,67108864", "Còn trống 1 khe\r\nCó thể nâng cấp tối đa 64 GB (thêm +48 GB)", "Serial: R90XYZ")]
    [InlineData("HP", "EliteBook 840", "12", "1,16777216,0", "Còn trống 0 khe\r\nĐã đạt mức tối đa 16 GB (BIOS)", "Serial: R90XYZ")]
    [InlineData("HP", "EliteBook 840", "12", "2,2147483648,0", "Còn trống 1 khe\r\nNâng cấp RAM: chưa xác định theo BIOS", "Serial: R90XYZ")]
    public void RamUpgradeAndSerialFollowTheFirmware(string brand, string model, string formFactor, string slots, string upgrade, string serial)
    {
        Form window = Ui.Window;
        try
        {
            Ui.Refresh(window, Ui.Repository("<Win32_ComputerSystem><Manufacturer>" + brand + "</Manufacturer><Model>" + model + "</Model></Win32_ComputerSystem>"
                + string.Format(Module, formFactor) + string.Format(Slots, slots.Split(','))
                // A placeholder in the BIOS falls back to the product's number.
                + "<Win32_BIOS><SerialNumber>To be filled by O.E.M.</SerialNumber></Win32_BIOS><Win32_ComputerSystemProduct><IdentifyingNumber>R90XYZ</IdentifyingNumber></Win32_ComputerSystemProduct>"));
            Assert.Contains(upgrade, Ui.Field<string>(window, "report"));
            Assert.EndsWith(serial, Ui.Run(delegate { return Ui.Field<Label>(window, "deviceDetails").Text; }));
        }
        finally
        {
            // Puts the usual data back on the window even when an assertion fails.
            Ui.Refresh(window, Ui.TestData("laptop.xml"));
        }
    }

    /// <summary>
    /// {0} is the instance name that ties the three classes of one pack together. {1} to {4} are
    /// the designed capacity, Capabilities, full-charge capacity and cycle count.
    /// </summary>
    private const string Pack = "<BatteryStaticData><InstanceName>{0}</InstanceName><Active type=\"boolean\">true</Active><DesignedCapacity type=\"uint32\">{1}</DesignedCapacity><Capabilities type=\"uint32\">{2}</Capabilities></BatteryStaticData>"
        + "<BatteryFullChargedCapacity><InstanceName>{0}</InstanceName><FullChargedCapacity type=\"uint32\">{3}</FullChargedCapacity></BatteryFullChargedCapacity><BatteryCycleCount><InstanceName>{0}</InstanceName><CycleCount type=\"uint32\">{4}</CycleCount></BatteryCycleCount>";

    /// <summary>
    /// With the Capabilities value of the first two rows the capacities are not printed. Even so,
    /// one such pack's ratio gives health 80/100 = 80% and wear 20%, while two such packs give no
    /// health but list both cycle counts. With Capabilities 0 the packs are summed: design 40000 +
    /// 20000 = 60000 mWh, full 30000 + 15000 = 45000 mWh, so health is 45000 / 60000 = 75% and wear
    /// 25%. The last row's full capacity and cycle count both read as unavailable.
    /// </summary>
    [Theory]
    [InlineData(new[] { "A,100,1073741824,80,5" }, 80, "Dung lượng thiết kế: chưa đọc được\r\nSạc đầy hiện tại: chưa đọc được\r\nĐộ chai: 20%\r\nChu kỳ sạc: 5")]
    [InlineData(new[] { "A,100,1073741824,80,5", "B,100,1073741824,90,7" }, null, "Độ chai: chưa đọc được\r\nChu kỳ sạc: 5 / 7")]
    [InlineData(new[] { "A,40000,0,30000,1", "B,20000,0,15000,2" }, 75, "Dung lượng thiết kế: 60,000 mWh\r\nSạc đầy hiện tại: 45,000 mWh\r\nĐộ chai: 25%")]
    [InlineData(new[] { "A,50000,0,4294967295,4294967295" }, null, "Sạc đầy hiện tại: chưa đọc được\r\nĐộ chai: chưa đọc được\r\nChu kỳ sạc: chưa đọc được")]
    public void BatteryHealthFromThePacks(string[] packs, int? health, string text)
    {
        Ui.UseRepository(Ui.Repository("", string.Concat(packs.Select(pack => string.Format(Pack, pack.Split(','))))));
        // ReadBattery is static, and Health and Text are read from the object it returns.
        object battery = Ui.Call(typeof(WinDesk), "ReadBattery");
        Assert.Equal(health, Ui.Field<int?>(battery, "Health"));
        Assert.Contains(text, Ui.Field<string>(battery, "Text"));
    }

    /// <summary>
    /// {0} marks whether the product is an add-on, and {1} is its LicenseStatus.
    /// </summary>
    private const string License = "<SoftwareLicensingProduct><ApplicationID>55c92734-d682-4d71-983e-d6ec3f16059f</ApplicationID><PartialProductKey>3V66T</PartialProductKey><LicenseIsAddon type=\"boolean\">{0}</LicenseIsAddon><LicenseStatus type=\"uint32\">{1}</LicenseStatus></SoftwareLicensingProduct>";

    /// <summary>
    /// In the second row the add-on's status 1 does not count, and the other product's status 5
    /// gives not activated. With no products the result is undetermined rather than not activated.
    /// </summary>
    [Theory]
    [InlineData("false,1", "Đã kích hoạt")]
    [InlineData("true,1|false,5", "Chưa kích hoạt")]
    [InlineData("", "Kích hoạt: chưa xác định")]
    public void ActivationFromTheLicensingService(string products, string activation)
    {
        Ui.UseRepository(Ui.Repository(string.Concat(products.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(product => string.Format(License, product.Split(','))))));
        Assert.Equal(activation, Ui.Call(typeof(WinDesk), "ReadWindowsActivation"));
    }

    /// <summary>
    /// {0} is the disk's index, used both as DeviceId and in the name "Disk n", and {1} is its
    /// HealthStatus.
    /// </summary>
    private const string Disk = "<MSFT_PhysicalDisk><DeviceId>{0}</DeviceId><FriendlyName>Disk {0}</FriendlyName><HealthStatus type=\"uint16\">{1}</HealthStatus></MSFT_PhysicalDisk>";

    /// <summary>
    /// As the rows show, status 0 alone gives level 1, and adding a status-2 disk raises the level
    /// to 3. An unrecognised status 5 gives level 0, with the same summary as having no disks at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("0", 1, "Ổ cứng: Tốt")]
    [InlineData("0|2", 3, "Ổ cứng: Sắp hỏng")]
    [InlineData("5", 0, "Ổ cứng: Chưa rõ")]
    [InlineData("", 0, "Ổ cứng: Chưa rõ")]
    public void StorageHealthLevelIsTheWorstDisk(string statuses, int level, string summary)
    {
        string[] disks = statuses.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        Ui.UseRepository(Ui.Repository("", "", string.Concat(disks.Select((status, index) => string.Format(Disk, index, status)))));
        HardwareTester.StorageHealthInfo health = HardwareTester.ReadStorageHealth();
        Assert.Equal(level, health.Level);
        Assert.Equal(summary, health.Summary);
        // Each disk contributes one "Disk " to the details, so splitting on it yields one more
        // piece than there are disks.
        Assert.Equal(disks.Length, health.Details.Split(new[] { "Disk " }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void DriverScanListsOnlyDevicesWithAnErrorCode()
    {
        Form window = Ui.Window;
        Label result = Ui.Field<Label>(window, "driverLabel");
        // The touchpad's error code 0 keeps it out of the list, and only the camera's 43 is
        // reported.
        Ui.UseRepository(Ui.Repository("<Win32_PnPEntity><Name>Touchpad</Name><ConfigManagerErrorCode type=\"uint32\">0</ConfigManagerErrorCode></Win32_PnPEntity>"
            + "<Win32_PnPEntity><Name>Camera</Name><ConfigManagerErrorCode type=\"uint32\">43</ConfigManagerErrorCode></Win32_PnPEntity>"));
        Ui.Click(Ui.Button(window, "Quét lại Driver"));
        Ui.WaitUntil(delegate { return result.Text == "Phát hiện 1 thiết bị có lỗi:\r\n- Camera (mã lỗi 43)"; });
        // A rescan with no devices must replace the earlier list with the clean message.
        Ui.UseRepository(Ui.Repository(""));
        Ui.Click(Ui.Button(window, "Quét lại Driver"));
        Ui.WaitUntil(delegate { return result.Text == "✓ Không phát hiện lỗi driver (Device Manager sạch)."; });
    }
}
