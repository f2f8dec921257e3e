/*
 * Installs a game package embedded in the executable into a folder the user picks. The KUR button
 * checks the folder on the UI thread, then a background thread unpacks the embedded zip into it.
 * Progress and errors go back to the window through BeginInvoke in TrySet and Fail. When
 * extraction finishes, a desktop shortcut to TelvanorPatcher.exe is made, the patcher is started
 * and the window closes. The chosen folder is held in klasor, which Begin sets before the worker
 * starts and every later step reads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// ZaltaTor kurulumu: gömülü paketi seçilen klasöre açar,
/// masaüstüne kısayol koyar ve güncelleyiciyi başlatır.
/// </summary>
internal class Setup : Form
{
    TextBox hedef;
    Button kur;
    Button degistir;
    ProgressBar ilerleme;
    Label durum;
    /// <summary>
    /// Set by Begin before Work starts, then only read, by the worker thread and the path helpers.
    /// </summary>
    string klasor;

    /// <summary>
    /// Main must set this before the form is built, because the constructor reads it once.
    /// </summary>
    static string ilkHedef;

    Setup()
    {
        this.Text = "ZaltaTor Kurulum";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(470, 258);
        Font = new Font("Segoe UI", 9F);

        var baslik = new Label();
        baslik.Text = "ZaltaTor'yi bilgisayarına kur";
        baslik.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        baslik.Location = new Point(22, 20);
        baslik.AutoSize = true;
        Controls.Add(baslik);

        var aciklama = new Label();
        aciklama.Text = "Kurulum bitince oyun güncelleyici açılır ve kalan dosyaları kendisi indirir.";
        aciklama.Location = new Point(24, 52);
        aciklama.Size = new Size(430, 22);
        Controls.Add(aciklama);

        var yerEtiket = new Label();
        yerEtiket.Text = "Kurulacağı yer";
        yerEtiket.Location = new Point(24, 92);
        yerEtiket.AutoSize = true;
        Controls.Add(yerEtiket);

        hedef = new TextBox();
        hedef.Location = new Point(24, 112);
        hedef.Size = new Size(330, 25);
        hedef.Text = ilkHedef ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZaltaTor");
        Controls.Add(hedef);

        degistir = new Button();
        degistir.Text = "Değiştir";
        degistir.Location = new Point(362, 110);
        degistir.Size = new Size(90, 27);
        degistir.Click += delegate
        {
            var secici = new FolderBrowserDialog();
            secici.Description = "Oyunun kurulacağı klasörü seç";
            try
            {
                // Starting the picker in the typed folder is only a convenience, so an error while
                // checking it is ignored.
                if (Directory.Exists(hedef.Text))
                    secici.SelectedPath = hedef.Text;
            }
            catch { }
            if (secici.ShowDialog(this) == DialogResult.OK)
                hedef.Text = secici.SelectedPath;
        };
        Controls.Add(degistir);

        ilerleme = new ProgressBar();
        ilerleme.Location = new Point(24, 152);
        ilerleme.Size = new Size(428, 12);
        Controls.Add(ilerleme);

        durum = new Label();
        durum.Text = "Hazır. KUR düğmesine bas.";
        durum.Location = new Point(24, 172);
        durum.Size = new Size(428, 20);
        Controls.Add(durum);

        kur = new Button();
        kur.Text = "KUR";
        kur.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        kur.Location = new Point(24, 200);
        kur.Size = new Size(428, 44);
        kur.BackColor = Color.FromArgb(232, 96, 26);
        kur.ForeColor = Color.White;
        kur.FlatStyle = FlatStyle.Flat;
        kur.Click += Begin;
        Controls.Add(kur);
        AcceptButton = kur;
    }

    void Begin(object s, EventArgs e)
    {
        kur.Enabled = false;
        degistir.Enabled = false;
        // The buttons stay disabled until Fail or a declined reinstall re-enables them, so two
        // installs cannot overlap. Surrounding quotes are removed so a pasted quoted path still
        // works.
        klasor = hedef.Text.Trim().Trim('"');
        if (klasor.Length == 0)
        {
            Fail("Kurulacak yeri yazmadın.");
            return;
        }

        // patcher.ini marks an existing install. Answering No restores the buttons and stops
        // without writing anything.
        if (File.Exists(Path.Combine(klasor, "patcher.ini")))
        {
            var cevap = MessageBox.Show(this,
                klasor + "\n\nzaten ZaltaTor görünüyor.\nYeniden kurmak istiyor musun? Oyunun ayarların ve hesabın silinmez.",
                "ZaltaTor Kurulum", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (cevap != DialogResult.Yes)
            {
                kur.Enabled = true;
                degistir.Enabled = true;
                return;
            }
        }

        try
        {
            Directory.CreateDirectory(klasor);
        }
        catch (Exception ex)
        {
            Fail("Klasör açılamadı: " + ex.Message);
            return;
        }

        // Extraction runs off the UI thread so the window stays responsive. As a background thread
        // it does not keep the process alive once the window closes.
        new Thread(Work) { IsBackground = true }.Start();
    }

    void Work()
    {
        try
        {
            byte[] paket;
            // The resource is copied into one byte array so the archive can be opened twice below.
            using (var kaynak = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZaltaTor.payload"))
            using (var bellek = new MemoryStream())
            {
                if (kaynak == null)
                    throw new Exception("kurulum dosyası eksik");
                kaynak.CopyTo(bellek);
                paket = bellek.ToArray();
            }

            int toplam = 0;
            int yapilan = 0;
            // This first pass only counts entries, giving the total for the percentage.
            using (var zip = new ZipArchive(new MemoryStream(paket), ZipArchiveMode.Read))
            {
                toplam = zip.Entries.Count;
            }

            using (var zip = new ZipArchive(new MemoryStream(paket), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry giris in zip.Entries)
                {
                    string yol = HedefYolu(giris.FullName);
                    // Entries rejected by HedefYolu are skipped and do not advance yapilan.
                    if (yol == null) continue;

                    if (giris.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(yol);
                    }
                    else
                    {
                        // Parent folders are made for every file, so the archive need not list
                        // folders first. File.Create replaces existing files, which is how a
                        // reinstall overwrites them.
                        Directory.CreateDirectory(Path.GetDirectoryName(yol));
                        using (var kaynak = giris.Open())
                        using (var dosya = File.Create(yol))
                        {
                            kaynak.CopyTo(dosya);
                        }
                    }

                    yapilan++;
                    // The long product avoids overflow, and Math.Max avoids dividing by zero. With
                    // 8 entries, after the third the bar shows 300/8 = 37.
                    int yuzde = (int)(yapilan * 100L / Math.Max(1, toplam));
                    TrySet(yuzde, "Dosyalar yerleştiriliyor... %" + yuzde);
                }
            }

            // Skipped entries can leave the bar short of 100, so it is set here.
            TrySet(100, "Kurulum bitti, güncelleyici açılıyor.");
            Thread.Sleep(500);
            StartPatcher();
            // Close must run on the UI thread, so it is queued from this worker.
            BeginInvoke((MethodInvoker)delegate { Close(); });
        }
        catch (Exception ex)
        {
            // A missing resource, a missing patcher or any write error all end here.
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Paketteki kök klasörü atıp hedef klasördeki yolu verir;
    /// klasör dışına çıkan girişler için null.
    /// </summary>
    string HedefYolu(string giris)
    {
        // Drops the first path segment, the package's root folder, so "ZaltaTor/data/a.pak"
        // becomes klasor\data\a.pak. A name with no slash, or nothing after it, gives null.
        if (string.IsNullOrEmpty(giris)) return null;

        string ad = giris.Replace('\\', '/');
        int kes = ad.IndexOf('/');
        if (kes < 0) return null;

        string kalan = ad.Substring(kes + 1);
        if (kalan.Length == 0) return null;
        // ".." anywhere in the rest rejects the entry, even inside an ordinary file name.
        if (kalan.IndexOf("..") >= 0) return null;

        string yol = Path.Combine(klasor, kalan.Replace('/', Path.DirectorySeparatorChar));
        string ust = Path.GetFullPath(Path.GetDirectoryName(yol.EndsWith("/") ? yol.TrimEnd('/') : yol));
        string kok = Path.GetFullPath(klasor).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // This is case-insensitive because Windows paths are. The entry's parent folder must be
        // the full target path or lie inside it, so a sibling such as "ZaltaTor2" does not pass.
        if (!(ust + Path.DirectorySeparatorChar).StartsWith(kok, StringComparison.OrdinalIgnoreCase)) return null;

        if (!yol.EndsWith("/")) return yol;
        return Path.GetFullPath(yol.TrimEnd('/'));
    }

    void StartPatcher()
    {
        // If the package lacks the patcher, the exception goes back to Work and no shortcut is
        // made.
        string exe = Path.Combine(klasor, "TelvanorPatcher.exe");
        if (!File.Exists(exe))
            throw new Exception("güncelleyici bulunamadı");

        KisayolYap(exe);
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = klasor, UseShellExecute = true });
    }

    void KisayolYap(string hedefExe)
    {
        // Any failure while making the shortcut is ignored, so the patcher still starts.
        try
        {
            // WScript.Shell is reached by COM late binding. If its ProgID is not registered, no
            // shortcut is made.
            Type kabuk = Type.GetTypeFromProgID("WScript.Shell");
            if (kabuk == null) return;

            object nesne = Activator.CreateInstance(kabuk);
            string masaustu = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnk = Path.Combine(masaustu, "ZaltaTor.lnk");
            object kisayol = kabuk.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, nesne, new object[] { lnk });
            Type tur = kisayol.GetType();
            tur.InvokeMember("TargetPath", BindingFlags.SetProperty, null, kisayol, new object[] { hedefExe });
            tur.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, kisayol, new object[] { klasor });
            tur.InvokeMember("IconLocation", BindingFlags.SetProperty, null, kisayol, new object[] { hedefExe + ",0" });
            tur.InvokeMember("Description", BindingFlags.SetProperty, null, kisayol, new object[] { "ZaltaTor" });
            tur.InvokeMember("Save", BindingFlags.InvokeMethod, null, kisayol, null);
        }
        catch { }
    }

    void TrySet(int yuzde, string mesaj)
    {
        try
        {
            // TrySet is called from the worker, so the update is queued to the UI thread. If
            // BeginInvoke throws, for instance after the window is gone, the update is dropped.
            BeginInvoke((MethodInvoker)delegate
            {
                ilerleme.Value = yuzde;
                durum.Text = mesaj;
            });
        }
        catch { }
    }

    void Fail(string mesaj)
    {
        try
        {
            // Fail runs on both the UI thread and the worker, so the reset is queued. The message
            // box then shows the detail.
            BeginInvoke((MethodInvoker)delegate
            {
                durum.Text = "Kurulum yapılamadı.";
                kur.Enabled = true;
                degistir.Enabled = true;
            });
        }
        catch { }
        MessageBox.Show(this, mesaj, "ZaltaTor Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Only an argument longer than one character is taken as the starting folder.
        if (args.Length > 0 && args[0].Length > 1)
            ilkHedef = args[0];

        Application.EnableVisualStyles();
        Application.Run(new Setup());
    }
}
