/*
 * Test base class. It gives each test its own temporary data and program folders, serves files
 * over HTTP on localhost and closes modal windows while recording their text. Gestore's folder
 * paths are static, so the constructor repoints them for every test instance and parallel runs are
 * disabled. Derived tests create programs with programma, publish a manifest with sito plus
 * globale, and wrap any call that may open a dialog in conchiusura. Dispose stops the listeners
 * and removes the temporary root.
 */
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxtaTia.Tests;

/// <summary>Cartelle temporanee per dati e programmi, un sito locale e la chiusura delle finestre modali.</summary>
public abstract class Ambiente : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps each test's files apart from every other test's.
    /// </summary>
    protected readonly string radice = Path.Combine(Path.GetTempPath(), "ixtatia-" + Guid.NewGuid().ToString("N"));
    /// <summary>Finestre modali aperte durante la prova: tipo e testo delle etichette.</summary>
    protected readonly List<string> finestre = new List<string>();
    private readonly List<HttpListener> siti = new List<HttpListener>();

    protected Ambiente()
    {
        Gestore.glocartelladati = Path.Combine(radice, "dati");
        Gestore.glocartellaprogrammi = Path.Combine(radice, "DorlaFen");
        Directory.CreateDirectory(Gestore.glocartellaprogrammi);
    }

    /// <summary>Un programma nella cartella dei programmi: copia di un eseguibile vero (versione 1.0.0.0).</summary>
    private protected static ProgrammaDorlaFen programma(string nome, string origine = "IxtaTia.exe")
    {
        // programma copies an existing exe into a folder named after the program and returns the
        // entry that Gestore's own scan finds. This only works if the scan recognises
        // <nome>/<nome>.exe.
        string cartella = Path.Combine(Gestore.glocartellaprogrammi, nome);
        Directory.CreateDirectory(cartella);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, origine), Path.Combine(cartella, nome + ".exe"));
        return Gestore.rilevaprogrammifnz().Single(p => p.nome == nome);
    }

    /// <summary>Un sito su localhost che serve i file dati; restituisce il suo indirizzo.</summary>
    protected string sito(Dictionary<string, byte[]> file)
    {
        // The port is picked at random from 20000 to 59999. No check is made that it is free, so
        // Start may throw on a collision.
        int porta = new Random().Next(20000, 60000);
        var server = new HttpListener();
        server.Prefixes.Add("http://localhost:" + porta + "/");
        server.Start();
        siti.Add(server);
        // Serves requests on a background task until the listener is stopped. GetContext throws
        // once Stop is called, and that ends the loop.
        Task.Run(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext richiesta;
                try { richiesta = server.GetContext(); } catch (Exception) { return; }
                // richieste counts every request, including those answered with 404; ControlloTest
                // uses it to prove a single manifest fetch.
                richieste++;
                // Lookup is by the URL's absolute path only, so the keys must start with "/" and
                // any query string is ignored.
                if (file.TryGetValue(richiesta.Request.Url.AbsolutePath, out byte[]? dati))
                {
                    richiesta.Response.OutputStream.Write(dati, 0, dati.Length);
                }
                else
                {
                    richiesta.Response.StatusCode = 404;
                }
                richiesta.Response.Close();
            }
        });
        // The returned address has no trailing slash.
        return "http://localhost:" + porta;
    }

    protected int richieste;

    protected const BindingFlags privato = BindingFlags.Instance | BindingFlags.NonPublic;

    protected static object campo(object oggetto, string nome) => oggetto.GetType().GetField(nome, privato)!.GetValue(oggetto)!;

    protected static void chiama(object oggetto, string metodo) => oggetto.GetType().GetMethod(metodo, privato)!.Invoke(oggetto, null);

    /// <summary>
    /// manifest lets JSON be written with single quotes inside C# strings; every single quote
    /// becomes a double quote before UTF-8 encoding.
    /// </summary>
    protected static byte[] manifest(string json) => System.Text.Encoding.UTF8.GetBytes(json.Replace('\'', '"'));

    /// <summary>Impostazioni globali con il sito dato, un tentativo solo.</summary>
    protected static void globale(string indirizzosito)
    {
        // Sets a single attempt with a 5-second timeout, so an unreachable site fails quickly.
        var cfg = Gestore.caricacfgfnz();
        cfg.globale.indirizzosito = indirizzosito;
        cfg.globale.tentativi = 1;
        cfg.globale.timeoutsecondi = 5;
        Gestore.salvacfgfnz(cfg);
    }

    /// <summary>Esegue l'azione chiudendo ogni finestra modale che apre e annotandone il contenuto.</summary>
    protected void conchiusura(Action azione, string bottone = "")
    {
        // The Windows Forms timer ticks through the message loop. It therefore fires while azione
        // is blocked inside a modal dialog's own loop, which is when the dialog must be handled.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // The open forms are copied with ToList because closing a form changes
            // Application.OpenForms during the loop. FormProgresso is excluded so it can finish on
            // its own.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f is not FormProgresso).ToList())
            {
                finestre.Add(f.GetType().Name + ": " + string.Join(" | ", f.Controls.OfType<Label>().Select(l => l.Text)));
                var scelta = f.Controls.OfType<FlowLayoutPanel>().SelectMany(b => b.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == bottone);
                // A button in a FlowLayoutPanel whose text equals bottone is clicked; if there is
                // none, the form is closed.
                if (scelta is not null) scelta.PerformClick(); else f.Close();
            }
        };
        timer.Start();
        // The timer is stopped in finally so it cannot act on forms opened after the action, even
        // if the action throws.
        try { azione(); }
        finally { timer.Stop(); timer.Dispose(); }
    }

    public void Dispose()
    {
        foreach (var s in siti) s.Stop();
        // An IOException while deleting the root is swallowed, so leftover files do not fail the
        // test.
        try { Directory.Delete(radice, true); } catch (IOException) { }
    }
}
