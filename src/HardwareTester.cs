/*
 * Reads disk health and flagged devices through WMI queries sent by WinDesk.Read. It turns a
 * caller-filled ReportCardData into an inspection sheet, either as a drawn bitmap (for the
 * clipboard or a Desktop PNG) or as a Desktop HTML page. It also opens the interactive screen,
 * keyboard and touch tests and plays speaker tones. SheetRows, BadgeColor and StateColor feed both
 * the HTML and the bitmap, so the two list the same fields in the same colours. The bitmap is
 * sized and painted by one PaintReport routine that runs twice. Two static fields hold shared
 * state: the bitmap last put on the clipboard and the single tone player, so each new copy or tone
 * releases the previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Media;
using System.Text;
using System.Windows.Forms;

// The test page's work: storage health, the driver scan, the inspection sheet and the live
// screen, keyboard, touch and speaker tests.
internal static class HardwareTester
{
    /// <summary>
    /// Every sheet bitmap is SheetWidth pixels wide. SheetMargin is the left inset, the right edge
    /// where chips wrap (900 − 32 = 868) and the padding added below the last chip row.
    /// </summary>
    private const int SheetWidth = 900, SheetMargin = 32;
    private static readonly Color PassColor = Color.FromArgb(24, 128, 72);
    private static readonly Color FailColor = Color.FromArgb(180, 44, 54);
    /// <summary>
    /// The bitmap last put on the clipboard, kept until the next copy disposes it; null before the
    /// first copy.
    /// </summary>
    private static Bitmap clipboardImage;
    /// <summary>
    /// The one tone that may be playing: PlaySpeakerTone stops and disposes any earlier player
    /// first, and StopSpeakerTone sets this back to null.
    /// </summary>
    private static SoundPlayer tonePlayer;

    /// <summary>
    /// The result of ReadStorageHealth: Summary is a single verdict line, and Details holds one
    /// block per disk with blank lines between them.
    /// </summary>
    internal sealed class StorageHealthInfo
    {
        public string Summary;
        public string Details;
        // 1 good, 2 warning, 3 failing, 0 unknown, as the badges colour it.
        public int Level;
    }

    /// <summary>
    /// Everything one inspection sheet shows, filled in by the caller and only read by the three
    /// outputs. A null string prints as empty in the HTML and as a dash in a row of the image.
    /// </summary>
    internal sealed class ReportCardData
    {
        public string AppVersion;
        public string MachineModel;
        public string Serial;
        public string Cpu;
        public string Ram;
        public string Gpu;
        public string Screen;
        public string Battery;
        public string StorageHealth;
        public string DriverSummary;
        public string TesterName;
        public string ConditionNote;
        // Null before the first refresh.
        public string FullReportText;
        /// <summary>
        /// Checklist pairs an item name with its state, whose exact text picks the chip colour
        /// through StateColor; Badges pair a label with a level read by BadgeColor. Either list may
        /// be null and then yields no chips.
        /// </summary>
        public List<KeyValuePair<string, string>> Checklist;
        public List<KeyValuePair<string, int>> Badges;
    }

    // Storage Spaces' view of each physical disk: its health, and the reliability counters where
    // the drive reports them.
    public static StorageHealthInfo ReadStorageHealth()
    {
        const string scope = @"root\Microsoft\Windows\Storage";
        // Counters are grouped by DeviceId so each disk can look up its own. A disk with no
        // counter row gets an empty group, and FirstOrDefault then gives null.
        var counters = WinDesk.Read("SELECT DeviceId,Wear,Temperature,PowerOnHours FROM MSFT_StorageReliabilityCounter", delegate(ManagementObject row)
        {
            return new { Id = Convert.ToString(row["DeviceId"]), Wear = row["Wear"], Temperature = row["Temperature"], Hours = row["PowerOnHours"] };
        }, scope).ToLookup(row => row.Id);
        var disks = WinDesk.Read("SELECT DeviceId,FriendlyName,MediaType,Size,HealthStatus FROM MSFT_PhysicalDisk", delegate(ManagementObject row)
        {
            // HealthStatus 0 is healthy, 1 warning, 2 unhealthy; anything else, or none, is unknown.
            int health = row["HealthStatus"] == null ? 5 : Convert.ToInt32(row["HealthStatus"]);
            // Level moves HealthStatus up one step to the badge scale: 0 becomes 1 (good) and 2
            // becomes 3 (failing), while the 5 used for a missing value falls outside 0–2 and
            // becomes 0. A missing FriendlyName, MediaType or Size converts to an empty string or
            // 0, not an exception.
            return new { Id = Convert.ToString(row["DeviceId"]), Name = Convert.ToString(row["FriendlyName"]).Trim(), Media = Convert.ToInt32(row["MediaType"]), Size = Convert.ToDouble(row["Size"]), Level = health >= 0 && health <= 2 ? health + 1 : 0 };
        }, scope);
        if (disks.Count == 0)
        {
            // With no physical disk returned, the result is level 0 with an explanatory text
            // instead of an empty Details.
            return new StorageHealthInfo { Summary = "Ổ cứng: Chưa rõ", Details = "Không đọc được sức khỏe ổ cứng (Windows không trả về thông tin Storage).", Level = 0 };
        }

        // Indexed by Level, so the order must follow the 0–3 scale.
        string[] states = new[] { "Chưa rõ", "Tốt", "Cảnh báo", "Sắp hỏng" };
        List<string> blocks = new List<string>();
        foreach (var disk in disks)
        {
            // MediaType 3, 4 and 5 name HDD, SSD and SCM; any other code leaves this part empty,
            // and the filter on the next line drops it.
            string media = disk.Media == 4 ? "SSD" : (disk.Media == 3 ? "HDD" : (disk.Media == 5 ? "SCM" : ""));
            // Size is in bytes and shown as decimal gigabytes with at most one decimal in the
            // current culture's format. For example, 512110190592 bytes gives 512.1 GB and
            // 500000000000 gives 500 GB. Empty parts are dropped so no stray separators appear.
            string title = string.Join(" · ", new[] { disk.Name, media, disk.Size > 0 ? (disk.Size / 1e9).ToString("0.#") + " GB" : "" }.Where(value => value != ""));
            List<string> facts = new List<string> { "Tình trạng: " + states[disk.Level] };
            var counter = counters[disk.Id].FirstOrDefault();
            if (counter != null && counter.Wear != null) facts.Add("Hao mòn: " + counter.Wear + "%");
            // A temperature of 0 means the drive doesn't report one.
            if (counter != null && counter.Temperature != null && Convert.ToInt32(counter.Temperature) > 0) facts.Add("Nhiệt độ: " + counter.Temperature + " °C");
            // N0 shows the hours with the culture's thousands grouping and no decimals.
            if (counter != null && counter.Hours != null) facts.Add("Đã chạy: " + Convert.ToUInt64(counter.Hours).ToString("N0") + " giờ");
            // Each disk becomes a title line followed by one line of facts.
            blocks.Add(title + "\r\n" + string.Join(" · ", facts));
        }
        // The worst disk sets the verdict.
        int level = disks.Max(disk => disk.Level);
        // Unknown is 0, so an unknown disk next to a known one never changes the verdict. Levels 0
        // and 1 give the good verdict; levels 1 and 3 give the failing one.
        return new StorageHealthInfo { Summary = "Ổ cứng: " + states[level], Details = string.Join("\r\n\r\n", blocks), Level = level };
    }

    // One line per Plug and Play device that Device Manager flags, with its error code.
    public static List<string> CheckDriverIssues()
    {
        // The WHERE clause keeps only devices with a nonzero ConfigManagerErrorCode, so an empty
        // list means nothing is flagged. A device with a blank Name is listed by its DeviceID
        // instead.
        return WinDesk.Read("SELECT Name,DeviceID,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", delegate(ManagementObject row)
        {
            string name = Convert.ToString(row["Name"]).Trim();
            return (name == "" ? Convert.ToString(row["DeviceID"]) : name) + " (mã lỗi " + Convert.ToString(row["ConfigManagerErrorCode"]) + ")";
        });
    }

    /// <summary>
    /// Draws a fresh sheet and puts it on the clipboard. The bitmap then belongs to clipboardImage,
    /// not to the caller.
    /// </summary>
    public static void CopyReportImageToClipboard(ReportCardData data)
    {
        Bitmap image = DrawReport(data);
        Clipboard.SetImage(image);
        // Mono's clipboard reads the image only when asked for it, so the bitmap stays alive until
        // the next copy replaces it.
        if (clipboardImage != null) clipboardImage.Dispose();
        clipboardImage = image;
    }

    /// <summary>
    /// Draws the sheet, writes it as a PNG on the Desktop and returns the full path. The bitmap is
    /// disposed as soon as it is saved.
    /// </summary>
    public static string SaveReportPng(ReportCardData data)
    {
        string fileName = SheetFile(".png");
        using (Bitmap image = DrawReport(data)) image.Save(fileName, ImageFormat.Png);
        return fileName;
    }

    /// <summary>
    /// Builds the sheet as one self-contained HTML page with inline styles and the image's rows and
    /// colours, writes it to the Desktop and returns the path.
    /// </summary>
    public static string ExportReportHtml(ReportCardData data)
    {
        // Only the markup characters are escaped, so the Vietnamese text stays readable in the file.
        Func<string, string> encode = delegate(string value) { return (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); };
        // e also turns CRLF into <br> for table cells and chips. The full report goes through
        // encode alone, because its <pre> block keeps line breaks by itself.
        Func<string, string> e = delegate(string value) { return encode(value).Replace("\r\n", "<br>"); };
        StringBuilder html = new StringBuilder();
        // print-color-adjust keeps the chip backgrounds when the page is printed, and the print
        // rule removes the body margin.
        html.Append("<!DOCTYPE html>\n<html lang=\"vi\"><head><meta charset=\"utf-8\"><title>Phiếu kiểm định laptop</title>\n<style>")
            .Append("body{font-family:'Segoe UI',Arial,sans-serif;color:#1c1f2c;max-width:820px;margin:24px auto;}h1{margin:0;color:#5940c2;}")
            .Append("table{width:100%;border-collapse:collapse;margin:12px 0;}td{border-bottom:1px solid #ccd;padding:6px;vertical-align:top;}td:first-child{width:170px;color:#555;}")
            .Append(".chip{display:inline-block;color:#fff;padding:4px 10px;margin:3px;border-radius:12px;-webkit-print-color-adjust:exact;print-color-adjust:exact;}")
            .Append("pre{white-space:pre-wrap;font-size:12px;border-top:1px solid #ccd;padding-top:8px;}@media print{body{margin:0;}button{display:none;}}</style></head><body>\n");
        // The timestamp is the moment of export, not of the tests.
        html.Append("<h1>PHIẾU KIỂM ĐỊNH LAPTOP</h1><p>PelvaNix.example · WinDesk v").Append(e(data.AppVersion)).Append(" · ").Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm")).Append("</p>\n<table>\n");
        foreach (KeyValuePair<string, string> row in SheetRows(data))
            html.Append("<tr><td>").Append(e(row.Key)).Append("</td><td>").Append(e(row.Value)).Append("</td></tr>\n");
        html.Append("</table>\n<h3>Đánh giá nhanh</h3><p>");
        // A null list leaves an empty paragraph under its heading; ColorTranslator.ToHtml turns
        // each colour into a CSS value.
        foreach (KeyValuePair<string, int> badge in data.Badges ?? new List<KeyValuePair<string, int>>())
            html.Append("<span class=\"chip\" style=\"background:").Append(ColorTranslator.ToHtml(BadgeColor(badge.Value))).Append("\">").Append(e(badge.Key)).Append("</span>");
        html.Append("</p>\n<h3>Checklist</h3><p>");
        foreach (KeyValuePair<string, string> item in data.Checklist ?? new List<KeyValuePair<string, string>>())
            html.Append("<span class=\"chip\" style=\"background:").Append(ColorTranslator.ToHtml(StateColor(item.Value))).Append("\">").Append(e(item.Key)).Append(": ").Append(e(item.Value)).Append("</span>");
        // Here the tester and the condition note come after the chips, while the image lists them
        // among the main rows.
        html.Append("</p>\n<table><tr><td>Nhân viên test</td><td>").Append(e(data.TesterName)).Append("</td></tr><tr><td>Ghi chú ngoại hình</td><td>").Append(e(data.ConditionNote)).Append("</td></tr></table>\n");
        // The detailed section appears only once a refresh has set the text.
        if (data.FullReportText != null) html.Append("<h3>Thông tin chi tiết</h3><pre>").Append(encode(data.FullReportText)).Append("</pre>\n");
        html.Append("</body></html>\n");
        string fileName = SheetFile(".html");
        // UTF-8 without a byte-order mark; the meta charset in the head already declares the
        // encoding.
        File.WriteAllText(fileName, html.ToString(), new UTF8Encoding(false));
        return fileName;
    }

    // A file on the Desktop, created if missing, named by the date and time.
    private static string SheetFile(string extension)
    {
        // DoNotVerify returns the Desktop path even when the folder doesn't exist yet.
        // CreateDirectory then makes it, and does nothing if it is already there.
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        Directory.CreateDirectory(folder);
        // The name carries the time to the second, in the yyyyMMdd_HHmmss pattern, before the
        // extension.
        return Path.Combine(folder, "PhieuKiemDinh_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension);
    }

    /// <summary>
    /// The machine rows in the order both formats show them. A new list is built on each call
    /// because PaintReport appends the tester and note rows to its copy.
    /// </summary>
    private static List<KeyValuePair<string, string>> SheetRows(ReportCardData data)
    {
        return new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Máy", data.MachineModel), new KeyValuePair<string, string>("Mã máy", data.Serial),
            new KeyValuePair<string, string>("CPU", data.Cpu), new KeyValuePair<string, string>("RAM", data.Ram),
            new KeyValuePair<string, string>("GPU", data.Gpu), new KeyValuePair<string, string>("Màn hình", data.Screen),
            new KeyValuePair<string, string>("Pin", data.Battery), new KeyValuePair<string, string>("Sức khỏe ổ cứng", data.StorageHealth),
            new KeyValuePair<string, string>("Driver", data.DriverSummary)
        };
    }

    // Badge levels map to colours: 1 green, 2 amber, 3 red, and any other value the neutral one.
    internal static Color BadgeColor(int level)
    {
        return level == 1 ? Color.FromArgb(22, 118, 68) : (level == 2 ? Color.FromArgb(166, 112, 18) : (level == 3 ? Color.FromArgb(178, 42, 54) : WinDesk.ControlColor));
    }

    // A checklist state's colour, on the test page and on the sheet.
    internal static Color StateColor(string state)
    {
        // Only the two exact state strings match, diacritics included; any other state, or null,
        // gets the neutral colour.
        return state == "Đạt" ? PassColor : (state == "Lỗi" ? FailColor : WinDesk.ControlColor);
    }

    // The sheet is drawn twice: once on a scratch bitmap to learn its height, then for real.
    private static Bitmap DrawReport(ReportCardData data)
    {
        // Only the family of the created font is used; PaintReport makes its own sizes from it.
        using (AppFonts fonts = new AppFonts())
        using (Font font = fonts.Create())
        {
            int height;
            // A 1×1 bitmap is enough for the first pass, because only the Graphics measurements
            // matter there. The same rows, fonts and width give the same height in the second
            // pass.
            using (Bitmap scratch = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(scratch))
                height = PaintReport(graphics, data, font);
            // The caller owns the returned bitmap and must dispose it.
            Bitmap image = new Bitmap(SheetWidth, height);
            using (Graphics graphics = Graphics.FromImage(image)) PaintReport(graphics, data, font);
            return image;
        }
    }

    private static int PaintReport(Graphics graphics, ReportCardData data, Font font)
    {
        // Clear fills the whole bitmap with the surface colour, so the background doesn't depend
        // on a new Bitmap's transparent pixels.
        graphics.Clear(WinDesk.SurfaceColor);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using (Font body = new Font(font.FontFamily, 11f))
        using (Font bold = new Font(font.FontFamily, 11f, FontStyle.Bold))
        using (Font title = new Font(font.FontFamily, 20f, FontStyle.Bold))
        using (SolidBrush text = new SolidBrush(Color.White))
        using (SolidBrush secondary = new SolidBrush(WinDesk.SecondaryTextColor))
        using (SolidBrush accent = new SolidBrush(WinDesk.AccentColor))
        {
            // A 96-pixel accent band holds the title at y 16 and the version line at y 60. The
            // rows start 20 pixels below the band, at 116.
            graphics.FillRectangle(accent, 0, 0, SheetWidth, 96);
            graphics.DrawString("PHIẾU KIỂM ĐỊNH LAPTOP", title, text, SheetMargin, 16);
            graphics.DrawString("PelvaNix.example · WinDesk v" + data.AppVersion + " · " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), body, text, SheetMargin, 60);
            float y = 116;
            List<KeyValuePair<string, string>> rows = SheetRows(data);
            rows.Add(new KeyValuePair<string, string>("Nhân viên test", data.TesterName));
            rows.Add(new KeyValuePair<string, string>("Ghi chú ngoại hình", data.ConditionNote));
            foreach (KeyValuePair<string, string> row in rows)
            {
                // Values start 170 pixels in and wrap within the remaining 666 pixels (900 − 64 −
                // 170). The 10000 height only keeps long text from being clipped.
                RectangleF value = new RectangleF(SheetMargin + 170, y, SheetWidth - 2 * SheetMargin - 170, 10000);
                string shown = String.IsNullOrWhiteSpace(row.Value) ? "—" : row.Value;
                graphics.DrawString(row.Key, bold, secondary, SheetMargin, y);
                graphics.DrawString(shown, body, text, value);
                // Each row advances by its wrapped height, but at least 22, plus an 8-pixel gap. A
                // one-line value moves y by 30; a value wrapped to three lines moves it by about
                // three line heights plus 8.
                y += Math.Max(22, graphics.MeasureString(shown, body, (int)value.Width).Height) + 8;
            }
            // Each chip block starts 8 pixels below the content above it. The y after the
            // checklist, plus the margin and rounded up, becomes the bitmap height.
            y = PaintChips(graphics, "Đánh giá nhanh", (data.Badges ?? new List<KeyValuePair<string, int>>()).Select(badge => new KeyValuePair<string, Color>(badge.Key, BadgeColor(badge.Value))), bold, text, y + 8);
            y = PaintChips(graphics, "Checklist", (data.Checklist ?? new List<KeyValuePair<string, string>>()).Select(item => new KeyValuePair<string, Color>(item.Key + ": " + item.Value, StateColor(item.Value))), bold, text, y + 8);
            return (int)Math.Ceiling(y + SheetMargin);
        }
    }

    // Coloured chips that wrap across the sheet under a heading; returns the y below them.
    private static float PaintChips(Graphics graphics, string heading, IEnumerable<KeyValuePair<string, Color>> chips, Font font, Brush text, float y)
    {
        // The heading is at y and the chips start 30 below it. Each chip is 32 high with 12 pixels
        // of padding on each side of its text.
        graphics.DrawString(heading, font, text, SheetMargin, y);
        y += 30;
        float x = SheetMargin;
        foreach (KeyValuePair<string, Color> chip in chips)
        {
            SizeF size = graphics.MeasureString(chip.Key, font);
            float chipWidth = size.Width + 24;
            // A chip that would pass the right edge (868) starts a new row 40 lower, unless it is
            // already first in its row. An over-wide chip is then drawn alone and overflows
            // instead of wrapping without end. For example, a chip 200 wide at x 700 would end at
            // 900, so it wraps.
            if (x + chipWidth > SheetWidth - SheetMargin && x > SheetMargin) { x = SheetMargin; y += 40; }
            using (SolidBrush fill = new SolidBrush(chip.Value)) graphics.FillRectangle(fill, x, y, chipWidth, 32);
            // Centres the text vertically in the 32-pixel chip.
            graphics.DrawString(chip.Key, font, text, x + 12, y + (32 - size.Height) / 2);
            x += chipWidth + 8;
        }
        // Leaves room for the last 32-pixel row plus 12. An empty chip list still returns the
        // starting y plus 74.
        return y + 44;
    }

    // Seven full-screen colours show dead pixels, bleed and uneven backlight; a click or key
    // moves on, Esc or the last colour closes.
    public static void ShowScreenTest(Form owner)
    {
        // Index 0 is the starting colour, and shown counts the colours already passed.
        Color[] colors = new[] { Color.White, Color.Black, Color.Red, Color.Lime, Color.Blue, Color.Gray, Color.Yellow };
        int shown = 0;
        // Covers the whole screen the owner is on and stays on top. It isn't modal, so the method
        // returns at once.
        Form form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Screen.FromControl(owner).Bounds, BackColor = colors[0], TopMost = true, ShowInTaskbar = false, KeyPreview = true, Cursor = Cursors.Cross };
        Action next = delegate
        {
            // After Yellow, shown becomes 7, which equals the length, so the form closes instead
            // of indexing past the array.
            if (++shown >= colors.Length) form.Close(); else form.BackColor = colors[shown];
        };
        form.MouseClick += delegate { next(); };
        // Every other key that reaches KeyDown moves on, just like a click.
        form.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) form.Close(); else next(); };
        form.Show(owner);
    }

    /// <summary>
    /// Opens the keyboard test without blocking; the given font is used for both the key captions
    /// and the header.
    /// </summary>
    public static void ShowKeyboardTest(Form owner, Font font)
    {
        new KeyboardTestForm(font).Show(owner);
    }

    // A grid of cells over the screen; each cell the pointer drags across is filled.
    public static void ShowTouchTest(Form owner)
    {
        const int columns = 16, rows = 10;
        // done marks the filled cells and count keeps their number. Both live in closures of this
        // call, so each new test window starts from zero.
        bool[,] done = new bool[columns, rows];
        int count = 0;
        Form form = new SmoothForm { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Screen.FromControl(owner).Bounds, BackColor = WinDesk.SurfaceColor, ForeColor = Color.White, TopMost = true, ShowInTaskbar = false, KeyPreview = true, Text = "Test cảm ứng · 0/" + (columns * rows) + " ô" };
        Action<Point> touch = delegate(Point point)
        {
            // Integer scaling maps a point to its cell. On a client 1920 pixels wide, x 1919 gives
            // 1919×16/1920 = 15, the last column. Math.Max prevents a division by zero on a
            // zero-sized client.
            int column = point.X * columns / Math.Max(1, form.ClientSize.Width), row = point.Y * rows / Math.Max(1, form.ClientSize.Height);
            // Points outside the client area give out-of-range cells and are ignored. A cell
            // already done isn't counted again and causes no repaint.
            if (column < 0 || row < 0 || column >= columns || row >= rows || done[column, row]) return;
            done[column, row] = true;
            count++;
            form.Text = "Test cảm ứng · " + count + "/" + (columns * rows) + " ô";
            form.Invalidate();
        };
        form.MouseDown += delegate(object sender, MouseEventArgs e) { touch(e.Location); };
        // A move counts only while a button is held, so hovering fills nothing; MouseDown covers a
        // tap that never moves.
        form.MouseMove += delegate(object sender, MouseEventArgs e) { if (e.Button != MouseButtons.None) touch(e.Location); };
        form.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) form.Close(); };
        form.Paint += delegate(object sender, PaintEventArgs e)
        {
            // Cell sizes are floats so the grid spans the whole screen even when its size isn't a
            // multiple of 16 or 10.
            float cellWidth = form.ClientSize.Width / (float)columns, cellHeight = form.ClientSize.Height / (float)rows;
            using (SolidBrush fill = new SolidBrush(PassColor))
            using (Pen grid = new Pen(WinDesk.ControlColor))
                for (int column = 0; column < columns; column++)
                    for (int row = 0; row < rows; row++)
                    {
                        if (done[column, row]) e.Graphics.FillRectangle(fill, column * cellWidth, row * cellHeight, cellWidth, cellHeight);
                        e.Graphics.DrawRectangle(grid, column * cellWidth, row * cellHeight, cellWidth, cellHeight);
                    }
            // The form is borderless, so the progress held in Text is drawn onto it here.
            e.Graphics.DrawString(form.Text + " · Kéo tay / chuột qua mọi ô · Esc để thoát", form.Font, Brushes.White, 12, 8);
        };
        form.Show(owner);
    }

    // -1 left only, 1 right only, 0 both. The tone is made in memory as 16-bit stereo PCM.
    public static void PlaySpeakerTone(int channel)
    {
        // Three seconds at 44100 samples a second gives 132300 frames of 4 bytes each (two 16-bit
        // channels), 529200 data bytes in all.
        const int rate = 44100, seconds = 3;
        int samples = rate * seconds;
        // The writer leaves the stream open so SoundPlayer can read it afterwards.
        MemoryStream wave = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(wave, Encoding.ASCII, true))
        {
            // The RIFF size counts everything after it: the 36 header bytes plus the data, so 36 +
            // 529200 = 529236.
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples * 4); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk gives a length of 16, format 1 (PCM), 2 channels, 44100 Hz, 176400
            // bytes a second, 4-byte frames and 16 bits a sample.
            writer.Write(16); writer.Write((short)1); writer.Write((short)2); writer.Write(rate); writer.Write(rate * 4); writer.Write((short)4); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples * 4);
            for (int index = 0; index < samples; index++)
            {
                // A 440 Hz sine, faded in and out over 50 ms so the speaker doesn't click.
                double fade = Math.Min(1.0, Math.Min(index, samples - index) / (rate * 0.05));
                // fade rises over the first 2205 samples and falls over the last 2205; at sample
                // 1102 it is 0.5. The sine is scaled to half of full scale, so it peaks near
                // ±16383.
                short sample = (short)(Math.Sin(2 * Math.PI * 440 * index / rate) * 0.5 * fade * short.MaxValue);
                // Each frame is written left then right. Channel −1 gives the tone and a silent
                // right, 1 a silent left and the tone, and 0 the tone on both.
                writer.Write(channel <= 0 ? sample : (short)0);
                writer.Write(channel >= 0 ? sample : (short)0);
            }
        }
        // Rewinds so SoundPlayer reads from the RIFF header and not from the end of the written
        // data.
        wave.Position = 0;
        // Keeps only one tone playing: the previous player is stopped and disposed before the new
        // one starts.
        StopSpeakerTone();
        tonePlayer = new SoundPlayer(wave);
        // Play returns at once, and the tone plays in the background.
        tonePlayer.Play();
    }

    public static void StopSpeakerTone()
    {
        // Does nothing when no tone has started or it has already been stopped.
        if (tonePlayer == null) return;
        tonePlayer.Stop();
        tonePlayer.Dispose();
        tonePlayer = null;
    }

    // Repainted off-screen, so filling a cell doesn't flicker.
    private sealed class SmoothForm : Form
    {
        public SmoothForm() { DoubleBuffered = true; }
    }

    // A laptop keyboard drawn to scale; each key pressed turns green and stays so.
    private sealed class KeyboardTestForm : Form
    {
        /// <summary>
        /// keys and labels are filled together, so one index gives a key's code, rectangle and
        /// caption. A code may appear twice: both Shifts, both Ctrls and both Alts.
        /// </summary>
        private readonly List<KeyValuePair<Keys, RectangleF>> keys = new List<KeyValuePair<Keys, RectangleF>>();
        private readonly List<string> labels = new List<string>();
        /// <summary>
        /// Codes pressed at least once. Two keys that share a code light up together.
        /// </summary>
        private readonly HashSet<Keys> pressed = new HashSet<Keys>();
        /// <summary>
        /// Distinct codes left to press: 77 keys are drawn, but the repeated Shift, Ctrl and Alt
        /// leave 74.
        /// </summary>
        private readonly int total;

        public KeyboardTestForm(Font font)
        {
            Font = font;
            BackColor = WinDesk.SurfaceColor;
            ForeColor = Color.White;
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterParent;
            // A key unit is 56 pixels and the widest rows are 15 units. That makes the client 880
            // by 426, with 20-pixel side margins.
            ClientSize = new Size(15 * 56 + 40, 6 * 56 + 90);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            string[] rows =
            {
                "Esc:Escape F1:F1 F2:F2 F3:F3 F4:F4 F5:F5 F6:F6 F7:F7 F8:F8 F9:F9 F10:F10 F11:F11 F12:F12 Del:Delete:2",
                "`:Oemtilde 1:D1 2:D2 3:D3 4:D4 5:D5 6:D6 7:D7 8:D8 9:D9 0:D0 -:OemMinus =:Oemplus Backspace:Back:2",
                "Tab:Tab:1.5 Q:Q W:W E:E R:R T:T Y:Y U:U I:I O:O P:P [:OemOpenBrackets ]:Oem6 \\:Oem5:1.5",
                "Caps:CapsLock:1.75 A:A S:S D:D F:F G:G H:H J:J K:K L:L ;:Oem1 ':Oem7 Enter:Return:2.25",
                "Shift:ShiftKey:2.25 Z:Z X:X C:C V:V B:B N:N M:M ,:Oemcomma .:OemPeriod /:OemQuestion Shift:ShiftKey:2.75",
                "Ctrl:ControlKey:1.5 Win:LWin:1.25 Alt:Menu:1.25 Space:Space:4.25 Alt:Menu:1.25 Ctrl:ControlKey:1.5 ←:Left ↑:Up ↓:Down →:Right"
            };
            for (int row = 0; row < rows.Length; row++)
            {
                float x = 20;
                foreach (string key in rows[row].Split(' '))
                {
                    // label:KeyName[:width in key units]; the label itself may be a colon-free symbol.
                    string[] parts = key.Split(':');
                    // InvariantCulture keeps 1.5 parsing as one and a half where the culture uses
                    // a decimal comma. For example, Tab:Tab:1.5 draws a key 78 wide (1.5×56 − 6)
                    // and moves x on by 84.
                    float width = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : 1f;
                    // Names must match Keys members exactly or Enum.Parse throws. Each key is 6
                    // pixels narrower and shorter than its slot, which leaves a gap.
                    keys.Add(new KeyValuePair<Keys, RectangleF>((Keys)Enum.Parse(typeof(Keys), parts[1]), new RectangleF(x, 70 + row * 56, width * 56 - 6, 50)));
                    labels.Add(parts[0]);
                    x += width * 56;
                }
            }
            total = keys.Select(key => key.Key).Distinct().Count();
            UpdateCount();
        }

        // Keys such as Tab, arrows and Alt never reach KeyDown, so every key is taken here.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // keyData also carries modifier flags; the mask keeps only the key itself, so Shift+A
            // counts as A.
            Keys code = keyData & Keys.KeyCode;
            // Windows reports the left and right modifier keys under one code.
            if (code == Keys.LShiftKey || code == Keys.RShiftKey) code = Keys.ShiftKey;
            if (code == Keys.LControlKey || code == Keys.RControlKey) code = Keys.ControlKey;
            if (code == Keys.LMenu || code == Keys.RMenu) code = Keys.Menu;
            // Only one Win key is drawn, so the right one counts for it.
            if (code == Keys.RWin) code = Keys.LWin;
            // Keys not on the layout are ignored, and a key already pressed changes nothing, so
            // holding or repeating a key causes no repaint.
            if (keys.Any(key => key.Key == code) && pressed.Add(code))
            {
                UpdateCount();
                Invalidate();
            }
            // Returning true marks every key as handled, so none goes on to the form's usual key
            // handling.
            return true;
        }

        private void UpdateCount()
        {
            // Text also feeds the line that OnPaint draws, so the count shows in the title bar and
            // in the window.
            Text = "Test bàn phím · Đã test " + pressed.Count + "/" + total + " phím";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Text + " · bấm lần lượt từng phím, đóng cửa sổ khi xong", Font, Brushes.White, 20, 24);
            using (SolidBrush done = new SolidBrush(PassColor))
            using (SolidBrush waiting = new SolidBrush(WinDesk.ControlColor))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                for (int index = 0; index < keys.Count; index++)
                {
                    // A pressed code fills every rectangle that carries it.
                    e.Graphics.FillRectangle(pressed.Contains(keys[index].Key) ? done : waiting, keys[index].Value);
                    e.Graphics.DrawString(labels[index], Font, Brushes.White, keys[index].Value, center);
                }
        }
    }
}
