/*
 * Each test serves files over HTTP from a fresh temp folder through the Python script
 * patch-server.py, puts local files in the program folder, runs PatcherForm until its status
 * settles, then checks the status text, the buttons and the files on disk. Tests that launch a
 * program read the log that GameStandIn.exe appends in the program folder. Dispose kills the
 * started processes and deletes the served folder and every registered leftover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One class, so the tests run one at a time: they share the stand-in server's port and the
// program folder.
public class PatcherTests : IDisposable
{
    /// <summary>
    /// Serve starts the server on this port, and the static constructor points the patcher at it.
    /// </summary>
    private const int Port = 8766;
    private static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A GUID-named folder per test instance, so served trees never mix between tests.
    /// </summary>
    private readonly string served = Path.Combine(Path.GetTempPath(), "zenviza-" + Guid.NewGuid());
    /// <summary>
    /// Program-folder entries that Dispose removes; Local adds to this list.
    /// </summary>
    private readonly List<string> leftovers = new List<string> { "metin2client.exe", "stand-in.log" };
    private Process server, game;

    static PatcherTests()
    {
        // Set once, before any test instance exists, so every PatcherForm reads the local server
        // address.
        Environment.SetEnvironmentVariable("PATCH_SERVER_URL", "http://127.0.0.1:" + Port);
    }

    public void Dispose()
    {
        // Restored first, because some tests move the working directory to the temp folder.
        Environment.CurrentDirectory = Home;
        foreach (var process in new[] { server, game })
            if (process != null) { process.Kill(); process.WaitForExit(); }
        if (Directory.Exists(served)) Directory.Delete(served, true);
        // A registered name may be a folder or a file. File.Delete does nothing for a missing
        // file, so duplicates and files never created are harmless.
        foreach (string name in leftovers.Select(n => Path.Combine(Home, n)))
            if (Directory.Exists(name)) Directory.Delete(name, true);
            else File.Delete(name);
    }

    // Writes the served files (name -> content) and starts the stand-in server on them.
    private void Serve(params string[] nameContent)
    {
        // Arguments come in name/content pairs. An odd count throws when the loop reads past the
        // end.
        for (int i = 0; i < nameContent.Length; i += 2)
            Write(Path.Combine(served, "patch", "files", nameContent[i]), nameContent[i + 1]);
        server = Process.Start(new ProcessStartInfo("python3", "patch-server.py \"" + served + "\" " + Port) { UseShellExecute = false });
        // Polls until the port accepts a connection: 102 attempts 100 ms apart (about 10 s) before
        // the last SocketException propagates.
        for (int tries = 0; ; tries++)
            try { new TcpClient("127.0.0.1", Port).Close(); return; }
            catch (SocketException) { if (tries > 100) throw; Thread.Sleep(100); }
    }

    private static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    private string Local(string name)
    {
        // Registers only the first segment, e.g. "upd/stale.txt" registers "upd", so the whole
        // folder is deleted later.
        leftovers.Add(name.Split('/')[0]);
        return Path.Combine(Home, name);
    }

    // Starts the patcher as Program.Main does and pumps messages until its update has settled.
    private static PatcherForm Run()
    {
        var form = new PatcherForm();
        form.Show();
        var watch = Stopwatch.StartNew();
        // Loops until the status starts with either final prefix, failing after 30 s.
        while (!Status(form).StartsWith("Oyun güncel") && !Status(form).StartsWith("Güncelleme tamamlanamadı"))
        {
            Assert.True(watch.Elapsed.TotalSeconds < 30, "no result: " + Status(form));
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // About 300 ms more pumping, so changes made after the final status (such as button
        // enabling) are in place before asserting.
        for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(10); }
        return form;
    }

    private static string Status(Form form)
    {
        // Reads the fourth and fifth controls by index, so these indexes must follow any change to
        // the form's control order.
        return form.Controls[3].Text + " / " + form.Controls[4].Text;
    }

    private static Button ButtonOf(Form form, string text)
    {
        // Single throws unless exactly one button has this text.
        return form.Controls.OfType<Button>().Single(b => b.Text == text);
    }

    private static string WaitForLog()
    {
        string log = Path.Combine(Home, "stand-in.log");
        // Waits up to 300 × 50 ms = 15 s for the log, then 200 ms more so the append has finished.
        for (int i = 0; i < 300 && !File.Exists(log); i++) { Application.DoEvents(); Thread.Sleep(50); }
        Thread.Sleep(200);
        return File.ReadAllText(log);
    }

    [Fact]
    public void UpdateDownloadsMissingAndChangedFiles()
    {
        // One file is absent locally, one differs and one matches, so two downloads are expected.
        Serve("upd/missing.txt", "new file", "upd/stale.txt", "fresh", "upd/current.txt", "same");
        Write(Local("upd/stale.txt"), "stale");
        Write(Local("upd/current.txt"), "same");
        using (var form = Run())
        {
            Assert.Equal("Oyun güncel / 2 dosya güncellendi.", Status(form));
            Assert.True(ButtonOf(form, "OYUNA BAŞLA").Enabled);
        }
        foreach (string name in new[] { "missing.txt", "stale.txt", "current.txt" })
            Assert.Equal(File.ReadAllText(Path.Combine(served, "patch", "files", "upd", name)), File.ReadAllText(Local("upd/" + name)));
        // Three files and nothing else, so no temporary download files remain.
        Assert.Equal(3, Directory.GetFiles(Local("upd")).Length);
        // A second run finds every file current.
        using (var form = Run())
            Assert.Equal("Oyun güncel / Tüm dosyalar hazır.", Status(form));
    }

    [Fact]
    public void DownloadThatFailsItsHashIsRejected()
    {
        Serve("bad/a.txt", "served");
        // Overwritten after Serve, so the served bytes no longer match what the manifest lists for
        // this file.
        File.WriteAllText(Path.Combine(served, "patch", "files", "bad", "a.txt"), "tampered");
        Write(Local("bad/a.txt"), "old");
        using (var form = Run())
            Assert.Equal("Güncelleme tamamlanamadı / Dosya doğrulanamadı: bad/a.txt", Status(form));
        Assert.Equal("old", File.ReadAllText(Local("bad/a.txt")));
        // The old file is kept and no other file is left beside it.
        Assert.Single(Directory.GetFiles(Local("bad")));
    }

    [Fact]
    public void ManifestPathOutsideTheProgramFolderIsRejected()
    {
        Serve("esc/x.txt", "escape");
        string manifest = Path.Combine(served, "patch", "manifest.json");
        // Rewrites the manifest entry into a parent-relative path.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"path\": \"esc/x.txt\"", "\"path\": \"../esc-x.txt\""));
        using (var form = Run())
            Assert.Equal("Güncelleme tamamlanamadı / Geçersiz dosya yolu", Status(form));
        string outside = Path.Combine(Home, "..", "esc-x.txt");
        bool escaped = File.Exists(outside);
        // Deleted before asserting, so an escaped file is cleaned up even when the test fails.
        File.Delete(outside);
        Assert.False(escaped);
    }

    [Fact]
    public void UnreachableServerEnablesPlayOnlyWithTheGameExecutable()
    {
        // Nothing listens on the port here, so the update fails and no game executable exists.
        using (var form = Run())
        {
            Assert.StartsWith("Güncelleme tamamlanamadı", Status(form));
            Assert.False(ButtonOf(form, "OYUNA BAŞLA").Enabled);
        }
        File.WriteAllText(Local("metin2client.exe"), "game");
        // Moving the working directory shows that the executable is found in the program folder,
        // not in the current directory.
        Environment.CurrentDirectory = Path.GetTempPath();
        using (var form = Run())
            Assert.True(ButtonOf(form, "OYUNA BAŞLA").Enabled);
    }

    [Fact]
    public void RunningGameStopsTheUpdate()
    {
        string copy = Path.Combine(Path.GetTempPath(), "metin2client");
        // A process named like the game, without ".exe", running for 60 s. Dispose kills it.
        File.Copy("/bin/sleep", copy, true);
        game = Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false });
        using (var form = Run())
            Assert.Equal("Güncelleme tamamlanamadı / Güncelleme için önce açık oyunu kapatın.", Status(form));
    }

    [Fact]
    public void PlayStartsTheDownloadedGameAndCloses()
    {
        Directory.CreateDirectory(Path.Combine(served, "patch", "files"));
        // GameStandIn.exe is served under the game's file name, so the update downloads it.
        File.Copy(Path.Combine(Home, "GameStandIn.exe"), Path.Combine(served, "patch", "files", "metin2client.exe"));
        Serve();
        Environment.CurrentDirectory = Path.GetTempPath();
        var form = Run();
        Assert.Equal("Oyun güncel / 1 dosya güncellendi.", Status(form));
        // Closes a "not found" message box, which would otherwise wait for a click.
        var closer = new System.Windows.Forms.Timer { Interval = 2000, Enabled = true };
        closer.Tick += delegate { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) box.Close(); };
        ButtonOf(form, "OYUNA BAŞLA").PerformClick();
        closer.Dispose();
        // The working directory was the temp folder, yet the log shows the program folder.
        Assert.Equal("metin2client.exe started in " + Home.TrimEnd('/'), WaitForLog().Trim());
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void SettingsStartsConfigExe()
    {
        // Copied under the settings program's name and registered for removal.
        File.Copy(Path.Combine(Home, "GameStandIn.exe"), Local("config.exe"), true);
        Environment.CurrentDirectory = Path.GetTempPath();
        using (var form = Run())
            ButtonOf(form, "AYARLAR").PerformClick();
        Assert.Equal("config.exe started in " + Home.TrimEnd('/'), WaitForLog().Trim());
    }
}
