/*
 * Runs a single-instance Windows launcher that brings the local install in line with a remote
 * manifest and then starts the game. Once the form is shown, a background thread fetches the
 * manifest JSON and checks each listed file by existence, size and SHA-256. It downloads any file
 * that differs, verifies it, and swaps it into place. The worker reaches the controls only through
 * SetStatus and BeginInvoke. The play button stays disabled until that pass ends, and the manifest
 * it leaves in a field picks the executable to start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One manifest entry: path is relative to the program folder, url is appended to BaseUrl, and size
/// and sha256 (hex, any case) are what the local copy must match.
/// </summary>
public class PatchFile
{
    public string path { get; set; }
    public string url { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
}
public class PatchManifest
{
    public string version { get; set; }
    public string gameExecutable { get; set; }
    public List<PatchFile> files { get; set; }
}
public class PatcherForm : Form
{
    /// <summary>
    /// Manifest and file URLs such as "/patch/manifest.json" are concatenated onto this root
    /// unchanged.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("PATCH_SERVER_URL") ?? "https://patch-server.example";
    private readonly Label title;
    private readonly Label status;
    private readonly Label detail;
    private readonly ProgressBar progress;
    private readonly Button play;
    private readonly Button config;
    /// <summary>
    /// Set by the worker thread in UpdateClient and read by StartGame on the UI thread; it stays
    /// null if the manifest download or parse fails, and StartGame then falls back to the default
    /// executable name.
    /// </summary>
    private PatchManifest manifest;

    public PatcherForm()
    {
        Text = "ZenviZa";
        ClientSize = new Size(760, 430);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 12, 16);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var topLine = new Panel { BackColor = Color.FromArgb(178, 34, 42), Dock = DockStyle.Top, Height = 5 };
        Controls.Add(topLine);
        title = new Label
        {
            Text = "PRIDEVO  METIN2",
            Font = new Font("Georgia", 28F, FontStyle.Bold),
            ForeColor = Color.FromArgb(218, 174, 82)
        };
        title.SetBounds(48, 48, 650, 55);
        Controls.Add(title);
        var sub = new Label
        {
            Text = "Güncelleme Merkezi",
            ForeColor = Color.FromArgb(155, 162, 173)
        };
        sub.SetBounds(51, 104, 300, 28);
        Controls.Add(sub);
        status = new Label { Text = "Güncellemeler kontrol ediliyor…", Font = new Font("Segoe UI Semibold", 13F) };
        status.SetBounds(50, 190, 650, 30);
        Controls.Add(status);
        detail = new Label { ForeColor = Color.FromArgb(150, 156, 166) };
        detail.SetBounds(50, 224, 650, 26);
        Controls.Add(detail);
        progress = new ProgressBar { Style = ProgressBarStyle.Continuous };
        progress.SetBounds(50, 267, 660, 18);
        Controls.Add(progress);
        play = new Button
        {
            Text = "OYUNA BAŞLA", Enabled = false, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(178, 34, 42), ForeColor = Color.White,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold)
        };
        play.FlatAppearance.BorderSize = 0;
        play.SetBounds(490, 335, 220, 52);
        play.Click += delegate { StartGame(); };
        Controls.Add(play);
        config = new Button
        {
            Text = "AYARLAR", FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White
        };
        config.FlatAppearance.BorderColor = Color.FromArgb(65, 70, 80);
        config.SetBounds(350, 335, 120, 52);
        string configExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.exe");
        // The settings tool is started from the program folder only if it exists; otherwise the
        // click does nothing.
        config.Click += delegate { if (File.Exists(configExe)) Process.Start(new ProcessStartInfo(configExe) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }); };
        Controls.Add(config);
        Shown += delegate
        {
            // Updating starts only after the form is shown, so its handle exists for BeginInvoke;
            // as a background thread it does not keep the process alive once the form closes.
            new Thread(UpdateClient) { IsBackground = true }.Start();
        };
    }

    private void SetStatus(string text, string extra, int percent)
    {
        if (InvokeRequired)
        {
            // Calls from the worker thread are re-posted asynchronously to the UI thread, so the
            // worker never waits on the UI.
            BeginInvoke(new Action<string, string, int>(SetStatus), new object[] { text, extra, percent });
            return;
        }
        status.Text = text;
        detail.Text = extra;
        // Clamped to 0..100, the bar's default range, because the file percent in Download passes
        // 100 if more bytes arrive than the manifest size states.
        progress.Value = Math.Max(0, Math.Min(100, percent));
    }

    /// <summary>
    /// Returns lowercase hex without dashes, compared case-insensitively against manifest values.
    /// </summary>
    private string HashFile(string file)
    {
        using (var stream = File.OpenRead(file))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The trailing separator keeps a sibling folder such as "Game2" from passing a prefix check
    /// against "Game". A path like "../x.dll" resolves above the folder, fails StartsWith and
    /// throws, which stops the whole update in UpdateClient's catch.
    /// </summary>
    private string SafeTarget(string relative)
    {
        string full = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
            full += Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Geçersiz dosya yolu");
        return target;
    }

    private void Download(PatchFile file, int index, int total)
    {
        string target = SafeTarget(file.path);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string part = target + ".pridevo-download";
        using (var client = new WebClient())
        using (var stream = client.OpenRead(BaseUrl + file.url))
        using (var output = File.Create(part))
        {
            byte[] buffer = new byte[256 * 1024];
            long total_read = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                total_read += read;
                int filePercent = file.size > 0 ? (int)(total_read * 100 / file.size) : 0;
                // Example: size 1,000,000 with 250,000 read gives 25; as file index 2 of 4 the
                // overall value is (2 + 0.25) / 4 * 100 = 56. A size of 0 reports 0 instead of
                // dividing by zero.
                int global = (int)(((index + filePercent / 100D) / total) * 100D);
                SetStatus("Güncelleme indiriliyor", file.path + "  %" + filePercent, global);
            }
        }
        // The hash is checked on the temporary ".pridevo-download" file, so a bad download is
        // deleted and never overwrites the file in use.
        if (!string.Equals(HashFile(part), file.sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException("Dosya doğrulanamadı: " + file.path);
        }
        if (File.Exists(target))
        {
            string backup = target + ".pridevo-old";
            // A backup left by an earlier interrupted run is cleared before it is reused.
            if (File.Exists(backup)) File.Delete(backup);
            // Swaps the verified file over the existing one, keeping the old version as a backup
            // that is then deleted.
            File.Replace(part, target, backup);
            File.Delete(backup);
        }
        else File.Move(part, target);
    }

    private void UpdateClient()
    {
        try
        {
            // Forces TLS 1.2 for the manifest and every file download in this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Patching is refused while the game client process runs; the throw routes to the
            // catch, which can still enable play.
            if (Process.GetProcessesByName("metin2client").Length > 0)
                throw new InvalidOperationException("Güncelleme için önce açık oyunu kapatın.");
            string json;
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // The tick count makes each request URL distinct, so a cached manifest is not
                // served.
                json = client.DownloadString(BaseUrl + "/patch/manifest.json?" + DateTime.UtcNow.Ticks);
            }
            manifest = new JavaScriptSerializer().Deserialize<PatchManifest>(json);
            // A manifest without a files list counts as zero files and reports the game as up to
            // date.
            int total = manifest.files == null ? 0 : manifest.files.Count;
            int changed = 0;
            for (int i = 0; i < total; i++)
            {
                PatchFile file = manifest.files[i];
                string path = SafeTarget(file.path);
                SetStatus("Dosyalar kontrol ediliyor", file.path, total == 0 ? 100 : i * 100 / total);
                // The checks short-circuit: a missing file or wrong size triggers a download
                // without hashing, and the hash is read only when the size matches.
                if (!File.Exists(path) || new FileInfo(path).Length != file.size ||
                    !string.Equals(HashFile(path), file.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Download(file, i, total);
                    changed++;
                }
            }
            SetStatus("Oyun güncel", changed == 0 ? "Tüm dosyalar hazır." : changed + " dosya güncellendi.", 100);
            // Play is enabled only after every listed file has been checked or downloaded.
            BeginInvoke(new Action(delegate { play.Enabled = true; }));
        }
        catch (Exception error)
        {
            SetStatus("Güncelleme tamamlanamadı", error.Message, 0);
            // After any failure, play is still allowed if the default executable exists, even when
            // the manifest named another one.
            BeginInvoke(new Action(delegate { play.Enabled = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metin2client.exe")); }));
        }
    }

    private void StartGame()
    {
        // The manifest is null when the update failed before parsing, so the default name is used.
        string exeName = manifest != null && !String.IsNullOrEmpty(manifest.gameExecutable) ?
            manifest.gameExecutable : "metin2client.exe";
        // The executable is looked for in the program folder, and started with it as the working
        // directory, so the game is found and finds its files however the patcher was started.
        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
        if (!File.Exists(exePath))
        {
            MessageBox.Show("Oyun dosyası bulunamadı: " + exeName);
            return;
        }
        Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // Closing the form ends Application.Run and with it the launcher.
        Close();
    }
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // A named mutex held for the whole run; a second launcher that did not create it returns
        // at once without showing a window.
        using (new Mutex(true, "PridevoMetin2Patcher", out created))
        {
            if (!created) return;
            Application.Run(new PatcherForm());
        }
    }
}
