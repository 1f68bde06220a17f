/*
 * Exports the inspection sheet to PNG, to HTML and to the clipboard, and checks what each output
 * holds. WithChecklist sets known checklist states around an export, so their colours and words
 * can be looked for. Each file test calls Ui.NewDesktop first and then expects exactly one
 * PhieuKiemDinh_ file in the returned directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SheetTests
{
    // Sets the screen item to Đạt and the keyboard item to Lỗi for the work, then back.
    private static void WithChecklist(Form window, Action work)
    {
        // Items cycle Chưa test, Đạt, Lỗi, so from Chưa test one click gives Đạt and two give Lỗi.
        // Afterwards, two more clicks bring the screen item back to Chưa test and one more brings
        // the keyboard item back, even when the work throws.
        Button screen = Ui.Button(window, "Màn hình:"), keyboard = Ui.Button(window, "Bàn phím:");
        Ui.Click(screen);
        Ui.Click(keyboard);
        Ui.Click(keyboard);
        try { work(); }
        finally { Ui.Click(screen); Ui.Click(screen); Ui.Click(keyboard); }
    }

    [Fact]
    public void SavedPngIsTheDrawingWithTheChecklistColours()
    {
        Form window = Ui.Window;
        string desktop = Ui.NewDesktop();
        WithChecklist(window, delegate
        {
            Ui.Click(Ui.Button(window, "Lưu ảnh PNG"));
            // The expected size comes from drawing the report from the same data, so the saved
            // file must be that drawing at full size.
            Size drawn = Ui.Run(delegate { using (Bitmap image = (Bitmap)Ui.Call(typeof(HardwareTester), "DrawReport", Ui.Call(window, "BuildReportData"))) return image.Size; });
            using (Bitmap saved = new Bitmap(Directory.GetFiles(desktop, "PhieuKiemDinh_*.png").Single()))
            {
                Assert.Equal(drawn, saved.Size);
                Func<Color, bool> shown = delegate(Color color)
                {
                    // Every second pixel in each direction is checked, a quarter of the image, for
                    // an exact ARGB match, so the colour must appear unblended somewhere.
                    for (int y = 0; y < saved.Height; y += 2)
                        for (int x = 0; x < saved.Width; x += 2)
                            if (saved.GetPixel(x, y).ToArgb() == color.ToArgb()) return true;
                    return false;
                };
                Assert.True(shown(Color.FromArgb(24, 128, 72)), "Đạt green");
                Assert.True(shown(Color.FromArgb(180, 44, 54)), "Lỗi red");
            }
        });
    }

    [Fact]
    public void HtmlEncodesTheFieldsAndListsEveryState()
    {
        Form window = Ui.Window;
        string desktop = Ui.NewDesktop();
        TextBox tester = Ui.Field<TextBox>(window, "testerNameBox");
        // The name carries <, & and > so their HTML encoding can be checked, and it is cleared
        // afterwards.
        Ui.Run(delegate { tester.Text = "<Tú & Hòa>"; });
        WithChecklist(window, delegate { Ui.Click(Ui.Button(window, "Xuất HTML")); });
        Ui.Run(delegate { tester.Text = ""; });
        string html = File.ReadAllText(Directory.GetFiles(desktop, "PhieuKiemDinh_*.html").Single());
        Assert.Contains("&lt;Tú &amp; Hòa&gt;", html);
        Assert.DoesNotContain("<Tú", html);
        Assert.Contains("Màn hình: Đạt", html);
        Assert.Contains("Bàn phím: Lỗi", html);
        Assert.Contains("Loa: Chưa test", html);
        Assert.Contains("LENOVO ThinkPad T480", html);
        // The detail section is present here because this window has read its data.
        Assert.Contains("Thông tin chi tiết", html);
    }

    [Fact]
    public void CopyImagePutsTheSheetOnTheClipboard()
    {
        Form window = Ui.Window;
        // Text is put on the clipboard first, so its absence afterwards shows the image replaced
        // it.
        Ui.Run(delegate { Clipboard.SetText("trống"); });
        Ui.Post(delegate { Ui.Call(Ui.Button(window, "Copy ảnh phiếu"), "OnClick", EventArgs.Empty); });
        // The confirmation box is modal; closing it ends the click.
        Ui.OpenedForm(form => form != window && form.Modal).Close();
        Assert.StartsWith("Đã copy ảnh phiếu test!", Ui.Run(delegate { return Ui.Status(window); }));
        // Mono's clipboard offers the image to other programs only (as an X pixmap), so its
        // presence is what can be checked here.
        Assert.True(Ui.Run(delegate { return Clipboard.ContainsImage() && !Clipboard.ContainsText(); }));
    }

    [Fact]
    public void ExportWorksBeforeAnyRefresh()
    {
        string desktop = Ui.NewDesktop();
        Form fresh = Ui.Run(delegate { return (Form)Activator.CreateInstance(typeof(WinDesk), true); });
        try
        {
            Ui.Click(Ui.Button(fresh, "Xuất HTML"));
            string html = File.ReadAllText(Directory.GetFiles(desktop, "PhieuKiemDinh_*.html").Single());
            Assert.Contains("Loa: Chưa test", html);
            // A window that was never refreshed still exports, with the default checklist states
            // and no detail section.
            Assert.DoesNotContain("Thông tin chi tiết", html);
        }
        finally { Ui.Run(delegate { fresh.Dispose(); }); }
    }
}
