/*
 * Tests the app's update download against a local server that serves the files Publish writes to a
 * temporary release folder. Each test publishes an executable and a checksum line, then either
 * clicks the update button or calls DownloadUpdate directly. A verified download is kept under the
 * data folder, named by its hash, and is reused on the next check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Against the release-server stand-in, which needs stubs/release-server/setup.sh run as root.
public class UpdateTests : IClassFixture<UpdateTests.ReleaseServer>
{
    /// <summary>
    /// A single release folder is shared by the class and by the server process started below.
    /// </summary>
    private static readonly string Release = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "windesk-release-" + Guid.NewGuid().ToString("N"))).FullName;

    // The server runs while this class's tests do; its output is kept off the test run's.
    public sealed class ReleaseServer : IDisposable
    {
        private readonly Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Ui.RepoFile("stubs/release-server/server.py") + "\" \"" + Release + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });

        public ReleaseServer()
        {
            // Waits until port 443 on the loopback address accepts a connection, stopping early if
            // the server process has exited. The next line then fails with the server's error
            // output.
            Ui.WaitUntil(delegate { try { using (new TcpClient("127.0.0.1", 443)) return true; } catch (SocketException) { return server.HasExited; } }, 10);
            Assert.False(server.HasExited, server.HasExited ? server.StandardError.ReadToEnd() : "");
        }

        public void Dispose() { server.Kill(); server.WaitForExit(); }
    }

    /// <summary>
    /// The data folder is unique to each run, so no update kept by an earlier run is found.
    /// </summary>
    private static readonly string Installs = Path.Combine(Path.GetTempPath(), "windesk-data-" + Guid.NewGuid().ToString("N"));

    private static string Hash(byte[] data)
    {
        // Produces lowercase hex with no dashes, 64 characters long, the form the checksum file
        // carries.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static void Publish(byte[] exe, string checksum)
    {
        File.WriteAllBytes(Path.Combine(Release, "WinDesk.exe"), exe);
        File.WriteAllText(Path.Combine(Release, "WinDesk.sha256"), checksum + "\n");
        // LocalApplicationData, where the update is kept.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Installs);
    }

    private static string Download()
    {
        // The inner exception is rethrown so that Assert.Throws sees the type DownloadUpdate
        // raised.
        try { return (string)Ui.Call(typeof(WinDesk), "DownloadUpdate"); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    [Fact]
    public void SameBuildServedMeansNothingToInstall()
    {
        byte[] running = File.ReadAllBytes(Application.ExecutablePath);
        // Serving the running executable with its own hash leaves nothing to install.
        Publish(running, Hash(running));
        Form window = Ui.Window;
        Ui.Post(delegate { Ui.Call(Ui.Button(window, "Cập nhật app"), "OnClick", EventArgs.Empty); });
        Ui.OpenedForm(form => form != window && form.Modal).Close();
        Assert.Equal("Bạn đang dùng bản mới nhất (3.2.0).", Ui.Run(delegate { return Ui.Status(window); }));
    }

    [Fact]
    public void NewReleaseIsVerifiedKeptAndReused()
    {
        byte[] build = Encoding.ASCII.GetBytes("new build " + Guid.NewGuid());
        Publish(build, Hash(build));
        string kept = Download();
        // The kept copy's file name embeds the checksum.
        Assert.Equal(Path.Combine(Installs, "WinDesk", "WinDesk-" + Hash(build) + ".exe"), kept);
        Assert.Equal(build, File.ReadAllBytes(kept));
        // A second check finds the verified copy and downloads nothing: the bytes served now
        // would fail the checksum.
        Publish(Encoding.ASCII.GetBytes("other"), Hash(build));
        Assert.Equal(kept, Download());
    }

    [Fact]
    public void DownloadThatFailsItsChecksumIsDropped()
    {
        // The served bytes do not match the published hash, so the download must fail and leave no
        // .tmp file behind.
        Publish(Encoding.ASCII.GetBytes("tampered"), Hash(Encoding.ASCII.GetBytes("genuine " + Guid.NewGuid())));
        Assert.StartsWith("File tải về chưa khớp checksum", Assert.Throws<InvalidDataException>(() => Download()).Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(Installs, "WinDesk"), "*.tmp"));
    }

    [Fact]
    public void ChecksumThatIsNotSixtyFourHexDigitsIsRefused()
    {
        // The checksum also names the kept file, so a value that is not 64 hex digits is refused
        // with its own message.
        Publish(Encoding.ASCII.GetBytes("build"), "../../evil");
        Assert.Equal("Checksum không hợp lệ.", Assert.Throws<InvalidDataException>(() => Download()).Message);
    }
}
