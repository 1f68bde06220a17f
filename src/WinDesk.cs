/*
 * Windows Forms dashboard that reads hardware, operating system, battery, screen and storage
 * facts, shows them on four switchable pages, runs hands-on hardware tests and exports a test
 * report. RefreshOverview runs on the UI thread and moves the blocking WMI work into Task.Run. It
 * then writes the returned anonymous object into labels, card grids, health badges and the last*
 * snapshot fields, which BuildReportData reads later, so exports reflect the most recent
 * successful refresh. Read wraps the WMI queries made here and swallows management, access and COM
 * failures, so missing data turns into empty strings and placeholder text rather than exceptions.
 * Custom painted controls draw the backdrop, rounded cards, meters, icons and battery ring.
 * UpdateApp compares a SHA-256 hash of the running executable with a published checksum before it
 * downloads a replacement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;

internal sealed class WinDesk : Form
{
    /// <summary>
    /// Shared palette; the internal colors can also be used by other types in the assembly, while
    /// the private ones stay inside this form.
    /// </summary>
    private static readonly Color CanvasColor = Color.FromArgb(15, 17, 26);
    internal static readonly Color SurfaceColor = Color.FromArgb(28, 31, 44);
    internal static readonly Color ControlColor = Color.FromArgb(42, 46, 62);
    private static readonly Color TextColor = Color.FromArgb(245, 246, 252);
    internal static readonly Color SecondaryTextColor = Color.FromArgb(186, 193, 214);
    internal static readonly Color AccentColor = Color.FromArgb(89, 64, 194);
    /// <summary>
    /// Base address for both update requests in DownloadUpdate; the checksum path and the
    /// executable path are appended to it.
    /// </summary>
    private const string Origin = "https://laptop.pelvanix.example";
    /// <summary>
    /// Shown in the title bar, in the up-to-date message and in report data; update detection does
    /// not compare it and relies only on file hashes.
    /// </summary>
    private const string AppVersion = "3.2.0";
    /// <summary>
    /// Plain-text dump assembled at the end of a successful refresh; it stays null until then,
    /// which is why the Copy button starts disabled.
    /// </summary>
    private string report;
    private TextBox testerNameBox;
    private TextBox conditionNoteBox;
    private Label driverLabel;
    /// <summary>
    /// Non-null only while a stress run is active, so ToggleCpuStress uses it as its running flag;
    /// the Disposed handler also cancels and clears it.
    /// </summary>
    private System.Threading.CancellationTokenSource stressCts;
    protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x02000000; return p; } }

    private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(18, 5, 0, 0) };
    /// <summary>
    /// Detail-page card grid; ArrangeHardwareCards changes its column count on resize and
    /// RenderHardwareCards replaces all its children on every refresh.
    /// </summary>
    private readonly TableLayoutPanel cards = new SmoothGrid { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
    private readonly Button refresh = new Button { Text = "Làm mới", AutoSize = true };
    private readonly Button update = new Button { Text = "Cập nhật app", AutoSize = true };
    private readonly Button copy = new Button { Text = "Sao chép", AutoSize = true, Enabled = false };
    private readonly AppFonts appFonts = new AppFonts();
    private readonly ToolTip detailsTip = new ToolTip { InitialDelay = 400, AutoPopDelay = 12000, ShowAlways = true };
    /// <summary>
    /// Overview-page card grid, filled by the same renderer as the detail grid but in compact mode
    /// with per-title summary lines.
    /// </summary>
    private readonly TableLayoutPanel overviewCards = new SmoothGrid { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
    private readonly Label overviewStatus = new Label { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(5, 0, 5, 0), AutoEllipsis = true };
    /// <summary>
    /// The three metric arrays below share one index: 0 is CPU, 1 is RAM, 2 is the system drive,
    /// matching the titles in CreateMetrics and the order of the usage and Metrics arrays in
    /// RefreshOverview.
    /// </summary>
    private readonly Label[] metricSpecs = new Label[3];
    private readonly Label[] metricNotes = new Label[3];
    private readonly Label osFacts = new Label { Dock = DockStyle.Right, Width = 245, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
    private readonly Label[] metricValues = new Label[3];
    private readonly MetricMeter[] metricBars = new MetricMeter[3];
    private readonly Label deviceName = new Label { Dock = DockStyle.Top, Height = 28, AutoEllipsis = true };
    private readonly Label deviceDetails = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
    private readonly Label batteryText = new Label { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 4, 6) };
    private readonly BatteryRing batteryRing = new BatteryRing { Dock = DockStyle.Left, Width = 132 };
    private readonly Panel screenCards = new SmoothPanel { Dock = DockStyle.Top, AutoSize = true };
    /// <summary>
    /// Empty until the first successful refresh; afterwards it holds the timestamp text reused in
    /// the status bar during later refreshes and after a failed one.
    /// </summary>
    private string lastReading = "";
    /// <summary>
    /// Placeholder until ApplyDriverResult runs; the value ends up in exported reports through
    /// BuildReportData.
    /// </summary>
    private string driverSummary = "Đang quét lỗi driver…";
    private readonly FlowLayoutPanel healthBadges = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 2, 0, 8), BackColor = Color.Transparent };
    private readonly Label storageHealthText = new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(920, 0), ForeColor = TextColor, BackColor = Color.Transparent, Padding = new Padding(14, 10, 14, 10), Text = "Đang đọc sức khỏe ổ cứng…" };
    /// <summary>
    /// Level 0 placeholder so BuildReportData and the badges have a non-null value before the first
    /// refresh replaces it.
    /// </summary>
    private HardwareTester.StorageHealthInfo lastStorage = new HardwareTester.StorageHealthInfo { Summary = "Ổ cứng: Đang đọc", Details = "Đang đọc sức khỏe ổ cứng…", Level = 0 };
    /// <summary>
    /// Snapshot strings copied into report exports; they are set only after a refresh completes
    /// without an exception, so they stay empty if every refresh fails.
    /// </summary>
    private string lastSerial = "";
    private string lastCpu = "";
    private string lastRam = "";
    private string lastGpu = "";
    private string lastScreen = "";
    private string lastBattery = "";
    /// <summary>
    /// Label and severity level pairs from the last RenderHealthBadges call; the method assigns a
    /// new list each time instead of mutating this one.
    /// </summary>
    private List<KeyValuePair<string, int>> lastBadges = new List<KeyValuePair<string, int>>();
    /// <summary>
    /// Manual test results keyed by the checklist item; each value cycles through untested, pass
    /// and fail strings via the buttons built in CreateTestPage, and the keys also form the button
    /// captions.
    /// </summary>
    private readonly Dictionary<string, string> testChecklist = new Dictionary<string, string>
    {
        { "Màn hình", "Chưa test" },
        { "Bàn phím", "Chưa test" },
        { "Loa", "Chưa test" },
        { "Mic & Webcam", "Chưa test" },
        { "Cổng kết nối & Wi-Fi", "Chưa test" },
        { "Ngoại hình", "Chưa test" }
    };

    /// <summary>
    /// Windows Forms and the clipboard calls used by the Copy buttons need the UI thread in a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Passing true makes controls default to GDI+ text rendering; this must run before the
        // first window is created, which is why it precedes constructing the form.
        Application.SetCompatibleTextRenderingDefault(true);
        Application.Run(new WinDesk());
    }

    /// <summary>
    /// Builds the whole control tree up front: header, four pages, navigation strip and status bar;
    /// real data only arrives when Shown triggers the first RefreshOverview.
    /// </summary>
    private WinDesk()
    {
        DoubleBuffered = true;
        Text = "Tổng quan hệ thống · " + AppVersion;
        Font = appFonts.Create();
        // Releases what the control tree does not own: the tooltip, the form font created by
        // AppFonts, an active stress run and any speaker tone, then the font helper itself, after
        // the font it created.
        Disposed += delegate { detailsTip.Dispose(); Font.Dispose(); if (stressCts != null) { stressCts.Cancel(); stressCts.Dispose(); stressCts = null; } HardwareTester.StopSpeakerTone(); appFonts.Dispose(); };
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1260, 760);
        MinimumSize = new Size(860, 540);
        BackColor = CanvasColor;
        ForeColor = TextColor;
        status.ForeColor = SecondaryTextColor;
        status.BackColor = SurfaceColor;

        Panel header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 102,
            BackColor = Color.Transparent
        };
        Panel title = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 17, 0, 0) };
        title.Controls.Add(new Label { Text = "PelvaNix.example by Lê Minh Hòa", Dock = DockStyle.Top, Height = 22, ForeColor = SecondaryTextColor });
        title.Controls.Add(new Label { Text = "Tổng quan hệ thống", Dock = DockStyle.Top, Height = 42, ForeColor = Color.White, Font = new Font(Font.FontFamily, 24f, FontStyle.Bold) });
        FlowLayoutPanel actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 320,
            Padding = new Padding(0, 23, 20, 0),
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft
        };
        // With right-to-left flow the first control added sits rightmost, so from left to right
        // the header reads Refresh, Copy, Update.
        actions.Controls.AddRange(new Control[] { update, copy, refresh });
        foreach (Button button in actions.Controls)
        {
            button.Height = 32;
            // Only the update button gets the accent background; the other header buttons use the
            // neutral control color.
            StyleButton(button, button == update ? AccentColor : ControlColor);
        }
        header.Controls.Add(title);
        header.Controls.Add(actions);

        // Both grids start as two equal 50% columns; ArrangeHardwareCards rebuilds these styles
        // whenever the column count actually changes.
        foreach (TableLayoutPanel grid in new[] { cards, overviewCards })
        {
            for (int index = 0; index < 2; index++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            }
        }

        // AddShortcut resolves each executable against the system directory, so console snap-ins
        // and control panel applets are passed as arguments to their host programs.
        FlowLayoutPanel shortcuts = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        AddShortcut(shortcuts, "Thông tin hệ thống", "msinfo32.exe");
        AddShortcut(shortcuts, "Task Manager", "Taskmgr.exe");
        AddShortcut(shortcuts, "Device Manager", "mmc.exe", "devmgmt.msc");
        AddShortcut(shortcuts, "Disk Management", "mmc.exe", "diskmgmt.msc");
        AddShortcut(shortcuts, "Event Viewer", "mmc.exe", "eventvwr.msc");
        AddShortcut(shortcuts, "Services", "mmc.exe", "services.msc");
        AddShortcut(shortcuts, "Control Panel", "control.exe");
        AddShortcut(shortcuts, "Kết nối mạng", "control.exe", "ncpa.cpl");
        AddShortcut(shortcuts, "DxDiag", "dxdiag.exe");
        AddShortcut(shortcuts, "PowerShell", @"WindowsPowerShell\v1.0\powershell.exe");

        // Top-docked children stack in reverse order of addition, the last one added taking the
        // top edge, so this page reads metrics, device strip, health badges, heading, cards and
        // status line from top to bottom.
        SmoothPanel overview = new SmoothPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 12, 14, 14) };
        overviewStatus.ForeColor = SecondaryTextColor;
        overview.Controls.Add(overviewStatus);
        overview.Controls.Add(overviewCards);
        overview.Controls.Add(Heading("Thông số phần cứng"));
        // Reflow the columns only when the content width crosses a layout boundary.
        overview.SizeChanged += delegate { ArrangeHardwareCards(overviewCards, overview.ClientSize.Width >= 960 ? 4 : 2); };
        overview.Controls.Add(healthBadges);
        overview.Controls.Add(CreateDeviceStrip());
        overview.Controls.Add(CreateMetrics());

        // Same reverse docking order: top to bottom this page shows the hardware heading and
        // cards, then screens, battery and finally storage health.
        SmoothPanel content = new SmoothPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 12, 14, 14) };
        MetricCard storageHealthCard = new MetricCard(SurfaceColor, SurfaceColor)
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(4, 4, 4, 4)
        };
        storageHealthCard.Controls.Add(storageHealthText);
        content.Controls.Add(storageHealthCard);
        content.Controls.Add(Heading("Sức khỏe ổ cứng (SSD / SMART)"));
        MetricCard batteryCard = new MetricCard(SurfaceColor, SurfaceColor)
        {
            Dock = DockStyle.Top,
            Height = 180,
            Padding = new Padding(12, 12, 12, 12)
        };
        batteryText.ForeColor = TextColor;
        batteryText.BackColor = Color.Transparent;
        batteryText.Text = "Đang đọc thông tin pin…";
        batteryCard.Controls.Add(batteryText);
        // The ring is added after the Fill label, so docking gives the ring its left strip first
        // and the label fills what remains.
        batteryCard.Controls.Add(batteryRing);
        content.Controls.Add(batteryCard);
        content.Controls.Add(Heading("Pin"));
        screenCards.Controls.Add(new Label { Text = "Đang đọc thông tin màn hình…", Dock = DockStyle.Top, Height = 35 });
        content.Controls.Add(screenCards);
        content.Controls.Add(Heading("Thông số màn hình"));
        content.Controls.Add(cards);
        content.Controls.Add(Heading("Thông số phần cứng"));
        // Four cards across once the content is at least 960 px wide.
        content.SizeChanged += delegate { ArrangeHardwareCards(cards, content.ClientSize.Width >= 960 ? 4 : 2); };

        // CreateTestPage also assigns testerNameBox, conditionNoteBox and driverLabel, so it must
        // run before anything reads those fields.
        Panel test = CreateTestPage();

        SmoothPanel tools = new SmoothPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 12, 14, 14), Visible = false };
        tools.Controls.Add(shortcuts);
        tools.Controls.Add(Heading("Mở nhanh công cụ"));

        Panel navigation = new Panel { Dock = DockStyle.Left, Width = 182, Padding = new Padding(12, 32, 12, 0), BackColor = SurfaceColor };
        // Tab order here must match the pages array below, because selectTab pairs tabs and pages
        // by index.
        Button[] tabs = new[]
        {
            NavigationButton("Tổng quan", "\uE80F"),
            NavigationButton("Chi tiết máy", "\uE950"),
            NavigationButton("Test phần cứng", "\uE9D9"),
            NavigationButton("Công cụ Windows", "\uE8B7")
        };
        Panel[] pages = new[] { overview, content, test, tools };
        DashboardBackdrop workspace = new DashboardBackdrop { Dock = DockStyle.Fill };
        // Shows only the selected page and highlights its tab; layout is suspended so hiding and
        // showing the pages causes a single relayout of the workspace.
        Action<int> selectTab = delegate(int selected)
        {
            workspace.SuspendLayout();
            for (int index = 0; index < tabs.Length; index++)
            {
                pages[index].Visible = index == selected;
                tabs[index].BackColor = index == selected ? AccentColor : navigation.BackColor;
            }
            workspace.ResumeLayout(true);
        };
        // Tabs are added in reverse so that, with Top docking, tab 0 ends up topmost; selected is
        // copied each iteration so every handler captures its own index rather than the loop
        // variable.
        for (int index = tabs.Length - 1; index >= 0; index--)
        {
            int selected = index;
            tabs[index].Click += delegate { selectTab(selected); };
            navigation.Controls.Add(tabs[index]);
        }
        // Selecting tab 0 makes the overview visible and hides the others regardless of their
        // initial Visible values.
        selectTab(0);
        // Transparent backgrounds let the gradient drawn by DashboardBackdrop show through the
        // pages, header and card grids.
        foreach (Control control in new Control[] { overview, content, test, tools, header, title, actions, overviewCards, cards, screenCards }) control.BackColor = Color.Transparent;

        // The four pages all dock Fill in the area below the header, which is added last and
        // therefore docked first; only one page is visible at a time.
        workspace.Controls.Add(tools);
        workspace.Controls.Add(test);
        workspace.Controls.Add(content);
        workspace.Controls.Add(overview);
        workspace.Controls.Add(header);
        // The status bar is added last, so it is docked first and spans the full width at the
        // bottom, below both the navigation strip and the workspace.
        Controls.Add(workspace);
        Controls.Add(navigation);
        Controls.Add(status);

        // The first refresh starts once the window has been shown, so the form paints before the
        // slow WMI queries run.
        Shown += async delegate { await RefreshOverview(); };
        refresh.Click += async delegate { await RefreshOverview(); };
        update.Click += async delegate { await UpdateApp(); };
        // The Copy button is enabled only after report is assigned; any clipboard failure, such as
        // the clipboard being held elsewhere, is shown in the status bar instead of escaping the
        // handler.
        copy.Click += delegate
        {
            try
            {
                Clipboard.SetText(report);
                status.Text = "Đã sao chép thông tin máy.";
            }
            catch (Exception error)
            {
                status.Text = error.Message;
            }
        };
    }

    /// <summary>
    /// Builds the test page: direct hardware test buttons, the driver scan card, the clickable
    /// checklist, tester name and condition inputs, and the three report export buttons.
    /// </summary>
    private Panel CreateTestPage()
    {
        SmoothPanel panel = new SmoothPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 12, 14, 14), Visible = false };

        FlowLayoutPanel checklist = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 8) };
        // Each iteration captures its own key and button in the click handler; the handlers run
        // later and write back into testChecklist by key.
        foreach (string key in testChecklist.Keys.ToList())
        {
            Button btn = new Button { Text = key + ": Chưa test", AutoSize = true, Height = 38, Padding = new Padding(12, 0, 12, 0) };
            StyleButton(btn, ControlColor);
            btn.Click += delegate
            {
                string current = testChecklist[key];
                // Clicks cycle untested, pass, fail, then untested again; any value other than the
                // untested and pass strings also goes back to untested.
                string state = current == "Chưa test" ? "Đạt" : (current == "Đạt" ? "Lỗi" : "Chưa test");
                testChecklist[key] = state;
                btn.Text = key + ": " + state;
                // The button color follows the new state through HardwareTester.StateColor, so the
                // checklist shows results at a glance.
                btn.BackColor = HardwareTester.StateColor(state);
            };
            checklist.Controls.Add(btn);
        }

        MetricCard nameCard = new MetricCard(SurfaceColor, SurfaceColor)
        {
            Dock = DockStyle.Top,
            Height = 96,
            Padding = new Padding(14, 12, 14, 12)
        };
        // Captions sit in a fixed 24 px first row and the two text boxes fill the second row,
        // split 35% for the tester name and 65% for the condition note.
        TableLayoutPanel nameLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Color.Transparent };
        nameLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        nameLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        nameLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        nameLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        nameLayout.Controls.Add(new Label { Text = "Nhân viên test:", Dock = DockStyle.Fill, ForeColor = SecondaryTextColor, BackColor = Color.Transparent }, 0, 0);
        nameLayout.Controls.Add(new Label { Text = "Ghi chú ngoại hình (trầy, cấn, đẹp 99%…):", Dock = DockStyle.Fill, ForeColor = SecondaryTextColor, BackColor = Color.Transparent }, 1, 0);
        testerNameBox = new TextBox { Dock = DockStyle.Fill, BackColor = ControlColor, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 12, 0) };
        conditionNoteBox = new TextBox { Dock = DockStyle.Fill, BackColor = ControlColor, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 0, 0) };
        nameLayout.Controls.Add(testerNameBox, 0, 1);
        nameLayout.Controls.Add(conditionNoteBox, 1, 1);
        nameCard.Controls.Add(nameLayout);

        FlowLayoutPanel exportButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 10, 0, 14) };
        Button copyImageBtn = new Button { Text = "Copy ảnh phiếu (dán Zalo)", AutoSize = true, Height = 38, Padding = new Padding(14, 0, 14, 0) };
        StyleButton(copyImageBtn, AccentColor);
        // All three export handlers build a fresh report snapshot from BuildReportData at click
        // time and route failures to the status bar.
        copyImageBtn.Click += delegate
        {
            try
            {
                HardwareTester.CopyReportImageToClipboard(BuildReportData());
                status.Text = "Đã copy ảnh phiếu test! Bấm Ctrl+V vào Zalo để gửi khách.";
                MessageBox.Show(this, "Đã copy ảnh phiếu kiểm định vào Clipboard!\r\nMở Zalo bấm Ctrl + V để gửi thẳng cho khách.", "PelvaNix.example", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                status.Text = "Không copy được ảnh phiếu. " + error.Message;
            }
        };

        Button savePngBtn = new Button { Text = "Lưu ảnh PNG (Desktop)", AutoSize = true, Height = 38, Padding = new Padding(12, 0, 12, 0) };
        StyleButton(savePngBtn, ControlColor);
        savePngBtn.Click += delegate
        {
            try
            {
                // SaveReportPng returns the written path, which is then opened with the shell's
                // default handler for that file type.
                string fileName = HardwareTester.SaveReportPng(BuildReportData());
                status.Text = "Đã lưu ảnh phiếu: " + Path.GetFileName(fileName);
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                status.Text = "Không lưu được ảnh phiếu. " + error.Message;
            }
        };

        Button exportHtmlBtn = new Button { Text = "Xuất HTML / In PDF", AutoSize = true, Height = 38, Padding = new Padding(12, 0, 12, 0) };
        StyleButton(exportHtmlBtn, ControlColor);
        exportHtmlBtn.Click += delegate
        {
            try
            {
                // The exported HTML is opened through the shell, so printing to PDF happens in
                // whatever program the system associates with the file.
                string fileName = HardwareTester.ExportReportHtml(BuildReportData());
                status.Text = "Đã xuất phiếu HTML: " + Path.GetFileName(fileName);
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                status.Text = "Không xuất được phiếu HTML. " + error.Message;
            }
        };

        exportButtons.Controls.AddRange(new Control[] { copyImageBtn, savePngBtn, exportHtmlBtn });

        MetricCard driverCard = new MetricCard(SurfaceColor, SurfaceColor)
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(14, 12, 14, 12)
        };
        driverLabel = new Label
        {
            Text = "Đang quét Device Manager…",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(920, 0),
            ForeColor = SecondaryTextColor,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 2)
        };
        Button scanBtn = new Button { Text = "Quét lại Driver", AutoSize = true, Height = 34 };
        StyleButton(scanBtn, ControlColor);
        // The button stays disabled while CheckDriverIssues runs on a pool thread; the await
        // resumes on the UI thread, so ApplyDriverResult can update driverLabel directly.
        scanBtn.Click += async delegate
        {
            scanBtn.Enabled = false;
            driverLabel.ForeColor = SecondaryTextColor;
            driverLabel.Text = "Đang quét Device Manager…";
            List<string> issues = await Task.Run(HardwareTester.CheckDriverIssues);
            ApplyDriverResult(issues);
            scanBtn.Enabled = true;
        };

        FlowLayoutPanel driverButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent };
        driverButtons.Controls.Add(scanBtn);
        driverCard.Controls.Add(driverLabel);
        driverCard.Controls.Add(driverButtons);

        FlowLayoutPanel testButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 8) };

        // Local helper that adds a tool button whose action is wrapped so an exception appears as
        // text in the status bar instead of escaping the click handler.
        Action<string, Color, Action> AddTestTool = delegate(string label, Color color, Action action)
        {
            Button button = new Button { Text = label, AutoSize = true, Height = 36, Padding = new Padding(10, 0, 10, 0) };
            StyleButton(button, color);
            button.Click += delegate
            {
                try
                {
                    action();
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                }
            };
            testButtons.Controls.Add(button);
        };

        // Screen and input tests
        AddTestTool("Test màn hình (7 màu)", AccentColor, delegate { HardwareTester.ShowScreenTest(this); });
        AddTestTool("Test bàn phím", AccentColor, delegate { HardwareTester.ShowKeyboardTest(this, Font); });
        AddTestTool("Test cảm ứng / Touchpad", AccentColor, delegate { HardwareTester.ShowTouchTest(this); });

        // Sounds
        AddTestTool("Loa Trái", ControlColor, delegate { HardwareTester.PlaySpeakerTone(-1); status.Text = "Đang phát âm thanh Loa Trái…"; });
        AddTestTool("Loa Phải", ControlColor, delegate { HardwareTester.PlaySpeakerTone(1); status.Text = "Đang phát âm thanh Loa Phải…"; });
        AddTestTool("Cả 2 loa", ControlColor, delegate { HardwareTester.PlaySpeakerTone(0); status.Text = "Đang phát âm thanh cả 2 loa…"; });

        // Camera and microphone
        AddTestTool("Mở Camera", ControlColor, delegate { Process.Start(new ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true }); });
        AddTestTool("Kiểm tra Mic / Âm thanh", ControlColor, delegate { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }); });

        // The stress button is wired separately because its async handler toggles between starting
        // and stopping a run.
        Button stressBtn = new Button { Text = "Stress Test CPU (30s)", AutoSize = true, Height = 36, Padding = new Padding(10, 0, 10, 0) };
        StyleButton(stressBtn, Color.FromArgb(166, 98, 22));
        stressBtn.Click += async delegate { await ToggleCpuStress(stressBtn); };
        testButtons.Controls.Add(stressBtn);

        panel.Controls.Add(exportButtons);
        panel.Controls.Add(nameCard);
        panel.Controls.Add(checklist);
        panel.Controls.Add(Heading("Checklist & Xuất phiếu kiểm định (bấm từng mục để đổi Đạt / Lỗi)"));
        panel.Controls.Add(driverCard);
        panel.Controls.Add(Heading("Kiểm tra lỗi Driver"));
        panel.Controls.Add(testButtons);
        panel.Controls.Add(Heading("Công cụ test phần cứng trực tiếp"));

        return panel;
    }

    /// <summary>
    /// Runs a 30-second load on every logical processor; a click while a run is active only cancels
    /// it, and the first invocation's finally block then stops the workers and restores the button.
    /// </summary>
    private async Task ToggleCpuStress(Button stressBtn)
    {
        if (stressCts != null)
        {
            stressCts.Cancel();
            return;
        }

        stressCts = new System.Threading.CancellationTokenSource();
        System.Threading.CancellationToken token = stressCts.Token;
        stressBtn.BackColor = Color.FromArgb(180, 44, 54);

        // One busy worker per logical processor, at least one, so all cores are loaded.
        int workers = Math.Max(1, Environment.ProcessorCount);
        List<Task> tasks = new List<Task>();
        for (int i = 0; i < workers; i++)
        {
            // Each worker keeps a core busy with floating-point arithmetic until the shared token
            // is cancelled; the token passed to Task.Run only keeps a worker from starting if
            // cancellation already happened.
            tasks.Add(Task.Run(delegate
            {
                double x = 1.0001;
                while (!token.IsCancellationRequested)
                {
                    x = Math.Sqrt(x * 1.000001 + 1);
                    if (x > 1e9) x = 1.0001;
                }
            }, token));
        }

        try
        {
            // Counts down from 30 with one-second delays; cancelling the token makes Task.Delay
            // throw TaskCanceledException, which ends the loop through the empty catch.
            for (int sec = 30; sec > 0; sec--)
            {
                // Stops early when the run was cancelled or the form was closed, so no closed
                // control is updated.
                if (token.IsCancellationRequested || IsDisposed) break;
                stressBtn.Text = "Dừng Stress (" + sec.ToString() + "s)";
                status.Text = "Đang chạy Stress Test CPU (" + workers.ToString() + " luồng) — lắng nghe tiếng quạt & độ ổn định… còn " + sec.ToString() + "s";
                await Task.Delay(1000, token);
            }
        }
        catch (TaskCanceledException) { }
        finally
        {
            // Null check because the Disposed handler may already have cancelled, disposed and
            // cleared stressCts.
            if (stressCts != null)
            {
                stressCts.Cancel();
                stressCts.Dispose();
                stressCts = null;
            }
            // Waits for all workers to exit before restoring the button; exceptions from the
            // tasks, including those cancelled before they started, are ignored.
            try { await Task.WhenAll(tasks); } catch { }
            // The form may have closed during the run, in which case its controls are not touched.
            if (!IsDisposed)
            {
                stressBtn.Text = "Stress Test CPU (30s)";
                stressBtn.BackColor = Color.FromArgb(166, 98, 22);
                status.Text = "Đã hoàn tất Stress Test CPU.";
            }
        }
    }

    /// <summary>
    /// Stores the driver result text for reports and, when the label exists, shows it in green for
    /// no issues or orange for a list of issues; a null list counts as no issues.
    /// </summary>
    private void ApplyDriverResult(List<string> issues)
    {
        if (issues == null || issues.Count == 0)
        {
            driverSummary = "Không phát hiện lỗi driver (Device Manager sạch).";
            if (driverLabel != null)
            {
                driverLabel.ForeColor = Color.FromArgb(110, 231, 160);
                driverLabel.Text = "✓ " + driverSummary;
            }
        }
        else
        {
            // Example: issues A and B give the count 2 followed by two lines, each starting with a
            // dash, one per device.
            driverSummary = "Phát hiện " + issues.Count.ToString() + " thiết bị có lỗi:\r\n- " + string.Join("\r\n- ", issues);
            if (driverLabel != null)
            {
                driverLabel.ForeColor = Color.FromArgb(255, 168, 120);
                driverLabel.Text = driverSummary;
            }
        }
    }

    /// <summary>
    /// Builds the coloured status chips on the overview from battery health, storage summary,
    /// driver error count and activation text, and stores the list for report exports.
    /// </summary>
    private void RenderHealthBadges(Nullable<int> batteryHealth, HardwareTester.StorageHealthInfo storage, int driverErrorCount, string activation)
    {
        List<KeyValuePair<string, int>> badges = new List<KeyValuePair<string, int>>();
        if (batteryHealth.HasValue)
        {
            // Level 1 for 85% and above, 2 for 70 to 84%, 3 below 70%; for example 78% gives level
            // 2, and an unknown health gives level 0 below.
            int lvl = batteryHealth.Value >= 85 ? 1 : (batteryHealth.Value >= 70 ? 2 : 3);
            badges.Add(new KeyValuePair<string, int>("Pin: " + batteryHealth.Value.ToString() + "%", lvl));
        }
        else
        {
            badges.Add(new KeyValuePair<string, int>("Pin: Không có / Chưa rõ", 0));
        }

        // Storage supplies its own summary text and level from HardwareTester.ReadStorageHealth.
        badges.Add(new KeyValuePair<string, int>(storage.Summary, storage.Level));

        if (driverErrorCount == 0)
        {
            badges.Add(new KeyValuePair<string, int>("Driver: Sạch", 1));
        }
        else
        {
            badges.Add(new KeyValuePair<string, int>("Driver: " + driverErrorCount.ToString() + " lỗi", 3));
        }

        // Activation counts as licensed only when the text contains the activated phrase returned
        // by ReadWindowsActivation; the not-activated and unknown texts do not contain it, so they
        // get level 2.
        bool activated = !string.IsNullOrWhiteSpace(activation) && activation.IndexOf("Đã kích hoạt", StringComparison.OrdinalIgnoreCase) >= 0;
        badges.Add(new KeyValuePair<string, int>(activated ? "Windows: Bản quyền" : "Windows: Kiểm tra lại", activated ? 1 : 2));

        this.lastBadges = badges;

        this.healthBadges.SuspendLayout();
        // Old chips are disposed with their fonts, so a refresh frees the handles it replaces.
        foreach (Control old in this.healthBadges.Controls.Cast<Control>().ToArray())
        {
            Font oldFont = old.Font;
            old.Dispose();
            oldFont.Dispose();
        }
        this.healthBadges.Controls.Clear();
        foreach (KeyValuePair<string, int> b in badges)
        {
            Color bg = HardwareTester.BadgeColor(b.Value);
            // Each chip gets its own bold font, which the disposal loop above frees on the next
            // render.
            Label chip = new Label
            {
                Text = "  " + b.Key + "  ",
                AutoSize = true,
                Height = 28,
                Padding = new Padding(8, 5, 8, 5),
                Margin = new Padding(0, 0, 8, 4),
                BackColor = bg,
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold)
            };
            this.healthBadges.Controls.Add(chip);
        }
        this.healthBadges.ResumeLayout(true);
    }

    /// <summary>
    /// Snapshots the last refresh values and the current contents of the tester and condition boxes
    /// into one object for the image, PNG and HTML exports.
    /// </summary>
    private HardwareTester.ReportCardData BuildReportData()
    {
        return new HardwareTester.ReportCardData
        {
            AppVersion = AppVersion,
            MachineModel = deviceName.Text,
            Serial = lastSerial,
            Cpu = lastCpu,
            Ram = lastRam,
            Gpu = lastGpu,
            Screen = lastScreen,
            Battery = lastBattery,
            StorageHealth = lastStorage != null ? lastStorage.Details : "",
            DriverSummary = driverSummary,
            TesterName = testerNameBox != null ? testerNameBox.Text : "",
            ConditionNote = conditionNoteBox != null ? conditionNoteBox.Text : "",
            FullReportText = report,
            Checklist = this.testChecklist.ToList(),
            Badges = this.lastBadges
        };
    }

    /// <summary>
    /// Returns the text before the first carriage return, or the whole string when there is none;
    /// for example "A\r\nB" gives "A".
    /// </summary>
    private static string FirstLine(string text)
    {
        int endLine = text.IndexOf('\r');
        return endLine < 0 ? text : text.Substring(0, endLine);
    }

    /// <summary>
    /// Creates a navigation tab with an icon label overlaid on the left padding; the 36 px left
    /// padding leaves room for the glyph placed at x 10.
    /// </summary>
    private Button NavigationButton(string text, string glyph)
    {
        Button button = new Button
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 48,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(36, 0, 0, 0)
        };
        StyleButton(button, SurfaceColor);
        Label icon = new Label
        {
            Text = glyph,
            Font = new Font("Segoe MDL2 Assets", 14f),
            ForeColor = TextColor,
            BackColor = Color.Transparent,
            Bounds = new Rectangle(10, 14, 23, 22)
        };
        // The icon label would otherwise swallow clicks on its area, so it forwards them to the
        // button.
        icon.Click += delegate { button.PerformClick(); };
        button.Controls.Add(icon);
        return button;
    }

    /// <summary>
    /// Builds the device strip and styles the shared deviceName, deviceDetails and osFacts labels;
    /// the machine name is a placeholder until a refresh supplies the model name.
    /// </summary>
    private Control CreateDeviceStrip()
    {
        MetricCard strip = new MetricCard(SurfaceColor, ControlColor)
        {
            Dock = DockStyle.Top,
            Height = 82,
            Padding = new Padding(15, 13, 15, 12)
        };

        Label icon = new Label
        {
            Text = "\uE7F4",
            Font = new Font("Segoe MDL2 Assets", 27f),
            Width = 58,
            Dock = DockStyle.Left,
            ForeColor = Color.FromArgb(162, 160, 255),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft
        };
        Panel text = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        deviceName.Text = Environment.MachineName;
        deviceName.Font = new Font(Font.FontFamily, 15f, FontStyle.Bold);
        deviceName.ForeColor = TextColor;
        deviceName.BackColor = Color.Transparent;
        deviceDetails.Text = "Đang đọc thông tin máy…";
        deviceDetails.ForeColor = SecondaryTextColor;
        deviceDetails.BackColor = Color.Transparent;
        text.Controls.Add(deviceDetails);
        text.Controls.Add(deviceName);
        osFacts.ForeColor = SecondaryTextColor;
        osFacts.BackColor = Color.Transparent;

        // Docking order leaves the icon on the far left and osFacts on the right, with the name
        // and details filling the space between.
        strip.Controls.Add(text);
        strip.Controls.Add(osFacts);
        strip.Controls.Add(icon);
        return strip;
    }

    // A shortfall between cards and columns otherwise creates an invisible
    // row. Keep row geometry derived from the card positions.
    private static void ArrangeHardwareCards(TableLayoutPanel cards, int columns)
    {
        // With an unchanged column count only the row heights are recomputed, since a width change
        // can still alter text wrapping.
        if (cards.ColumnCount == columns)
        {
            FitHardwareRows(cards);
            return;
        }

        cards.SuspendLayout();
        try
        {
            cards.ColumnCount = columns;
            cards.ColumnStyles.Clear();
            for (int column = 0; column < columns; column++)
            {
                // Columns share the width equally; with 4 columns each gets 25%.
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }
            for (int index = 0; index < cards.Controls.Count; index++)
            {
                // Cards are repositioned in reading order; with 4 columns, card 5 goes to column 1
                // of row 1.
                cards.SetCellPosition(cards.Controls[index], new TableLayoutPanelCellPosition(index % columns, index / columns));
            }
        }
        finally
        {
            cards.ResumeLayout();
        }
        // Row heights depend on the new column width, so they are recomputed after the columns are
        // rebuilt.
        FitHardwareRows(cards);
    }

    /// <summary>
    /// Builds the three gradient metric cards (CPU, RAM, system drive), each with a title, spec
    /// text, large percentage, meter and note, storing the labels and meters in the shared arrays.
    /// </summary>
    private Control CreateMetrics()
    {
        TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 1, Height = 180 };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        string[] titles = new[] { "CPU", "RAM", "Ổ hệ thống" };
        Color[][] colors = new[] { new[] { Color.FromArgb(115, 49, 198), Color.FromArgb(66, 30, 147) }, new[] { Color.FromArgb(42, 89, 205), Color.FromArgb(23, 50, 153) }, new[] { Color.FromArgb(178, 56, 80), Color.FromArgb(129, 40, 62) } };
        for (int i = 0; i < titles.Length; i++)
        {
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / titles.Length));
            MetricCard card = new MetricCard(colors[i][0], colors[i][1])
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 15, 18, 17),
                Margin = new Padding(0, 0, 10, 13)
            };
            Panel text = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            Panel value = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 8, 3, 0) };
            metricSpecs[i] = new Label { Text = "Đang đọc…", Dock = DockStyle.Fill, ForeColor = Color.White, BackColor = Color.Transparent, AutoEllipsis = true };
            value.Controls.Add(metricSpecs[i]);
            value.Controls.Add(new Label { Text = titles[i], Dock = DockStyle.Top, Height = 30, ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) });
            Panel percent = new Panel { Dock = DockStyle.Right, Width = 107, BackColor = Color.Transparent };
            metricValues[i] = new Label { Text = "—", Dock = DockStyle.Top, Height = 60, ForeColor = Color.White, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleRight, Font = new Font(Font.FontFamily, 28f, FontStyle.Bold) };
            percent.Controls.Add(metricValues[i]);
            text.Controls.Add(value);
            text.Controls.Add(percent);
            // Casting the index picks the Cpu, Ram and Drive glyphs, relying on the order of the
            // first three HardwareGlyph members.
            text.Controls.Add(new HardwareIcon((HardwareGlyph)i, Color.White) { Dock = DockStyle.Left, Width = 53 });
            // The meter stays hidden until ShowUsage receives a known value.
            metricBars[i] = new MetricMeter { Dock = DockStyle.Bottom, Height = 15, Visible = false };
            metricNotes[i] = new Label { Dock = DockStyle.Bottom, Height = 48, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, BackColor = Color.Transparent };
            // The notes label is added last, so it docks first at the very bottom, the meter sits
            // above it and the text panel fills the rest.
            card.Controls.Add(text);
            card.Controls.Add(metricBars[i]);
            card.Controls.Add(metricNotes[i]);
            table.Controls.Add(card, i, 0);
        }
        return table;
    }

    /// <summary>
    /// Applies the flat look shared by all buttons; the hover color is always ControlColor, so
    /// buttons whose background is already that color show no hover change.
    /// </summary>
    private static void StyleButton(Button button, Color background)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = ControlColor;
        button.BackColor = background;
        button.ForeColor = TextColor;
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Fills a pill shape from two half-ellipses of width min(width, height); for a 200 by 14 bar
    /// the ends are 14 px semicircles, and for a bar narrower than it is tall both arcs coincide,
    /// giving an ellipse.
    /// </summary>
    private static void FillCapsule(Graphics graphics, Brush brush, float width, float height)
    {
        float diameter = Math.Min(width, height);
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(0f, 0f, diameter, height, 90f, 180f);
            path.AddArc(width - diameter, 0f, diameter, height, 270f, 180f);
            path.CloseFigure();
            graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Returns used share as a rounded percentage, or null when either value is missing or capacity
    /// is zero or negative; 4 free of 16 total gives 75.
    /// </summary>
    private static Nullable<int> UsagePercent(object available, object capacity)
    {
        if (available == null || capacity == null || Convert.ToDouble(capacity) <= 0)
            return null;

        return (int)Math.Round(100 * (1 - Convert.ToDouble(available) / Convert.ToDouble(capacity)));
    }

    /// <summary>
    /// Formats used and free space in GiB; unitsPerGiB is 1048576 for the KiB figures from
    /// Win32_OperatingSystem, so 16777216 total and 4194304 free give 12.0 used and 4.0 free.
    /// </summary>
    private static string FormatCapacity(object free, object total, double unitsPerGiB)
    {
        // Reuses UsagePercent only as a validity check, so missing or zero capacity produces an
        // empty string.
        if (UsagePercent(free, total) == null)
            return "";

        double freeGiB = Convert.ToDouble(free) / unitsPerGiB;
        double totalGiB = Convert.ToDouble(total) / unitsPerGiB;
        double usedGiB = totalGiB - freeGiB;
        return string.Format("{0:N1} GiB dùng · {1:N1} GiB trống", usedGiB, freeGiB);
    }

    /// <summary>
    /// Creates a Top-docked section heading in the form's font family at 14 pt bold.
    /// </summary>
    private Label Heading(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(0, 6, 0, 0),
            Font = new Font(Font.FontFamily, 14f, FontStyle.Bold)
        };
    }

    /// <summary>
    /// Adds a button that starts an executable from the system directory with optional arguments; a
    /// failure to start shows its message in the status bar.
    /// </summary>
    private void AddShortcut(Control container, string label, string file, string arguments = "")
    {
        Button button = new Button { Text = label, AutoSize = true, Height = 34 };
        StyleButton(button, ControlColor);
        button.Click += delegate
        {
            try
            {
                Process.Start(Path.Combine(Environment.SystemDirectory, file), arguments);
            }
            catch (Exception error)
            {
                status.Text = error.Message;
            }
        };
        container.Controls.Add(button);
    }

    /// <summary>
    /// Reads every hardware fact in two background passes and then updates all pages, the health
    /// badges, the report text and the snapshot fields on the UI thread.
    /// </summary>
    private async Task RefreshOverview()
    {
        // Refresh is disabled for the duration so clicks cannot start overlapping refreshes;
        // finally re-enables it even after a failure.
        refresh.Enabled = false;
        status.Text = lastReading.Length == 0 ? "Đang đọc thông tin máy…" : "Đang làm mới · " + lastReading;
        try
        {
            // Quick first pass: usage values are shown before the much slower WMI queries run.
            Nullable<int>[] usage = await Task.Run(delegate { return HardwareDetails.ReadUsage(); });
            for (int i = 0; i < usage.Length; i++) ShowUsage(i, usage[i]);

            // All WMI and helper reads below run on one pool thread and return a single anonymous
            // object; nothing inside this lambda touches controls.
            var data = await Task.Run(delegate
            {
                var processors = Read("SELECT Name,NumberOfCores,NumberOfLogicalProcessors,LoadPercentage,CurrentClockSpeed,MaxClockSpeed FROM Win32_Processor", delegate(ManagementObject row)
                {
                    return new { Name = Convert.ToString(row["Name"]).Trim(), Cores = row["NumberOfCores"], Threads = row["NumberOfLogicalProcessors"], Load = row["LoadPercentage"] as Nullable<ushort>, Clock = Convert.ToUInt32(row["CurrentClockSpeed"]), MaxClock = Convert.ToUInt32(row["MaxClockSpeed"]) };
                });
                // Averages LoadPercentage across processor rows that report it and clamps to 0 to
                // 100; loads 30 and 45 average to 37.5, which Math.Round rounds to even, giving
                // 38; with no reports it falls back to usage[0].
                int[] loads = processors.Where(cpu => cpu.Load != null).Select(cpu => (int)cpu.Load).ToArray();
                Nullable<int> cpuLoad = loads.Length == 0 ? usage[0] : (Nullable<int>)Math.Max(0, Math.Min(100, (int)Math.Round(loads.Average())));
                var system = Read("SELECT TotalVisibleMemorySize,FreePhysicalMemory,Caption,BuildNumber,OSArchitecture FROM Win32_OperatingSystem", delegate(ManagementObject row)
                {
                    return new { Total = row["TotalVisibleMemorySize"], Free = row["FreePhysicalMemory"], Caption = Convert.ToString(row["Caption"]), Build = Convert.ToString(row["BuildNumber"]), Architecture = Convert.ToString(row["OSArchitecture"]) };
                }).FirstOrDefault();
                // Filter by the current OS drive instead of assuming C:.
                // Windows names it in SystemDrive; Mono's SystemDirectory is empty.
                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") + "\\";
                // Only local fixed disks are read; the system drive is then picked by comparing
                // each DeviceID plus a backslash with SystemDrive, for example "C:" plus "\"
                // against "C:\", ignoring case.
                var drives = Read("SELECT DeviceID,FreeSpace,Size FROM Win32_LogicalDisk WHERE DriveType=3", delegate(ManagementObject row)
                {
                    return new { Name = Convert.ToString(row["DeviceID"]), Free = row["FreeSpace"], Total = row["Size"] };
                });
                var drive = drives.FirstOrDefault(item => String.Equals(item.Name + "\\", systemDrive, StringComparison.OrdinalIgnoreCase));
                // WMI figures are preferred for memory and disk usage; the first-pass values fill
                // in when the WMI row is missing or has no usable capacity.
                Nullable<int> mem = (system == null ? null : UsagePercent(system.Free, system.Total)) ?? usage[1];
                Nullable<int> disk = (drive == null ? null : UsagePercent(drive.Free, drive.Total)) ?? usage[2];
                // Win32_OperatingSystem reports memory in KiB, so 1048576 KiB make one GiB.
                string memory = system == null ? "" : FormatCapacity(system.Free, system.Total, 1048576);
                string diskInfo = drive == null ? "" : FormatDiskCapacity(drive.Free, drive.Total);
                var machine = Read("SELECT Manufacturer,Model FROM Win32_ComputerSystem", delegate(ManagementObject row)
                {
                    return new { Brand = Convert.ToString(row["Manufacturer"]).Trim(), Model = Convert.ToString(row["Model"]).Trim() };
                }).FirstOrDefault(item => IsDeviceSerial(item.Model) && !String.Equals(item.Model, "System Product Name", StringComparison.OrdinalIgnoreCase));
                string modelName = machine == null ? "" : FormatMachineName(machine.Brand, machine.Model);
                // Flag for one exact manufacturer and model pair; when set, the RAM and storage
                // upgrade lines use fixed text instead of the values derived from firmware.
                bool latitude5510 = machine != null && machine.Brand.StartsWith("Dell", StringComparison.OrdinalIgnoreCase) && String.Equals(machine.Model, "Latitude 5510", StringComparison.OrdinalIgnoreCase);
                string windowsCaption = system == null ? "" : system.Caption;
                // Joins architecture and build with a centred dot, skipping blanks; for example
                // "64-bit" and build 19045 give "64-bit  ·  Build 19045".
                string windowsFacts = system == null ? "" : string.Join("  ·  ", new[] { system.Architecture, String.IsNullOrEmpty(system.Build) ? "" : "Build " + system.Build }.Where(value => !String.IsNullOrEmpty(value)));
                var modules = Read("SELECT Capacity,SMBIOSMemoryType,ConfiguredClockSpeed,FormFactor FROM Win32_PhysicalMemory", delegate(ManagementObject row) { return new { Capacity = Convert.ToUInt64(row["Capacity"]), Type = Convert.ToInt32(row["SMBIOSMemoryType"]), Speed = Convert.ToUInt32(row["ConfiguredClockSpeed"]), FormFactor = Convert.ToInt32(row["FormFactor"]) }; });
                // Sums module capacities in bytes and converts to GiB; two 8589934592-byte modules
                // give 16.
                double memoryGiB = modules.Sum(module => (double)module.Capacity) / (1024.0 * 1024 * 1024);
                // With no module rows the visible memory from the OS row, in KiB, is used instead.
                if (memoryGiB == 0 && system != null) memoryGiB = Convert.ToDouble(system.Total) / 1048576;
                // Distinct type names; codes MemoryType does not know map to an empty string and
                // are dropped here.
                string[] memoryTypes = modules.Select(module => MemoryType(module.Type)).Where(type => type != "").Distinct().ToArray();
                uint[] memorySpeeds = modules.Select(module => module.Speed).Where(speed => speed != 0).Distinct().OrderBy(speed => speed).ToArray();
                // The "0.#" format keeps at most one decimal, so 15.8 GiB plus one known type
                // reads like "15.8 GiB DDR4".
                string memoryCard = memoryGiB > 0 ? memoryGiB.ToString("0.#") + " GiB" : "";
                if (memoryTypes.Length != 0) memoryCard += " " + string.Join(" / ", memoryTypes);
                // Slot counts and maximum supported capacity come from the memory arrays matched
                // by this filter, with the limit resolved by MemoryLimitKiB.
                var arrays = Read("SELECT MemoryDevices,MaxCapacity,MaxCapacityEx FROM Win32_PhysicalMemoryArray WHERE Use=3", delegate(ManagementObject row) { return new { Slots = Convert.ToInt32(row["MemoryDevices"]), MaximumKiB = MemoryLimitKiB(row["MaxCapacity"], row["MaxCapacityEx"]) }; });
                int deviceCount = arrays.Sum(array => array.Slots);
                // Limits are in KiB, so dividing by 1024 squared gives GiB; 33554432 KiB is 32.
                double maximumGiB = arrays.Sum(array => (double)array.MaximumKiB) / (1024.0 * 1024);
                // Form factors 14, 21 and 22 are SMD, BGA and FPBGA packages,
                // i.e. memory soldered to the board.
                bool soldered = modules.Count > 0 && modules.Count == deviceCount && modules.All(module => module.FormFactor == 14 || module.FormFactor == 21 || module.FormFactor == 22);
                // Headroom never goes negative, even when firmware reports a limit below the
                // installed amount.
                double headroomGiB = Math.Max(0, maximumGiB - memoryGiB);
                string ramUpgrade;
                if (latitude5510)
                {
                    ramUpgrade = "Có thể nâng cấp tối đa 32 GB DDR4 (Dell)";
                }
                else if (soldered)
                {
                    ramUpgrade = "RAM hàn theo BIOS · Không thấy khe nâng cấp";
                }
                else if (arrays.Count > 0 && arrays.All(array => array.MaximumKiB != 0) && maximumGiB >= memoryGiB)
                {
                    ramUpgrade = headroomGiB >= 1
                        ? "Có thể nâng cấp tối đa " + maximumGiB.ToString("0.#") + " GB (thêm +" + headroomGiB.ToString("0.#") + " GB)"
                        : "Đã đạt mức tối đa " + maximumGiB.ToString("0.#") + " GB (BIOS)";
                }
                else
                {
                    ramUpgrade = "Nâng cấp RAM: chưa xác định theo BIOS";
                }
                // With 1 module and 2 reported devices the text says 1 slot used and 1 free; when
                // firmware reports fewer devices than modules, the free slot count is shown as
                // unknown.
                string ramSlots = modules.Count == 0 ? "" : "Đã gắn " + modules.Count.ToString() + " khe";
                if (ramSlots != "" && deviceCount >= modules.Count)
                {
                    ramSlots += " · Còn trống " + (deviceCount - modules.Count).ToString() + " khe";
                }
                else if (ramSlots != "")
                {
                    ramSlots += " · Khe trống: chưa rõ";
                }
                string ramDetails = ramSlots;
                // Distinct non-zero speeds in ascending order, for example "2666 / 3200 MT/s".
                if (memorySpeeds.Length != 0) ramDetails += " · " + string.Join<uint>(" / ", memorySpeeds) + " MT/s";
                // Models are resolved through the partition chain in ReadSystemDriveModels, so
                // only disks backing the system drive are named.
                List<string> driveModels = drive == null ? new List<string>() : ReadSystemDriveModels(drive.Name);
                // Size is in bytes and shown in decimal GB with one decimal, so 512110190592 bytes
                // read as about 512.1 GB.
                string systemDiskInfo = drive == null ? "" : drive.Name + " · " + (Convert.ToDouble(drive.Total) / 1e9).ToString("0.#") + " GB";
                if (driveModels.Count > 0)
                {
                    systemDiskInfo = string.Join(" / ", driveModels) + " · " + systemDiskInfo;
                }
                // Dedicated video memory is read separately and looked up below by each adapter's
                // trimmed name.
                Dictionary<string, ulong> videoMemory = HardwareDetails.ReadVideoMemory();
                List<string> video = Read("SELECT Name,DriverVersion FROM Win32_VideoController", delegate(ManagementObject row)
                {
                    // WMI caps AdapterRAM at UInt32; the dedicated VRAM comes
                    // from the adapter details read separately.
                    string gpuName = Convert.ToString(row["Name"]).Trim();
                    ulong vram;
                    // Dividing by 2^30 converts bytes to GiB, so 4294967296 bytes show as 4; an
                    // adapter without an entry gets the unread text.
                    string vramText = videoMemory.TryGetValue(gpuName, out vram) ? (vram / 1073741824.0).ToString("0.##") + " GiB VRAM riêng" : "VRAM riêng: chưa đọc được";
                    return gpuName + "\r\n" + vramText + " · Driver " + row["DriverVersion"]?.ToString();
                });
                // Prefer the serial written into the BIOS; fall back to the
                // product's identifying number.
                string serial = Read("SELECT SerialNumber FROM Win32_BIOS", delegate(ManagementObject row) { return Convert.ToString(row["SerialNumber"]).Trim(); }).FirstOrDefault(IsDeviceSerial)
                    ?? Read("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct", delegate(ManagementObject row) { return Convert.ToString(row["IdentifyingNumber"]).Trim(); }).FirstOrDefault(IsDeviceSerial);
                // The label prefix switches by manufacturer name; every other brand gets the
                // generic serial label.
                string serialLabel = machine != null && machine.Brand.StartsWith("Dell", StringComparison.OrdinalIgnoreCase) ? "Service Tag: " : "Serial: ";
                // An exception from any of these helpers propagates through the await into the
                // catch block, so the previously displayed data stays unchanged.
                BatteryDetails battery = ReadBattery();
                List<HardwareDetails.ScreenDetails> screens = HardwareDetails.ReadScreens();
                HardwareTester.StorageHealthInfo storageHealth = HardwareTester.ReadStorageHealth();
                List<string> driverIssues = HardwareTester.CheckDriverIssues();
                string windowsActivation = ReadWindowsActivation();
                // Upgrade and note lines are fixed strings for the flagged model; other machines
                // get the undetermined text and an empty note, which Card drops.
                string storageUpgrade = latitude5510
                    ? "Nâng cấp: tối đa 1 TB (Dell)"
                    : "Nâng cấp ổ: chưa xác định theo model";
                string storageNote = latitude5510
                    ? "Dell công bố: NVMe 2280 1 TB · NVMe 2230 512 GB · SATA 2,5″ 1 TB"
                    : "";
                var boards = Read("SELECT Manufacturer,Product FROM Win32_BaseBoard", delegate(ManagementObject row) { return row["Manufacturer"]?.ToString() + " " + row["Product"]?.ToString(); });
                // Any device whose name contains the chipset word is listed once, however many
                // matching entries exist.
                var chipsets = Read("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%Chipset%'", delegate(ManagementObject row) { return Convert.ToString(row["Name"]); }).Distinct();
                // Each BIOS row becomes vendor and version on one line and the formatted release
                // date on the next, or an empty date line when the date cannot be parsed.
                var bios = Read("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS", delegate(ManagementObject row) { return row["Manufacturer"]?.ToString() + " " + row["SMBIOSBIOSVersion"]?.ToString() + "\r\n" + FormatBiosDate(row["ReleaseDate"]); });
                var osLines = new[] { windowsCaption, windowsFacts, windowsActivation }.Where(value => !String.IsNullOrWhiteSpace(value));
                // The eight cards are positional: RenderHardwareCards picks icons and colors by
                // index, so reordering or adding cards shifts them.
                var details = new[]
                {
                    Card("CPU", processors.Select(cpu =>
                    {
                        string year = CpuGenerationYear(cpu.Name);
                        string counts = (year == "" ? "" : year + " · ") + cpu.Cores + " nhân · " + cpu.Threads + " luồng";
                        return cpu.Name + "\r\n" + counts + "\r\nXung hiện tại: " + FormatClock(cpu.Clock) + "\r\nTối đa theo BIOS: " + FormatClock(cpu.MaxClock);
                    })),
                    Card("RAM", new[] { memoryCard, ramDetails, ramUpgrade }),
                    Card("GPU", video),
                    Card("Ổ lưu trữ hệ thống", new[] { systemDiskInfo, diskInfo, storageUpgrade, storageNote }),
                    Card("Bo mạch chủ", boards),
                    Card("Chipset", chipsets.ToArray()),
                    Card("BIOS", bios),
                    Card("Hệ điều hành", osLines)
                };
                // These cards go only into the copied report text, not into either card grid.
                var extra = new[]
                {
                    Card("Máy", new[] { Environment.MachineName, serial == null ? "" : serialLabel + serial }.Concat(new[] { modelName })),
                    Card("Các ổ đĩa", drives.Select(item => item.Name + " · " + FormatDiskCapacity(item.Free, item.Total))),
                    Card("Mạng", Read("SELECT Description,IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True", delegate(ManagementObject row) { return row["Description"]?.ToString() + "\r\n" + string.Join(", ", (row["IPAddress"] as string[]) ?? new string[0]); }))
                };
                // Metrics, Specs and Notes are parallel three-element arrays indexed like the
                // metric card controls.
                return new
                {
                    Details = details, ExtraDetails = extra, Metrics = new[] { cpuLoad, mem, disk }, Specs = new[] { string.Join(" / ", processors.Select(cpu => cpu.Name).Distinct()), memoryCard, systemDiskInfo },
                    DeviceSerial = serial == null ? "" : serialLabel + serial, Battery = battery, Screens = screens,
                    Notes = new[] { cpuLoad.HasValue ? string.Format("Sử dụng {0}% · Còn trống {1}%", cpuLoad.Value, 100 - cpuLoad.Value) : "", memory, diskInfo },
                    Windows = windowsCaption, WindowsFacts = windowsFacts, Activation = windowsActivation, Model = modelName, RamUpgrade = ramUpgrade,
                    RamSlots = ramSlots, DiskUpgrade = storageUpgrade, StorageHealth = storageHealth, DriverIssues = driverIssues,
                    GpuSummary = string.Join(" / ", video.Select(FirstLine)), DiskNotes = diskInfo,
                    CpuOverview = string.Join("\r\n", processors.Select(cpu =>
                    {
                        string year = CpuGenerationYear(cpu.Name);
                        return (year == "" ? "" : year + "\r\n") + cpu.Cores + " nhân · " + cpu.Threads + " luồng";
                    }))
                };
            });

            // Back on the UI thread; the model name replaces the machine name when one was found.
            deviceName.Text = data.Model.Length == 0 ? Environment.MachineName : data.Model;
            detailsTip.SetToolTip(deviceName, deviceName.Text + " · " + Environment.MachineName);
            deviceDetails.Text = String.IsNullOrWhiteSpace(data.Windows) ? "Chưa đọc được thông tin hệ điều hành." : data.Windows;
            if (data.DeviceSerial != "") deviceDetails.Text += "  ·  " + data.DeviceSerial;
            osFacts.Text = data.Activation + "\r\n" + data.WindowsFacts;
            // Prefers the screen whose name ends with the primary marker; otherwise the first
            // screen, or null when none were read.
            var screen = data.Screens.FirstOrDefault(delegate(HardwareDetails.ScreenDetails item) { return item.Name.EndsWith(" (chính)", StringComparison.Ordinal); }) ?? data.Screens.FirstOrDefault();
            string[] overviewNotes = new[] { FirstLine(data.Battery.Text), screen == null ? "" : "Màn hình: " + screen.Resolution + " · " + screen.Refresh };
            // Only non-empty notes are joined, so a missing screen leaves just the battery line
            // with no separator.
            overviewStatus.Text = String.Join("     |     ", overviewNotes.Where(delegate(string value) { return value.Length > 0; }).ToArray());
            detailsTip.SetToolTip(overviewStatus, overviewStatus.Text);
            detailsTip.SetToolTip(deviceDetails, deviceDetails.Text);
            batteryText.Text = data.Battery.Text;
            batteryRing.Health = data.Battery.Health;
            lastStorage = data.StorageHealth;
            storageHealthText.Text = lastStorage.Details;
            // The refresh result also goes through ApplyDriverResult, so the test page label
            // matches the overview badge.
            ApplyDriverResult(data.DriverIssues);
            RenderHealthBadges(data.Battery.Health, data.StorageHealth, data.DriverIssues.Count, data.Activation);
            lastSerial = data.DeviceSerial;
            lastCpu = data.Specs[0];
            // The RAM snapshot joins the capacity text with the slot text, for example capacity
            // plus "1 slot used · 1 free".
            lastRam = data.Specs[1] + (data.RamSlots != "" ? " · " + data.RamSlots : "");
            lastGpu = data.GpuSummary;
            lastScreen = screen == null ? "" : screen.Resolution + " · " + screen.Refresh;
            // The battery snapshot takes the first battery line and appends the health percentage
            // only when it is known.
            lastBattery = FirstLine(data.Battery.Text) + (data.Battery.Health == null ? "" : " · Sức khỏe " + data.Battery.Health.Value.ToString() + "%");
            string screenSummary = RenderScreens(data.Screens);
            // Replaces the first-pass usage values with the WMI-based ones and fills each card's
            // spec and note text, with fallback text when blank.
            for (int i = 0; i < data.Metrics.Length; i++)
            {
                ShowUsage(i, data.Metrics[i]);
                metricSpecs[i].Text = String.IsNullOrWhiteSpace(data.Specs[i]) ? "Chưa đọc được thông tin" : data.Specs[i];
                detailsTip.SetToolTip(metricSpecs[i], metricSpecs[i].Text);
                metricNotes[i].Text = String.IsNullOrWhiteSpace(data.Notes[i]) ? "Chưa xác định" : data.Notes[i];
            }
            // Compact overview cards take their second line from these summaries keyed by card
            // title; titles without an entry fall back to their own second line.
            RenderHardwareCards(overviewCards, data.Details, new Dictionary<string, string>
            {
                { "CPU", data.CpuOverview },
                { "Hệ điều hành", string.Join("\r\n", new[] { data.Activation, data.WindowsFacts }.Where(delegate(string value) { return !String.IsNullOrWhiteSpace(value); })) },
                { "RAM", string.Join("\r\n", new[] { data.RamSlots, data.RamUpgrade }.Where(delegate(string value) { return value != ""; })) },
                { "Ổ lưu trữ hệ thống", string.Join("\r\n", new[] { data.DiskNotes, data.DiskUpgrade, data.StorageHealth.Summary }.Where(delegate(string value) { return !String.IsNullOrWhiteSpace(value); })) }
            });
            // Passing null summaries puts the detail grid in full mode, showing every line of each
            // card.
            RenderHardwareCards(cards, data.Details, null);
            // Each card becomes its title and value separated by a line break, cards separated by
            // a blank line, followed by storage, screen and battery sections.
            report = String.Join("\r\n\r\n", data.Details.Concat(data.ExtraDetails).Select(delegate(KeyValuePair<string, string> item) { return item.Key + "\r\n" + item.Value; }).ToArray());
            report += "\r\n\r\nSức khỏe ổ cứng\r\n" + data.StorageHealth.Details + "\r\n\r\nThông số màn hình\r\n" + screenSummary + "\r\n\r\nPin\r\n" + data.Battery.Text;
            copy.Enabled = true;
            // The time of this successful refresh is kept for the status bar and for later refresh
            // messages.
            lastReading = "Cập nhật lúc " + DateTime.Now.ToString("HH:mm:ss");
            status.Text = lastReading;
        }
        catch (Exception error)
        {
            // On failure the raw error message is shown only if nothing was read before; otherwise
            // the last successful timestamp is repeated.
            status.Text = "Làm mới thất bại. " + (lastReading.Length == 0 ? error.Message : lastReading);
        }
        finally
        {
            refresh.Enabled = true;
        }
    }

    private void ShowUsage(int index, Nullable<int> value)
    {
        // The value is clamped to 0 to 100 for both text and meter; 130 shows as 100%, and null
        // shows a dash and hides the meter.
        int displayed = Math.Max(0, Math.Min(100, value ?? 0));
        metricValues[index].Text = value == null ? "—" : displayed.ToString() + "%";
        metricBars[index].Value = displayed;
        metricBars[index].Visible = value != null;
    }

    // Shorten a Dell manufacturer string to "Dell" and avoid repeating the
    // brand when the model already starts with it.
    private static string FormatMachineName(string brand, string model)
    {
        // Brand "B" with model "B X1" returns "B X1", with model "X1" returns "B X1", and an empty
        // brand returns the model alone.
        if (brand.StartsWith("Dell", StringComparison.OrdinalIgnoreCase)) brand = "Dell";
        return model.StartsWith(brand + " ", StringComparison.OrdinalIgnoreCase) || brand.Length == 0 ? model : brand + " " + model;
    }

    private void RenderHardwareCards(TableLayoutPanel cards, KeyValuePair<string, string>[] data, Dictionary<string, string> summaries)
    {
        // Rebuilds a card grid from title and value pairs; summaries switches it to compact mode,
        // where only one summary line appears under the main line.
        bool compact = summaries != null;
        // Icons and colors are indexed by card position, matching the eight cards RefreshOverview
        // builds.
        string[] icons = new[] { "\uE950", "\uE964", "\uE7F4", "\uEDA2", "\uE8B7", "\uE950", "\uE950", "\uE782" };
        Color[] colors = new[] { Color.FromArgb(183, 162, 255), Color.FromArgb(142, 199, 255), Color.FromArgb(131, 230, 164), Color.FromArgb(255, 151, 149), Color.FromArgb(183, 162, 255), Color.FromArgb(142, 199, 255), Color.FromArgb(250, 210, 117), Color.FromArgb(125, 204, 255) };
        Dictionary<string, HardwareGlyph> glyphs = new Dictionary<string, HardwareGlyph> { { "GPU", HardwareGlyph.Gpu }, { "Ổ lưu trữ hệ thống", HardwareGlyph.Drive }, { "Hệ điều hành", HardwareGlyph.Windows } };
        cards.SuspendLayout();
        try
        {
            // Tooltips are cleared from the labels two levels below each card before the card is
            // disposed, so the shared ToolTip does not keep entries for disposed labels.
            foreach (Control control in cards.Controls.Cast<Control>().ToArray())
            {
                foreach (Control child in control.Controls)
                    foreach (Control label in child.Controls)
                        detailsTip.SetToolTip(label, null);

                control.Dispose();
            }
            for (int index = 0; index < data.Length; index++)
            {
                var item = data[index];
                MetricCard card = new MetricCard(Color.FromArgb(43, 47, 64), Color.FromArgb(28, 31, 43), Color.FromArgb(74, 80, 101))
                {
                    Dock = DockStyle.Fill,
                    MinimumSize = new Size(0, 84),
                    Padding = new Padding(14, 12, 14, 10),
                    Margin = new Padding(0, 0, 12, 12)
                };
                Label titleLabel = new Label { Text = item.Key, Dock = DockStyle.Top, Height = 24, BackColor = Color.Transparent, Font = new Font(Font.FontFamily, 10f, FontStyle.Bold), ForeColor = Color.FromArgb(190, 176, 254) };
                // The first line of the value becomes the large main line; the rest feeds the
                // secondary text.
                string[] parts = item.Value.Split(new[] { "\r\n" }, StringSplitOptions.None);
                Label mainLabel = new Label { Text = parts[0], Dock = DockStyle.Top, Height = 44, BackColor = Color.Transparent, ForeColor = TextColor, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) };
                string secondLine;
                if (!compact)
                    secondLine = string.Join("\r\n", parts.Skip(1));
                else if (!summaries.TryGetValue(item.Key, out secondLine))
                    secondLine = parts.Skip(1).FirstOrDefault() ?? "";
                // Centred-dot separators become line breaks, so each fact in the secondary text
                // gets its own line.
                Label subLabel = new Label { Text = secondLine.Replace(" · ", "\r\n"), Dock = DockStyle.Top, BackColor = Color.Transparent, ForeColor = SecondaryTextColor, Font = new Font(Font.FontFamily, 9f) };
                Panel text = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
                detailsTip.SetToolTip(mainLabel, item.Value);
                detailsTip.SetToolTip(subLabel, item.Value);
                text.Controls.Add(subLabel); text.Controls.Add(mainLabel); text.Controls.Add(titleLabel);
                card.Controls.Add(text);
                HardwareGlyph glyph;
                // GPU, storage and operating system cards use drawn HardwareIcon glyphs; the rest
                // use a font glyph label.
                if (glyphs.TryGetValue(item.Key, out glyph))
                {
                    card.Controls.Add(new HardwareIcon(glyph, colors[index]) { Width = 42, Dock = DockStyle.Left });
                }
                else
                {
                    card.Controls.Add(new Label { Text = icons[index], Width = 31, Dock = DockStyle.Left, Font = new Font("Segoe MDL2 Assets", 16f), BackColor = Color.Transparent, ForeColor = colors[index] });
                }
                // Cards are placed in reading order using the grid's current column count.
                cards.Controls.Add(card, index % cards.ColumnCount, index / cards.ColumnCount);
            }
        }
        finally
        {
            cards.ResumeLayout();
        }
        // Row heights are fitted after the new cards exist, because they depend on each card's
        // wrapped label text.
        FitHardwareRows(cards);
    }

    private static void FitHardwareRows(TableLayoutPanel grid)
    {
        // Without width or cards no height can be measured, so the grid keeps its current rows; a
        // later resize calls this again.
        if (grid.ClientSize.Width <= 0 || grid.Controls.Count == 0)
            return;

        // Rounds up: 9 cards in 4 columns need (9 + 3) / 4 = 3 rows.
        int rows = (grid.Controls.Count + grid.ColumnCount - 1) / grid.ColumnCount;
        int[] heights = new int[rows];
        grid.SuspendLayout();
        try
        {
            for (int index = 0; index < grid.Controls.Count; index++)
            {
                Control card = grid.Controls[index];
                // Relies on the add order in RenderHardwareCards: the text panel is child 0 and
                // the icon is child 1.
                Control text = card.Controls[0];
                // Text width is the column share minus margins, padding, icon width and 2 px, at
                // least 20; a 1000 px grid with 4 columns and a 42 px icon leaves 250 - 12 - 28 -
                // 42 - 2 = 166.
                int width = Math.Max(20, grid.ClientSize.Width / grid.ColumnCount
                    - card.Margin.Horizontal - card.Padding.Horizontal - card.Controls[1].Width - 2);
                int needed = card.Padding.Vertical;
                foreach (Label label in text.Controls)
                {
                    // Empty labels collapse to zero height; others take their wrapped preferred
                    // height at that width plus 3 px.
                    label.Height = label.Text.Length == 0 ? 0 : label.GetPreferredSize(new Size(width, 0)).Height + 3;
                    needed += label.Height;
                }
                int row = index / grid.ColumnCount;
                // Each row is as tall as its tallest card, never below the card's minimum height,
                // plus the vertical margin.
                heights[row] = Math.Max(heights[row], Math.Max(needed, card.MinimumSize.Height) + card.Margin.Vertical);
            }
            // Row styles are trimmed or extended to exactly one absolute style per row, so no
            // leftover row takes up space.
            grid.RowCount = rows;
            while (grid.RowStyles.Count < rows) grid.RowStyles.Add(new RowStyle(SizeType.Absolute));
            while (grid.RowStyles.Count > rows) grid.RowStyles.RemoveAt(grid.RowStyles.Count - 1);
            for (int index = 0; index < rows; index++)
            {
                grid.RowStyles[index].SizeType = SizeType.Absolute;
                grid.RowStyles[index].Height = heights[index];
            }
        }
        finally
        {
            grid.ResumeLayout();
        }
    }

    private string RenderScreens(List<HardwareDetails.ScreenDetails> screens)
    {
        // Replaces the screen cards and returns the same information as plain text for the report;
        // an empty list leaves one placeholder label and text.
        screenCards.SuspendLayout();
        try
        {
            foreach (Control control in screenCards.Controls.Cast<Control>().ToArray()) control.Dispose();
            if (screens.Count == 0)
            {
                screenCards.Controls.Add(new Label { Text = "Chưa đọc được màn hình.", Dock = DockStyle.Top, Height = 35 });
                return "Chưa đọc được màn hình.";
            }

            // Screens are added in reverse because Top docking puts the last added control at the
            // top, so the first screen appears first.
            foreach (HardwareDetails.ScreenDetails screen in screens.AsEnumerable().Reverse())
            {
                MetricCard card = new MetricCard(Color.FromArgb(43, 47, 64), SurfaceColor, Color.FromArgb(74, 80, 101))
                {
                    Dock = DockStyle.Top,
                    Height = 102,
                    Padding = new Padding(16, 12, 16, 10)
                };
                Panel text = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
                text.Controls.Add(new Label { Text = screen.Description, Dock = DockStyle.Fill, BackColor = Color.Transparent, ForeColor = SecondaryTextColor });
                text.Controls.Add(new Label { Text = screen.Name, Dock = DockStyle.Top, Height = 26, BackColor = Color.Transparent, ForeColor = TextColor, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) });
                card.Controls.Add(text);
                card.Controls.Add(new Label { Text = "\uE7F4", Dock = DockStyle.Left, Width = 54, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, ForeColor = Color.FromArgb(142, 199, 255), Font = new Font("Segoe MDL2 Assets", 27f) });
                screenCards.Controls.Add(card);
            }
            return string.Join("\r\n\r\n", screens.Select(delegate(HardwareDetails.ScreenDetails screen) { return screen.Name + "\r\n" + screen.Description; }));
        }
        finally
        {
            screenCards.ResumeLayout();
        }
    }

    // Match complete CPU marketing names to their official consumer platform
    // generation instead of showing only an internal family/code number.
    private static string CpuGenerationYear(string name)
    {
        // Checks run in a fixed order and the first matching pattern wins; a blank name or a name
        // matching none of them gives an empty string, which callers treat as no year.
        if (string.IsNullOrWhiteSpace(name))
            return "";

        // The captured digit is the first digit of the three-digit model number after the tier, so
        // a model number starting with 1 maps to generation 1.
        Match ultra = Regex.Match(name, @"Core(?:\(TM\))?\s+Ultra\s+\d+\s+(\d)\d{2}", RegexOptions.IgnoreCase);
        if (ultra.Success)
        {
            string generation = ultra.Groups[1].Value;
            if (generation == "1") return "Core Ultra Đời 1 (2024)";
            if (generation == "2") return "Core Ultra Đời 2 (2024–2025)";
            return "Core Ultra Đời " + generation + " (2025+)";
        }

        Match intelGeneration = Regex.Match(name, @"i[3579]-(\d{4,5})", RegexOptions.IgnoreCase);
        if (intelGeneration.Success)
        {
            string sku = intelGeneration.Groups[1].Value;
            // A five-digit SKU uses its first two digits and a four-digit SKU its first digit:
            // "10xxx" gives 10 and "8xxx" gives 8.
            int generation = sku.Length == 5 ? int.Parse(sku.Substring(0, 2)) : int.Parse(sku.Substring(0, 1));
            string years;
            // Generations outside the table, such as 3, return the generation without years.
            if (!new Dictionary<int, string> { { 4, "2013–2014" }, { 5, "2015" }, { 6, "2015–2016" }, { 7, "2016–2017" }, { 8, "2017–2018" }, { 9, "2018–2019" }, { 10, "2019–2020" }, { 11, "2020–2021" }, { 12, "2022" }, { 13, "2023" }, { 14, "2023–2024" } }.TryGetValue(generation, out years))
            {
                return "Đời " + generation;
            }
            return "Đời " + generation + " (" + years + ")";
        }

        // This series form needs a letter right after the three-digit number, which keeps other
        // tiered names from matching.
        Match coreSeries = Regex.Match(name, @"Core(?:\(TM\))?\s+[357]\s+(\d)\d{2}[A-Z]", RegexOptions.IgnoreCase);
        if (coreSeries.Success)
        {
            string generation = coreSeries.Groups[1].Value;
            return generation == "1" ? "Core Series 1 (2024)" : "Core Series " + generation + " (2025+)";
        }

        // The lazy match takes the first three-digit run after the series number, and its first
        // digit becomes the hundreds label.
        Match ryzenAi = Regex.Match(name, @"Ryzen\s+AI\s+\d+.*?(\d)\d{2}", RegexOptions.IgnoreCase);
        if (ryzenAi.Success)
        {
            return "Ryzen AI " + ryzenAi.Groups[1].Value + "00 (2024–2025)";
        }

        // The first digit of a four-digit model gives the series, so a model number starting with
        // 5 reads as the 5000 series with its 2021 label.
        Match ryzen = Regex.Match(name, @"Ryzen\s+[3579]\s+(?:PRO\s+)?(\d)\d{3}", RegexOptions.IgnoreCase);
        if (ryzen.Success)
        {
            string generation = ryzen.Groups[1].Value;
            string years;
            if (!new Dictionary<string, string> { { "2", "2018" }, { "3", "2019" }, { "4", "2020" }, { "5", "2021" }, { "6", "2022" }, { "7", "2023" }, { "8", "2024" }, { "9", "2024–2025" } }.TryGetValue(generation, out years))
            {
                return "Ryzen " + generation + "000";
            }
            return "Ryzen " + generation + "000 (" + years + ")";
        }

        return "";
    }

    private static string FormatClock(uint mhz)
    {
        // MHz are shown as GHz with up to two decimals, so 2400 gives "2.4 GHz"; 0 means the value
        // was not read.
        return mhz == 0 ? "chưa đọc được" : (mhz / 1000.0).ToString("0.##") + " GHz";
    }

    private static ulong MemoryLimitKiB(object standard, object extended)
    {
        // The extended value wins when non-zero; otherwise the standard value is used, with the
        // sentinel mapped to 0, which RefreshOverview treats as an unknown limit.
        ulong supported = Convert.ToUInt64(extended);
        if (supported != 0) return supported;
        supported = Convert.ToUInt64(standard);
        // 0x80000000 is SMBIOS's legacy sentinel meaning "use extended field".
        return supported == 0x80000000UL ? 0 : supported;
    }

    // Reports the actual Windows activation status from the licensing
    // service rather than guessing from edition names.
    private static string ReadWindowsActivation()
    {
        // Only products with a partial key that are not add-ons are considered, and rows without a
        // status are dropped.
        var licenses = Read("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL AND LicenseIsAddon = FALSE", delegate(ManagementObject row) { return row["LicenseStatus"] as Nullable<uint>; })
            .Where(delegate(Nullable<uint> value) { return value != null; })
            .Select(delegate(Nullable<uint> value) { return value.Value; })
            .ToList();
        // Any product with status 1 means activated; rows with other statuses mean not activated;
        // no rows at all means unknown.
        return licenses.Contains(1) ? "Đã kích hoạt"
            : (licenses.Count > 0 ? "Chưa kích hoạt" : "Kích hoạt: chưa xác định");
    }

    private static bool IsDeviceSerial(string value)
    {
        // Firmware often exposes unset placeholders such as all zeroes,
        // "Default string", or "None". They are not inventory identifiers.
        return !String.IsNullOrWhiteSpace(value) && !Regex.IsMatch(value, @"\A(?:0+|none|unknown|default string|system serial number|to be filled by o\.e\.m\.|not specified|n/a)\z", RegexOptions.IgnoreCase);
    }

    private static string FormatDiskCapacity(object free, object total)
    {
        // Decimal GB are used here: 256000000000 total and 56000000000 free give 256.0 total,
        // 200.0 used and 56.0 free.
        if (UsagePercent(free, total) == null)
            return "";

        double freeGB = Convert.ToDouble(free) / 1000000000.0;
        double totalGB = Convert.ToDouble(total) / 1000000000.0;
        return string.Format("Tổng {0:N1} GB · Dùng {1:N1} GB · Trống {2:N1} GB", totalGB, totalGB - freeGB, freeGB);
    }

    // Battery health is the full-charge capacity divided by the design
    // capacity; values the firmware does not report are shown as unavailable.
    private static BatteryDetails ReadBattery()
    {
        // Mono's X11 driver has no power status: null counts as unknown, and the WMI reads still run.
        PowerStatus power = null;
        // Any exception other than NotImplementedException still propagates from here.
        try { power = SystemInformation.PowerStatus; } catch (NotImplementedException) { }
        // Returns early only when the power status is known and flags no system battery; otherwise
        // the WMI battery tables are still read.
        if (power != null && (power.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) != 0 && power.BatteryChargeStatus != BatteryChargeStatus.Unknown)
        {
            return new BatteryDetails { Text = "Máy không có pin." };
        }

        var batteries = Read("SELECT * FROM BatteryStaticData", delegate(ManagementObject row)
        {
            // Capabilities bit 0x40000000 sets Relative, which keeps those capacities from being
            // shown in mWh or summed across batteries.
            return new { Id = Convert.ToString(row["InstanceName"]), Active = Convert.ToBoolean(row["Active"]), Design = Convert.ToUInt32(row["DesignedCapacity"]), Relative = (Convert.ToUInt32(row["Capabilities"]) & 0x40000000) != 0 };
        }, @"root\wmi").Where(row => row.Active && row.Id != "").GroupBy(row => row.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        var full = Read("SELECT * FROM BatteryFullChargedCapacity", delegate(ManagementObject row) { return new { Id = Convert.ToString(row["InstanceName"]), Capacity = Convert.ToUInt32(row["FullChargedCapacity"]) }; }, @"root\wmi").ToLookup(row => row.Id, StringComparer.OrdinalIgnoreCase);
        var cycles = Read("SELECT * FROM BatteryCycleCount", delegate(ManagementObject row) { return new { Id = Convert.ToString(row["InstanceName"]), Count = row["CycleCount"] as Nullable<uint> }; }, @"root\wmi").ToLookup(row => row.Id, StringComparer.OrdinalIgnoreCase);
        // Full capacity and cycle count are joined by instance name; a battery with no matching
        // row gets 0 capacity or a null count, which the validity checks below reject.
        var rows = batteries.Select(row => new { Design = row.Design, Relative = row.Relative, Full = full[row.Id].Select(item => item.Capacity).FirstOrDefault(), Cycles = cycles[row.Id].Select(item => item.Count).FirstOrDefault() }).ToList();
        // Firmware reports UInt32.MaxValue for an unknown field. A zero or maximal design or full
        // capacity on any row leaves health unknown.
        bool knownRows = rows.Count > 0 && rows.All(row => row.Design > 0 && row.Design < uint.MaxValue && row.Full > 0 && row.Full < uint.MaxValue);
        bool inMilliwattHours = rows.Count > 0 && rows.All(row => !row.Relative);
        long designTotal = rows.Sum(row => (long)row.Design);
        long fullTotal = rows.Sum(row => (long)row.Full);
        // Health needs every row valid and either all absolute or a single battery; design 50000
        // and full 42000 give 84, and values above 100 are capped.
        Nullable<int> health = knownRows && (inMilliwattHours || rows.Count == 1)
            ? (Nullable<int>)Math.Min(100, (int)Math.Round(100.0 * fullTotal / designTotal))
            : null;

        int runtime = power == null ? -1 : power.BatteryLifeRemaining;
        // Runtime is in seconds: 5400 gives 1 hour 30 minutes; a negative value falls back to the
        // plugged-in text when on mains, otherwise no estimate.
        string time = runtime >= 0 ? string.Format("{0} giờ {1:00} phút", runtime / 3600, (runtime / 60) % 60) : (power != null && power.PowerLineStatus == PowerLineStatus.Online ? "đang cắm nguồn" : "chưa có ước tính");
        float battery = power == null ? -1f : power.BatteryLifePercent;
        // BatteryLifePercent is a 0 to 1 fraction formatted as a percentage, so 0.87 shows as
        // about 87%; an out-of-range value or unknown charge status shows as unread.
        string percent = power == null || power.BatteryChargeStatus == BatteryChargeStatus.Unknown || battery < 0 || battery > 1 ? "chưa đọc được" : battery.ToString("P0");
        string design = !inMilliwattHours || !rows.All(row => row.Design > 0 && row.Design < uint.MaxValue) ? "chưa đọc được" : designTotal.ToString("N0") + " mWh";
        string currentFull = !inMilliwattHours || !rows.All(row => row.Full > 0 && row.Full < uint.MaxValue) ? "chưa đọc được" : fullTotal.ToString("N0") + " mWh";
        // Cycle counts are listed per battery, separated by slashes, and only when every battery
        // reports a valid count.
        string cycle = rows.Count > 0 && rows.All(row => row.Cycles != null && row.Cycles < uint.MaxValue)
            ? string.Join(" / ", rows.Select(row => row.Cycles.Value.ToString("N0")))
            : "chưa đọc được";
        return new BatteryDetails { Health = health, Text = "Pin hiện tại: " + percent + "  ·  Còn khoảng: " + time + "\r\n" +
            "Dung lượng thiết kế: " + design + "\r\nSạc đầy hiện tại: " + currentFull +
            "\r\nĐộ chai: " + (health == null ? "chưa đọc được" : (100 - health.Value).ToString() + "%") +
            "\r\nChu kỳ sạc: " + cycle };
    }

    private static string MemoryType(int type)
    {
        // Maps the memory type codes listed here to names; any other code returns an empty string,
        // which RefreshOverview filters out.
        switch (type)
        {
            case 24: return "DDR3";
            case 26: return "DDR4";
            case 29: return "LPDDR3";
            case 30: return "LPDDR4";
            case 34: return "DDR5";
            case 35: return "LPDDR5";
            default: return "";
        }
    }

    private static string FormatBiosDate(object value)
    {
        string raw = Convert.ToString(value);
        DateTime date;
        // Only the first eight characters of the WMI date string are parsed as year, month and
        // day; shorter or unparsable values give an empty string.
        return raw.Length >= 8 && DateTime.TryParseExact(raw.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            ? date.ToString("dd/MM/yyyy") : "";
    }

    // Follow the mounted volume to its partition and back to its physical
    // drives instead of choosing the first Win32_DiskDrive row globally.
    private static List<string> ReadSystemDriveModels(string drive)
    {
        // Only a drive letter with a colon is accepted, because the value is inserted directly
        // into the WQL text below.
        if (!Regex.IsMatch(drive, @"\A[A-Z]:\z", RegexOptions.IgnoreCase))
            return new List<string>();

        return Read("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition", delegate(ManagementObject row)
        {
            // The partition's relative path becomes the object path in the second association
            // query.
            return Convert.ToString(row["__RELPATH"]);
        }).Where(partition => !String.IsNullOrWhiteSpace(partition))
            .SelectMany(partition =>
            {
                // Several partitions can lead to the same disk, so the models are de-duplicated
                // and blank ones dropped.
                return Read("ASSOCIATORS OF {" + partition + "} WHERE AssocClass=Win32_DiskDriveToDiskPartition", delegate(ManagementObject row) { return Convert.ToString(row["Model"]); });
            }).Where(model => !String.IsNullOrWhiteSpace(model)).Distinct().ToList();
    }

    private static KeyValuePair<string, string> Card(string title, IEnumerable<string> values)
    {
        // Blank entries are skipped, so a card value is never empty; when every entry is blank the
        // unread placeholder is used instead.
        string value = string.Join("\r\n", values.Where(delegate(string item) { return !String.IsNullOrWhiteSpace(item); }));
        return new KeyValuePair<string, string>(title, String.IsNullOrWhiteSpace(value) ? "Chưa đọc được dữ liệu" : value);
    }

    /// <summary>
    /// Runs one WQL query and maps each row through format; each query has a 4-second timeout and a
    /// forward-only enumerator, and each row is disposed after formatting.
    /// </summary>
    internal static List<T> Read<T>(string query, Func<ManagementObject, T> format, string scope = @"root\cimv2")
    {
        List<T> output = new List<T>();
        try
        {
            EnumerationOptions options = new EnumerationOptions
            {
                Timeout = TimeSpan.FromSeconds(4),
                ReturnImmediately = true,
                Rewindable = false
            };
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), options))
            using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject row in results)
                    using (row) output.Add(format(row));
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (COMException) { }
        // If a listed exception occurs mid-enumeration, the rows formatted so far are returned;
        // exceptions of other types thrown by format reach the caller.
        return output;
    }

    /// <summary>
    /// Checks for and installs a newer build: null from DownloadUpdate means up to date; otherwise
    /// the downloaded executable is started and this window closes.
    /// </summary>
    private async Task UpdateApp()
    {
        update.Enabled = false;
        update.Text = "Đang kiểm tra…";
        status.Text = "Đang kiểm tra bản mới…";
        try
        {
            string installed = await Task.Run(delegate { return DownloadUpdate(); });
            if (installed == null)
            {
                status.Text = "Bạn đang dùng bản mới nhất (" + AppVersion + ").";
                MessageBox.Show(this, "Bạn đang dùng bản mới nhất (v" + AppVersion + ").", "Cập nhật ứng dụng",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            status.Text = "Đã tải bản mới, đang khởi động lại…";
            // The new executable is started before Close, so it launches while this process is
            // still shutting down.
            Process.Start(installed);
            Close();
        }
        catch (Exception error)
        {
            status.Text = "Không cập nhật được ứng dụng. " + error.Message;
            MessageBox.Show(this, "Không cập nhật được ứng dụng:\r\n" + error.Message, "Lỗi cập nhật",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // After Close the form is disposed, so the button is restored only when the form is
            // still open.
            if (!IsDisposed)
            {
                update.Text = "Cập nhật app";
                update.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Returns null when the running executable already matches the published checksum; otherwise
    /// returns the path of a local copy whose hash matches it.
    /// </summary>
    private static string DownloadUpdate()
    {
        // .NET Framework can still default to TLS 1.0/1.1. Add TLS 1.2
        // without removing any operating-system defaults.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (ReleaseClient client = new ReleaseClient())
        {
            // The ticks value changes every call, so the query string makes each request address
            // unique in addition to the no-cache policy in ReleaseClient.
            string cacheBuster = "?t=" + DateTime.UtcNow.Ticks;
            string expectedHash = client.DownloadString(Origin + "/WinDesk.sha256" + cacheBuster).Trim().ToLowerInvariant();
            // The checksum must be exactly 64 hex characters after trimming and lowercasing, so a
            // malformed response aborts before any download.
            if (!Regex.IsMatch(expectedHash, @"\A[0-9a-f]{64}\z"))
                throw new InvalidDataException("Checksum không hợp lệ.");

            if (FileHash(Application.ExecutablePath) == expectedHash)
                return null;

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinDesk");
            Directory.CreateDirectory(folder);
            // The cached file is named after its hash, so a verified copy from an earlier attempt
            // is reused without downloading again.
            string latest = Path.Combine(folder, "WinDesk-" + expectedHash + ".exe");
            if (File.Exists(latest) && FileHash(latest) == expectedHash)
                return latest;

            // A random temporary name in the same folder keeps the later move or replace within
            // one directory.
            string temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Name the file after the hash it was verified against.
                client.DownloadFile(Origin + "/WinDesk.exe" + cacheBuster, temporary);
                if (FileHash(temporary) != expectedHash)
                    throw new InvalidDataException("File tải về chưa khớp checksum. Hãy thử lại.");

                // File.Replace covers an existing file under the target name whose hash did not
                // match; otherwise the temporary file is moved into place.
                if (File.Exists(latest)) File.Replace(temporary, latest, null); else File.Move(temporary, latest);
                return latest;
            }
            finally
            {
                // After a successful move or replace the temporary path no longer exists, and
                // File.Delete does nothing for a missing file.
                File.Delete(temporary);
            }
        }
    }

    private static string FileHash(string path)
    {
        // Produces lowercase hex without dashes, the same form as the normalised checksum, so
        // plain string comparison works.
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Double-buffered panel used for the scrolling pages to reduce flicker.
    /// </summary>
    private sealed class SmoothPanel : Panel
    {
        public SmoothPanel() { DoubleBuffered = true; }
    }

    /// <summary>
    /// Double-buffered grid used for both hardware card grids.
    /// </summary>
    private sealed class SmoothGrid : TableLayoutPanel
    {
        public SmoothGrid() { DoubleBuffered = true; }
    }

    // Window background: a dark linear gradient with two soft radial glows,
    // rendered once and scaled to the panel size.
    private sealed class DashboardBackdrop : Panel
    {
        /// <summary>
        /// The full-detail render at a fixed size is kept separately from the copy scaled to the
        /// current panel size.
        /// </summary>
        private Bitmap backdrop;
        private Bitmap scaledBackdrop;
        public DashboardBackdrop() { ResizeRedraw = true; DoubleBuffered = true; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A zero-sized panel cannot hold a bitmap, so painting is skipped.
            if (Width <= 0 || Height <= 0) return;
            // The expensive gradient render happens once, on first paint.
            if (backdrop == null) backdrop = RenderBackdrop();
            // The scaled copy is rebuilt only when the panel size changes; otherwise each paint
            // reuses it.
            if (scaledBackdrop == null || scaledBackdrop.Width != Width || scaledBackdrop.Height != Height)
            {
                if (scaledBackdrop != null) scaledBackdrop.Dispose();
                scaledBackdrop = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics image = Graphics.FromImage(scaledBackdrop)) { image.InterpolationMode = InterpolationMode.Bilinear; image.DrawImage(backdrop, 0, 0, Width, Height); }
            }
            // Copy the cached backdrop without blending.
            CompositingMode save = e.Graphics.CompositingMode;
            // SourceCopy overwrites pixels instead of blending, and the previous mode is restored
            // so child painting is unaffected.
            e.Graphics.CompositingMode = CompositingMode.SourceCopy;
            e.Graphics.DrawImageUnscaled(scaledBackdrop, 0, 0);
            e.Graphics.CompositingMode = save;
        }

        private static Bitmap RenderBackdrop()
        {
            // The canvas is fixed at 960 by 640; the glow rectangles extend past it, so only parts
            // of each ellipse are visible.
            Bitmap value = new Bitmap(960, 640, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            Rectangle bounds = new Rectangle(0, 0, 960, 640);
            using (Graphics graphics = Graphics.FromImage(value))
            {
                using (LinearGradientBrush linear = new LinearGradientBrush(bounds,
                    Color.FromArgb(24, 30, 43), Color.FromArgb(9, 23, 45), 42f)) graphics.FillRectangle(linear, bounds);
                PaintGlow(graphics, new RectangleF(-115.2f, -467.2f, 1593.6f, 1030.4f), Color.FromArgb(62, 32, 81, 169));
                PaintGlow(graphics, new RectangleF(268.8f, 179.2f, 1315.2f, 947.2f), Color.FromArgb(142, 12, 159, 193));
            }
            return value;
        }

        protected override void Dispose(bool disposing)
        {
            // Both bitmaps are owned by this panel and freed when it is disposed.
            if (disposing)
            {
                if (scaledBackdrop != null) { scaledBackdrop.Dispose(); scaledBackdrop = null; }
                if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
            }
            base.Dispose(disposing);
        }

        private static void PaintGlow(Graphics graphics, RectangleF bounds, Color color)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(bounds);
                using (PathGradientBrush radial = new PathGradientBrush(path))
                {
                    // The centre color fades to fully transparent at the ellipse edge, giving a
                    // soft radial glow.
                    radial.CenterColor = color;
                    radial.SurroundColors = new[] { Color.FromArgb(0, color) };
                    graphics.FillPath(radial, path);
                }
            }
        }
    }

    private sealed class MetricCard : Panel
    {
        /// <summary>
        /// Gradient start and end colors and an optional border; the default border is Color.Empty,
        /// which skips the outline.
        /// </summary>
        private readonly Color start;
        private readonly Color end;
        private readonly Color border;
        public MetricCard(Color start, Color end, Color border = new Color())
        {
            this.start = start;
            this.end = end;
            this.border = border;
            BackColor = Color.Transparent;
            ResizeRedraw = true;
            DoubleBuffered = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            // Below 24 px the four 24 px corner arcs would overlap, so only the base background is
            // painted.
            if (Width < 24 || Height < 24) return;
            using (GraphicsPath path = new GraphicsPath())
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, start, end, 28f))
            {
                path.AddArc(0, 0, 24, 24, 180f, 90f);
                // The 1 px offset keeps the right and bottom arcs, and the border drawn on them,
                // inside the client area.
                path.AddArc(Width - 24 - 1, 0, 24, 24, 270f, 90f);
                path.AddArc(Width - 24 - 1, Height - 24 - 1, 24, 24, 0f, 90f);
                path.AddArc(0, Height - 24 - 1, 24, 24, 90f, 90f);
                path.CloseFigure();
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(brush, path);
                if (!border.IsEmpty) using (Pen pen = new Pen(border, 1.25f)) e.Graphics.DrawPath(pen, path);
            }
        }
    }

    private enum HardwareGlyph { Cpu, Ram, Drive, Gpu, Windows }

    private sealed class HardwareIcon : Control
    {
        /// <summary>
        /// Selects one of the five line drawings, all laid out on a 44-unit square canvas.
        /// </summary>
        private readonly HardwareGlyph kind;
        public HardwareIcon(HardwareGlyph kind, Color color)
        {
            this.kind = kind; ForeColor = color; SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true); BackColor = Color.Transparent; DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Too small to show the drawing legibly, so nothing is drawn.
            if (Width < 30 || Height < 40) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsState state = e.Graphics.Save();
            // Scale never exceeds 1: width 53 gives 1, width 42 gives 38 / 44, about 0.86.
            float scale = Math.Min(1f, (Width - 4f) / 44f);
            // The drawing is centred horizontally and placed 6 px from the top.
            e.Graphics.TranslateTransform((Width - 44f * scale) / 2f, 6f);
            e.Graphics.ScaleTransform(scale, scale);
            // A stable 44×44 canvas prevents the artwork's top from being
            // cropped after vertical centering.
            using (Pen pen = new Pen(ForeColor, 2.5f)) { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
            switch (kind)
            {
                case HardwareGlyph.Cpu:
                    e.Graphics.DrawRectangle(pen, 8, 8, 26, 26);
                    e.Graphics.DrawRectangle(pen, 15, 15, 12, 12);
                    for (int tick = 12; tick <= 30; tick += 6) { e.Graphics.DrawLine(pen, tick, 3, tick, 8); e.Graphics.DrawLine(pen, tick, 34, tick, 39); e.Graphics.DrawLine(pen, 3, tick, 8, tick); e.Graphics.DrawLine(pen, 34, tick, 39, tick); }
                    break;
                case HardwareGlyph.Ram:
                    e.Graphics.DrawRectangle(pen, 3, 11, 37, 19);
                    for (int chip = 8; chip < 34; chip += 9) e.Graphics.DrawRectangle(pen, chip, 16, 5, 8);
                    for (int pin = 8; pin < 39; pin += 5) e.Graphics.DrawLine(pen, pin, 30, pin, 35);
                    break;
                case HardwareGlyph.Drive:
                    using (GraphicsPath path = new GraphicsPath()) { path.AddLines(new PointF[] { new PointF(5, 23), new PointF(10, 11) }); path.AddBezier(10, 11, 11, 9, 13, 8, 16, 8); path.AddLine(16, 8, 28, 8); path.AddBezier(28, 8, 31, 8, 33, 9, 34, 11); path.AddLines(new PointF[] { new PointF(34, 11), new PointF(39, 23), new PointF(39, 32) }); path.AddArc(33, 29, 6, 6, 0, 90); path.AddArc(5, 29, 6, 6, 90, 90); path.CloseFigure(); e.Graphics.DrawPath(pen, path); }
                    e.Graphics.DrawLine(pen, 5, 23, 39, 23); e.Graphics.DrawLine(pen, 11, 29, 19, 29);
                    using (SolidBrush fill = new SolidBrush(ForeColor)) e.Graphics.FillEllipse(fill, 31, 27, 4, 4);
                    break;
                case HardwareGlyph.Gpu:
                    e.Graphics.DrawRectangle(pen, 6, 10, 34, 23);
                    e.Graphics.DrawLine(pen, 3, 7, 3, 36);
                    e.Graphics.DrawLine(pen, 3, 15, 6, 15); e.Graphics.DrawLine(pen, 3, 28, 6, 28);
                    e.Graphics.DrawLine(pen, 15, 34, 15, 37); e.Graphics.DrawLine(pen, 15, 37, 25, 37);
                    foreach (int fan in new[] { 16, 30 }) { e.Graphics.DrawEllipse(pen, fan - 5, 16, 10, 10); e.Graphics.DrawLine(pen, fan - 2, 19, fan + 2, 23); e.Graphics.DrawLine(pen, fan + 2, 19, fan - 2, 23); }
                    break;
                case HardwareGlyph.Windows:
                    using (SolidBrush fill = new SolidBrush(ForeColor)) { e.Graphics.FillRectangle(fill, 5, 5, 15, 15); e.Graphics.FillRectangle(fill, 23, 5, 15, 15); e.Graphics.FillRectangle(fill, 5, 23, 15, 15); e.Graphics.FillRectangle(fill, 23, 23, 15, 15); }
                    break;
            }
            }
            // Restores the transform saved before scaling, so base painting and later paints start
            // unscaled.
            e.Graphics.Restore(state);
        }
    }

    private sealed class MetricMeter : Control
    {
        private int value;
        /// <summary>
        /// Setting Value repaints the bar; ShowUsage keeps it within 0 to 100.
        /// </summary>
        public int Value { get { return value; } set { this.value = value; Invalidate(); } }
        public MetricMeter()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush track = new SolidBrush(Color.FromArgb(71, Color.White)))
            using (SolidBrush progress = new SolidBrush(Color.FromArgb(238, Color.White)))
            {
                FillCapsule(e.Graphics, track, Width - 1, Height - 1);
                // The filled part is proportional to Value and at least 1 px wide; at 0 only the
                // track is drawn.
                if (value > 0) FillCapsule(e.Graphics, progress, Math.Max(1, (Width - 1) * value / 100f), Height - 1);
            }
        }
    }

    private sealed class BatteryDetails
    {
        public string Text;
        /// <summary>
        /// Null when health could not be computed; the ring then shows a dash and the badge shows
        /// unknown.
        /// </summary>
        public Nullable<int> Health;
    }

    private sealed class BatteryRing : Control
    {
        private Nullable<int> health;
        /// <summary>
        /// Write-only; every assignment repaints the ring.
        /// </summary>
        public Nullable<int> Health { set { health = value; Invalidate(); } }
        public BatteryRing()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            DoubleBuffered = true;
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The 22 px reserve keeps the 9 px pen inside the control; the ring is centred in the
            // smaller dimension.
            int diameter = Math.Min(Width, Height) - 22;
            if (diameter <= 0) return;
            Rectangle box = new Rectangle((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen track = new Pen(ControlColor, 9))
            using (Pen value = new Pen(Color.FromArgb(125, 220, 174), 9))
            {
                e.Graphics.DrawEllipse(track, box);
                // The arc starts at the top and covers 3.6 degrees per percent, so 75% sweeps 270
                // degrees; null or 0 draws only the track.
                if (health != null && health.Value > 0) e.Graphics.DrawArc(value, box, -90, health.Value * 3.6f);
            }
            Rectangle number = new Rectangle(box.X, box.Y + diameter / 4, diameter, diameter / 3);
            // The number font is created and disposed on every paint.
            using (Font numberFont = new Font(Font.FontFamily, 18f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, health == null ? "—" : health.Value.ToString() + "%", numberFont, number, TextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Rectangle label = new Rectangle(box.X, number.Bottom, diameter, diameter / 4);
            TextRenderer.DrawText(e.Graphics, "Sức khỏe pin", Font, label, SecondaryTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    private sealed class ReleaseClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            // Both the request timeout and the read/write timeout are 15 seconds, and caching is
            // disabled for every request this client makes.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }
    }
}
