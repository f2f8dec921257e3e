/*
 * Drives the Setup installer window by reflection and checks it end to end. Each test calls
 * Calistir, which clears Setup's static start folder, runs Main with one argument and feeds the
 * open Setup window to its steps in order from a timer that ticks inside the message loop. Alan
 * reads private fields by name and Pencere finds open windows by type name. BasVeCevapla and
 * KurVeCevapla build on Calistir to press a button, answer the window it opens and return the
 * closed Setup form for assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The window tests share Application.OpenForms and Setup's static start folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTestleri
{
    /// <summary>
    /// GetType returns null if the assembly has no type named Setup, and every reflective call
    /// below would then throw.
    /// </summary>
    static readonly Type SetupTuru = Assembly.Load("Setup").GetType("Setup");
    /// <summary>
    /// One set of flags serves the static ilkHedef and Main as well as the instance fields and
    /// methods.
    /// </summary>
    const BindingFlags Gizli = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// A name that GetField does not find on the runtime type gives null, and GetValue then throws.
    /// </summary>
    static T Alan<T>(object nesne, string ad) => (T)nesne.GetType().GetField(ad, Gizli).GetValue(nesne);

    /// <summary>
    /// LastOrDefault takes the most recently opened form whose short type name matches, ignoring
    /// its namespace.
    /// </summary>
    static Form Pencere(string tur) => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == tur);

    /// <summary>
    /// Only builds the path, a 32-hex-digit folder name under ZaltaTorTest; callers create it when
    /// needed.
    /// </summary>
    static string YeniKlasor() => Path.Combine(Path.GetTempPath(), "ZaltaTorTest", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs Main as the program starts it. A timer started before it ticks inside Application.Run and
    /// gives the open Setup window to each step in turn until that step returns true. A step that
    /// throws, or 10 s without the window closing, fails the test.
    /// </summary>
    static void Calistir(string arguman, params Func<Form, bool>[] adimlar)
    {
        // Without this, a folder left by the previous test would carry over into this run.
        SetupTuru.GetField("ilkHedef", Gizli).SetValue(null, null);
        // tik is shared by all steps: 200 ticks of 50 ms give the whole run, including the wait
        // for the window to close, a 10 s budget.
        int adim = 0, tik = 0;
        Exception hata = null;
        // This is the Windows Forms timer, so Tick runs on the UI thread and steps can touch
        // controls directly.
        var zamanlayici = new Timer { Interval = 50 };
        zamanlayici.Tick += delegate
        {
            // After a failure each tick closes the topmost window, until Main returns.
            if (hata != null)
            {
                // Closing windows lets Application.Run end, so Invoke returns and the stored error
                // can be rethrown.
                Application.OpenForms.Cast<Form>().LastOrDefault()?.Close();
                return;
            }
            try
            {
                if (++tik > 200) throw new TimeoutException("adım " + adim + " bitmedi");
                var pencere = Pencere("Setup");
                // A step that returns false is retried on the next tick; once all steps are done,
                // ticks only count toward the timeout.
                if (pencere != null && adim < adimlar.Length && adimlar[adim](pencere)) adim++;
            }
            catch (Exception ex)
            {
                hata = ex;
            }
        };
        zamanlayici.Start();
        // Blocks in Main's message loop until the last window closes, which is why the timer was
        // started first.
        SetupTuru.GetMethod("Main", Gizli).Invoke(null, new object[] { new[] { arguman } });
        // Stops the timer so it can't tick into the next test's loop.
        zamanlayici.Dispose();
        if (hata != null) throw hata;
    }

    [Fact]
    public void Baslangic_KlasorArgumaniAlanaGelir_TekKarakterYokSayilir()
    {
        string alan = null;
        Calistir("/tmp/Oyunlar", f => { alan = Alan<TextBox>(f, "hedef").Text; f.Close(); return true; });
        Assert.Equal("/tmp/Oyunlar", alan);

        Calistir("x", f => { alan = Alan<TextBox>(f, "hedef").Text; f.Close(); return true; });
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZaltaTor"), alan);
    }

    [Fact]
    public void Kurulum_PaketiAcar_GuncelleyiciyiBaslatir_PencereyiKapatir()
    {
        string klasor = YeniKlasor();
        // The step returns at once; Main returning shows the window closed itself after
        // installing.
        Calistir(klasor, f => { ((Button)f.AcceptButton).PerformClick(); return true; });

        // Main has returned, so the window closed itself.
        Assert.True(File.Exists(Path.Combine(klasor, "TelvanorPatcher.exe")));
        Assert.True(File.Exists(Path.Combine(klasor, "patcher.ini")));
        Assert.False(Directory.Exists(Path.Combine(klasor, "ZaltaTor")));
        string gunluk = Path.Combine(klasor, "patcher.log");
        // The patcher runs as its own process and may write its log after Main returns, so this
        // waits up to 100 × 100 ms.
        for (int i = 0; i < 100 && !File.Exists(gunluk); i++) System.Threading.Thread.Sleep(100);
        Assert.Contains(klasor, File.ReadAllText(gunluk));
    }

    [Fact]
    public void Degistir_SecilenKlasorAlanaGelir()
    {
        string ilk = YeniKlasor(), secilen = YeniKlasor();
        Directory.CreateDirectory(ilk);
        Directory.CreateDirectory(secilen);
        var setup = BasVeCevapla(ilk, "degistir", "DialogForm", secici =>
        {
            // The dialog window keeps its FolderBrowserDialog in owner; setting SelectedPath there
            // and pressing OK picks secilen.
            Alan<FolderBrowserDialog>(secici, "owner").SelectedPath = secilen;
            secici.AcceptButton.PerformClick();
        });
        Assert.Equal(secilen, Alan<TextBox>(setup, "hedef").Text);
    }

    [Fact]
    public void HedefYolu_KokuAtar_KlasorDisinaCikaniAtlar()
    {
        string klasor = YeniKlasor();
        // Builds Setup without running Main or showing it, so HedefYolu can be called directly.
        using (var setup = (Form)Activator.CreateInstance(SetupTuru, true))
        {
            SetupTuru.GetField("klasor", Gizli).SetValue(setup, klasor);
            Func<string, string> yol = giris => (string)SetupTuru.GetMethod("HedefYolu", Gizli).Invoke(setup, new object[] { giris });

            // The first segment is dropped: kok/data/x.bin maps to klasor/data/x.bin, and
            // kok/data/ to the folder klasor/data.
            Assert.Equal(Path.Combine(klasor, "data", "x.bin"), yol("kok/data/x.bin"));
            Assert.Equal(Path.Combine(klasor, "data"), yol("kok/data/"));
            // Expected to give null: no root segment, the root alone, any segment with .., an
            // empty segment, and a sibling folder whose name only starts with klasor.
            foreach (string giris in new[] { "x.bin", "kok/", "kok/a/../b", "kok/a..b", "kok//etc/x", "kok/" + klasor + "2/x" })
                Assert.Null(yol(giris));

            // A target typed with a trailing separator still takes top-level files.
            SetupTuru.GetField("klasor", Gizli).SetValue(setup, klasor + Path.DirectorySeparatorChar);
            Assert.Equal(Path.Combine(klasor, "x.bin"), yol("kok/x.bin"));
        }
    }

    /// <summary>
    /// Presses the button, lets the test answer the window that it opens and closes the Setup window
    /// once that one is gone. The closed window keeps its state for the test to read.
    /// </summary>
    static Form BasVeCevapla(string arguman, string dugme, string acilanTur, Action<Form> cevapla)
    {
        // Captured just before closing, so the caller can read the form's fields after Main
        // returns.
        Form setup = null;
        // BeginInvoke lets the first step return and advance before a modal window starts its own
        // loop; a direct click would block the Tick handler.
        Calistir(arguman,
            f => { f.BeginInvoke((MethodInvoker)Alan<Button>(f, dugme).PerformClick); return true; },
            f =>
            {
                var acilan = Pencere(acilanTur);
                if (acilan == null) return false;
                cevapla(acilan);
                return true;
            },
            f =>
            {
                if (Pencere(acilanTur) != null) return false;
                setup = f;
                f.Close();
                return true;
            });
        return setup;
    }

    /// <summary>Presses KUR and answers the message box; returns its text.</summary>
    static string KurVeCevapla(string arguman, DialogResult cevap, out Form setup)
    {
        string mesaj = null;
        setup = BasVeCevapla(arguman, "kur", "MessageBoxForm", kutu =>
        {
            // Setting DialogResult closes the modal box with that answer.
            mesaj = Alan<string>(kutu, "msgbox_text");
            kutu.DialogResult = cevap;
        });
        return mesaj;
    }

    static bool DugmelerAcik(Form setup) => Alan<Button>(setup, "kur").Enabled && Alan<Button>(setup, "degistir").Enabled;

    [Fact]
    public void YenidenKurma_HayirKlasoruOlduguGibiBirakir()
    {
        string klasor = YeniKlasor();
        Directory.CreateDirectory(klasor);
        // An existing patcher.ini makes Setup ask about reinstalling; answering No must leave only
        // this file, unchanged.
        File.WriteAllText(Path.Combine(klasor, "patcher.ini"), "eski");

        Assert.Contains("Yeniden kurmak istiyor musun?", KurVeCevapla(klasor, DialogResult.No, out Form setup));
        Assert.True(DugmelerAcik(setup));
        Assert.Equal(new[] { "patcher.ini" }, Directory.GetFiles(klasor).Select(Path.GetFileName));
        Assert.Equal("eski", File.ReadAllText(Path.Combine(klasor, "patcher.ini")));
    }

    [Fact]
    public void Hatalar_BosAlan_AcilamayanKlasor_MesajVerirDugmeleriAcar()
    {
        string dosya = YeniKlasor();
        Directory.CreateDirectory(Path.GetDirectoryName(dosya));
        File.WriteAllText(dosya, "");
        // A folder under a file can't be made.
        var durumlar = new[] { Tuple.Create(" \"\" ", "Kurulacak yeri yazmadın."), Tuple.Create(Path.Combine(dosya, "alt"), "Klasör açılamadı: ") };
        foreach (var durum in durumlar)
        {
            // Each failure must show its message, reenable both buttons, set the status text and
            // reset the progress bar to 0.
            Assert.StartsWith(durum.Item2, KurVeCevapla(durum.Item1, DialogResult.OK, out Form setup));
            Assert.True(DugmelerAcik(setup));
            Assert.Equal("Kurulum yapılamadı.", Alan<Label>(setup, "durum").Text);
            Assert.Equal(0, Alan<ProgressBar>(setup, "ilerleme").Value);
        }
    }
}
