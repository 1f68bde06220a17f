/*
 * Drives the app's hardware test forms and speaker buttons live. Each form test opens a form from
 * the main window, feeds it synthetic mouse and key events through its protected handlers, and
 * checks the form's title, colour, bounds or disposal. The sound tests point WINDESK_SOUND_FILE at
 * a fresh temporary WAV path and click a speaker button. They then wait until the file stops
 * growing and measure the loudness of each channel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LiveTests
{
    [Fact]
    public void ScreenTestCoversTheScreenAndStepsThroughColours()
    {
        Form window = Ui.Window;
        Ui.Click(Ui.Button(window, "Test màn hình"));
        // The test form is found as the borderless form owned by the main window.
        Form test = Ui.OpenedForm(form => form.Owner == window && form.FormBorderStyle == FormBorderStyle.None);
        Assert.Equal(Ui.Run(delegate { return Screen.FromControl(window).Bounds; }), Ui.Run(delegate { return test.Bounds; }));
        Color first = Ui.Run(delegate { return test.BackColor; });
        // One left click at (10, 10) must change the background colour, and Escape must then
        // dispose the form.
        Ui.Run(delegate { Ui.Call(test, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0)); });
        Assert.NotEqual(first, Ui.Run(delegate { return test.BackColor; }));
        Ui.Run(delegate { Ui.Call(test, "OnKeyDown", new KeyEventArgs(Keys.Escape)); });
        Assert.True(Ui.Run(delegate { return test.IsDisposed; }));
    }

    [Fact]
    public void KeyboardTestMarksEachKeyPressed()
    {
        Form window = Ui.Window;
        Ui.Click(Ui.Button(window, "Test bàn phím"));
        Form test = Ui.OpenedForm(form => form.Text.StartsWith("Test bàn phím"));
        try
        {
            Assert.Contains("Đã test 0/", Ui.Run(delegate { return test.Text; }));
            // There are four presses with A twice, and the title must go from 0 to 3, so a
            // repeated key is counted once. Shift is sent as the left-shift key code combined with
            // the Shift modifier flag.
            foreach (Keys key in new[] { Keys.A, Keys.Tab, Keys.LShiftKey | Keys.Shift, Keys.A })
                Ui.Run(delegate { Message message = new Message(); return Ui.Call(test, "ProcessCmdKey", message, key); });
            Assert.Contains("Đã test 3/", Ui.Run(delegate { return test.Text; }));
        }
        finally { Ui.Run(delegate { test.Close(); }); }
    }

    [Fact]
    public void TouchTestFillsTheCellsDraggedOver()
    {
        Form window = Ui.Window;
        Ui.Click(Ui.Button(window, "Test cảm ứng"));
        Form test = Ui.OpenedForm(form => form.Text.StartsWith("Test cảm ứng"));
        int width = Ui.Run(delegate { return test.ClientSize.Width; });
        // A move with no button pressed comes before the press at x = 1. The drag then steps 20 px
        // at a time along y = 5 up to the right edge.
        Ui.Run(delegate { Ui.Call(test, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, width / 2, 5, 0)); });
        Ui.Run(delegate { Ui.Call(test, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1, 5, 0)); });
        for (int x = 1; x < width; x += 20)
            Ui.Run(delegate { Ui.Call(test, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x, 5, 0)); });
        // The title counts filled cells out of all cells, and the one line dragged over must fill
        // 16 of the 160.
        Assert.Equal("Test cảm ứng · 16/160 ô", Ui.Run(delegate { return test.Text; }));
        Ui.Run(delegate { Ui.Call(test, "OnKeyDown", new KeyEventArgs(Keys.Escape)); });
        Assert.True(Ui.Run(delegate { return test.IsDisposed; }));
    }

    // Root mean square of each channel of a 16-bit stereo WAV file, as fractions of full scale.
    private static double[] ChannelLevels(string file)
    {
        byte[] wave = File.ReadAllBytes(file);
        double[] sums = new double[2];
        // The first 44 bytes are skipped as the header. Each frame after it holds a left and a
        // right 16-bit sample, 4 bytes in all. A file of 44 + 176400 bytes gives 44100 frames. A
        // header-only or shorter file gives zero or fewer frames, so the loop is skipped.
        int samples = (wave.Length - 44) / 4;
        for (int index = 0; index < samples * 2; index++)
        {
            // Even indices are left samples and odd ones are right. Dividing by 32768 maps
            // −32768..32767 to −1..just under 1.
            double sample = BitConverter.ToInt16(wave, 44 + index * 2) / 32768.0;
            sums[index % 2] += sample * sample;
        }
        // Math.Max keeps the division defined when there are no frames, so both levels come out as
        // 0.
        return sums.Select(sum => Math.Sqrt(sum / Math.Max(1, samples))).ToArray();
    }

    private static long WaitForSound(string file)
    {
        // Starting at −1 forces at least one read. The loop ends only when two reads 700 ms apart
        // give the same length, which the test takes to mean writing has stopped.
        long length = -1;
        Ui.WaitUntil(delegate { return File.Exists(file); }, 10);
        while (length != new FileInfo(file).Length)
        {
            length = new FileInfo(file).Length;
            Thread.Sleep(700);
        }
        return length;
    }

    [Theory]
    [InlineData("Loa Trái", true, false)]
    [InlineData("Loa Phải", false, true)]
    [InlineData("Cả 2 loa", true, true)]
    public void SpeakerButtonsSoundOnlyInTheirChannels(string button, bool left, bool right)
    {
        string file = Path.Combine(Path.GetTempPath(), "windesk-test-" + Guid.NewGuid().ToString("N") + ".wav");
        Environment.SetEnvironmentVariable("WINDESK_SOUND_FILE", file);
        Ui.Click(Ui.Button(Ui.Window, button));
        // More than 44100 four-byte frames must have been written after the header.
        Assert.True(WaitForSound(file) > 44 + 44100 * 4);
        double[] levels = ChannelLevels(file);
        Assert.Equal(left, levels[0] > 0.2);
        Assert.Equal(right, levels[1] > 0.2);
        // The quieter channel must be either loud too or exactly silent, so a faint leak into the
        // other channel fails.
        Assert.True(levels.Min() > 0.2 || levels.Min() == 0);
    }

    [Fact]
    public void StoppingEndsTheTone()
    {
        string file = Path.Combine(Path.GetTempPath(), "windesk-test-" + Guid.NewGuid().ToString("N") + ".wav");
        Environment.SetEnvironmentVariable("WINDESK_SOUND_FILE", file);
        // Closing the window, once the tone has begun, stops it: a whole tone gives 2.5 s here.
        Form window = Ui.Run(delegate { return (Form)Activator.CreateInstance(typeof(WinDesk), true); });
        Ui.Click(Ui.Button(window, "Cả 2 loa"));
        // A length past the 44-byte header shows the tone has begun before the window is disposed.
        Ui.WaitUntil(delegate { return File.Exists(file) && new FileInfo(file).Length > 44; }, 10);
        Ui.Run(delegate { window.Dispose(); });
        long played = WaitForSound(file);
        // The limit is 2 × 44100 frames after the header.
        Assert.True(played < 44 + 2 * 44100 * 4, played + " bytes played");
    }
}
