/*
 * Implements the shared logic of a single-instance launcher: it lists the programs in the sibling
 * folders of its own folder, starts them or brings an open one to the front, and checks a per-site
 * JSON manifest for newer versions. Settings are JSON files in the per-user data folder. Almost
 * every operation reloads them, changes them and saves them straight away, so no configuration is
 * kept in memory between calls. An update goes through download, size and SHA-256 check, then
 * either an immediate installer launch or a pending entry applied later. Each installer launch
 * records an attempt, and a later call compares that attempt with the version actually found. The
 * rest builds the dark-themed controls, icons and message dialogs used by the forms.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
namespace IxtaTia {
    /// <summary>Logica condivisa del launcher: aspetto, impostazioni, elenco dei programmi, controllo e installazione degli aggiornamenti.</summary>
    internal static class Gestore {
        // ================================================================= ASPETTO
        internal static readonly Color glocolorefondo = Color.FromArgb(30, 30, 36);
        internal static readonly Color glocolorearea = Color.FromArgb(38, 38, 46);
        internal static readonly Color glocolorecampo = Color.FromArgb(48, 48, 58);
        internal static readonly Color glocoloreintestazione = Color.FromArgb(22, 22, 28);
        internal static readonly Color glocolorepiede = Color.FromArgb(24, 24, 30);
        internal static readonly Color glocoloretesto = Color.FromArgb(228, 228, 234);
        internal static readonly Color glocoloretestoinput = Color.FromArgb(245, 245, 250);
        internal static readonly Color glocolorenota = Color.FromArgb(150, 150, 165);
        internal static readonly Color glocoloreaccento = Color.FromArgb(0, 153, 221);
        internal static readonly Color glocoloreseparatore = Color.FromArgb(62, 62, 78);
        internal static readonly Color glocolorebordocampo = Color.FromArgb(84, 84, 100);
        internal static readonly Color globottoneprimario = Color.FromArgb(0, 112, 200);
        internal static readonly Color globottoneneutro = Color.FromArgb(70, 70, 86);
        internal static readonly Color globottonedistruttivo = Color.FromArgb(180, 48, 48);
        internal static readonly Font glofontbase = new Font("Segoe UI", 9f);
        internal static readonly Font glofontgrassetto = new Font("Segoe UI", 9f, FontStyle.Bold);
        internal const string glomanifestpredefinito = "script/manifest.json";

        // ================================================================= CARTELLE
        /// <summary>Cartella che contiene i programmi DorlaFen: quella sopra la cartella del launcher.</summary>
        internal static string glocartellaprogrammi = Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath)) ?? "";
        /// <summary>
        /// Per-user folder under the roaming application data folder. It holds the two JSON
        /// settings files, the downloaded installers and the show-request file.
        /// </summary>
        internal static string glocartelladati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorlaFen", "IxtaTia");
        /// <summary>
        /// A second instance writes the current timestamp into this file instead of starting.
        /// </summary>
        internal static string glofilerichiestamostra => Path.Combine(glocartelladati, "richiestamostra");
        private const string glochiaveavvio = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// IncludeFields makes public fields of the settings types serialize as well as properties,
        /// and the files are written indented.
        /// </summary>
        private static readonly JsonSerializerOptions glojson = new JsonSerializerOptions { WriteIndented = true, IncludeFields = true };
        /// <summary>
        /// Filled on the first call to iconadiapplicazionefnz and returned unchanged on later
        /// calls.
        /// </summary>
        private static Icon? gloicona;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr finestra, int attributo, ref int valore, int dimensione);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr finestra, int comando);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr finestra);

        // ================================================================= AVVIO
        internal static int avviofnz(string[] args) {
            // The named mutex allows one launcher per session: initiallyOwned is true, and primo
            // is false when another process already holds the name.
            using (Mutex unico = new Mutex(true, "DorlaFen.IxtaTia", out bool primo)) {
                if (!primo) {
                    // The data folder may not exist yet on a first run, so it is created before
                    // writing the request file. The second instance then exits with 0 without
                    // showing anything.
                    Directory.CreateDirectory(glocartelladati);
                    File.WriteAllText(glofilerichiestamostra, adessofnz());
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Only programs whose automatic check is due, judged against the current local
                // time, take part in the startup check.
                CfgRoot cfg = caricacfgfnz();
                List<ProgrammaDorlaFen> dovuti = rilevaprogrammifnz().Where(p => controllodovutofnz(cfg, p, DateTime.Now)).ToList();
                if (dovuti.Count > 0) {
                    // Only Disponibile results go to the notification context. Errors and
                    // unverifiable programs produce no message at startup.
                    List<RisultatoControllo> disponibili = controllafnz(dovuti).Where(r => r.esito == EsitoControllo.Disponibile).ToList();
                    // Application.Run blocks until the notification context ends, so the main form
                    // is created only afterwards.
                    if (disponibili.Count > 0) Application.Run(new ContestoNotifica(disponibili));
                }
                // The /nascosto switch, matched without regard to case, is the argument written
                // into the Run registry value by impostaavvioautomaticofnz.
                Application.Run(new FormPrincipale(args.Contains("/nascosto", StringComparer.OrdinalIgnoreCase)));
                return 0;
            }
        }

        // ================================================================= IMPOSTAZIONI
        internal static CfgRoot caricacfgfnz() { return leggijsonfnz<CfgRoot>("impostazioni.json"); }
        internal static void salvacfgfnz(CfgRoot cfg) { scrivijsonfnz("impostazioni.json", cfg); }
        internal static CfgLauncher caricacfglauncherfnz() { return leggijsonfnz<CfgLauncher>("launcher.json"); }
        internal static void salvacfglauncherfnz(CfgLauncher cfg) { scrivijsonfnz("launcher.json", cfg); }

        /// <summary>
        /// A missing file gives a fresh default T, and so does a file whose JSON is the literal
        /// null. Malformed JSON makes JsonSerializer throw a JsonException to the caller.
        /// </summary>
        private static T leggijsonfnz<T>(string nome) where T : new() {
            string file = Path.Combine(glocartelladati, nome);
            return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), glojson) ?? new T() : new T();
        }

        /// <summary>
        /// Creates the data folder first, so the first save works on a new profile. The whole file
        /// is overwritten each time.
        /// </summary>
        private static void scrivijsonfnz<T>(string nome, T valore) {
            Directory.CreateDirectory(glocartelladati);
            File.WriteAllText(Path.Combine(glocartelladati, nome), JsonSerializer.Serialize(valore, glojson));
        }

        /// <summary>
        /// A missing entry is created and added to cfg.programmi, so a later save of the same cfg
        /// persists the defaults for that program.
        /// </summary>
        internal static CfgProgramma cfgprogrammafnz(CfgRoot cfg, string nome) {
            if (!cfg.programmi.TryGetValue(nome, out CfgProgramma? cp)) { cp = new CfgProgramma(); cfg.programmi[nome] = cp; }
            return cp;
        }

        internal static string normalizzaindirizzofnz(string testo, out bool corretto) {
            string s = testo.Trim().TrimEnd('/');
            corretto = !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (!corretto) return s;
            return "https://" + (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? s.Substring(7) : s);
        }

        internal static bool leggiavvioautomaticofnz() {
            // Checks only that a value named IxtaTia exists under the current user's Run key. Its
            // content is not compared with the current executable path.
            using (RegistryKey? chiave = Registry.CurrentUser.OpenSubKey(glochiaveavvio)) return chiave?.GetValue("IxtaTia") != null;
        }

        internal static bool impostaavvioautomaticofnz(bool attivo) {
            try {
                using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(glochiaveavvio)) {
                    // The executable path is quoted so a path containing spaces stays one token,
                    // followed by the /nascosto switch. DeleteValue with false does not throw when
                    // the value is already absent. Any registry error is reported only through the
                    // false return value.
                    if (attivo) chiave.SetValue("IxtaTia", "\"" + Application.ExecutablePath + "\" /nascosto");
                    else chiave.DeleteValue("IxtaTia", false);
                }
                return true;
            } catch (Exception) { return false; }
        }

        // ================================================================= PROGRAMMI
        internal static List<ProgrammaDorlaFen> rilevaprogrammifnz() {
            // Returns an empty list when the parent folder is missing. Subfolders are scanned in
            // case-insensitive name order. The launcher's own folder is one of them, so the
            // launcher appears in the list too.
            List<ProgrammaDorlaFen> elenco = new List<ProgrammaDorlaFen>();
            if (!Directory.Exists(glocartellaprogrammi)) return elenco;
            foreach (string cartella in Directory.GetDirectories(glocartellaprogrammi).OrderBy(c => c, StringComparer.OrdinalIgnoreCase)) {
                string nome = Path.GetFileName(cartella);
                string[] eseguibili = Directory.GetFiles(cartella, "*.exe").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
                if (eseguibili.Length == 0) continue;
                // Prefers the exe named like its folder, otherwise takes the first one
                // alphabetically. For a folder "Alfa" holding "Aiuto.exe" and "Alfa.exe", Alfa.exe
                // is chosen. Folders without an exe were skipped above. The version is the file's
                // FileVersion, or "" when that is missing.
                string percorso = eseguibili.FirstOrDefault(f => string.Equals(Path.GetFileName(f), nome + ".exe", StringComparison.OrdinalIgnoreCase)) ?? eseguibili[0];
                elenco.Add(new ProgrammaDorlaFen {
                    nome = nome, cartella = cartella, percorso = percorso, fileeseguibile = Path.GetFileName(percorso),
                    versione = FileVersionInfo.GetVersionInfo(percorso).FileVersion ?? ""
                });
            }
            return elenco;
        }

        /// <summary>
        /// Compares full paths without regard to case, so the launcher can recognise its own entry
        /// in the program list.
        /// </summary>
        internal static bool sonoiofnz(ProgrammaDorlaFen p) {
            return string.Equals(Path.GetFullPath(p.percorso), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A program with no recorded use, or with an unparseable date, gets DateTime.MinValue,
        /// which is earlier than any real use.
        /// </summary>
        internal static DateTime ultimousofnz(CfgLauncher cfg, string nome) {
            return cfg.ultimiusati.TryGetValue(nome, out string? quando) ? leggidatafnz(quando) : DateTime.MinValue;
        }

        internal static void avviaprogrammafnz(ProgrammaDorlaFen p, IWin32Window? owner) {
            CfgLauncher lau = caricacfglauncherfnz();
            // The last-use time is saved before the program is started or focused, so it is
            // recorded even when the start then fails.
            lau.ultimiusati[p.nome] = adessofnz();
            salvacfglauncherfnz(lau);
            try {
                // Looks for an already running process with the same executable name that owns a
                // main window. If one is found, it is shown and brought to the front instead of
                // being started a second time.
                Process? attivo = processifnz(p).FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
                if (attivo != null) {
                    // Only a missing user32.dll is ignored here. Any other exception reaches the
                    // outer catch and is shown as a start error.
                    try { ShowWindow(attivo.MainWindowHandle, 9); SetForegroundWindow(attivo.MainWindowHandle); } catch (DllNotFoundException) { }
                    return;
                }
                // Runs the exe directly, without the shell, and uses the program's own folder as
                // its working directory.
                Process.Start(new ProcessStartInfo(p.percorso) { WorkingDirectory = p.cartella, UseShellExecute = false });
            } catch (Exception ex) {
                mostraavvisofnz(owner, "Impossibile avviare " + p.nome + ": " + ex.Message, CategoriaAvviso.Errore);
            }
        }

        /// <summary>
        /// Matches processes by file name without extension only, so any process with that name
        /// counts, wherever its exe is.
        /// </summary>
        private static Process[] processifnz(ProgrammaDorlaFen p) {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(p.percorso));
        }

        // ================================================================= STATO
        internal static string statofnz(CfgRoot cfg, ProgrammaDorlaFen p) {
            // Checked in order of priority: a pending install outranks an available version, which
            // outranks "never checked", which outranks "up to date".
            CfgProgramma cp = cfgprogrammafnz(cfg, p.nome);
            if (cp.attesa.percorso.Length > 0) return "In attesa: versione " + cp.attesa.versione + " al prossimo avvio";
            if (disponibilefnz(cp, p)) return "Aggiornamento disponibile: versione " + cp.versionedisponibile;
            if (cp.ultimocontrollo.Length == 0) return "Mai controllato";
            return "Aggiornato (controllo del " + formatodatafnz(cp.ultimocontrollo) + ")";
        }

        /// <summary>
        /// Uses cfgprogrammafnz, which adds missing entries to the in-memory cfg, although nothing
        /// is saved here.
        /// </summary>
        internal static int contaaggiornamentifnz(CfgRoot cfg, List<ProgrammaDorlaFen> elenco) {
            return elenco.Count(p => disponibilefnz(cfgprogrammafnz(cfg, p.nome), p));
        }

        private static bool disponibilefnz(CfgProgramma cp, ProgrammaDorlaFen p) {
            // An offered version must be non-empty, must differ from the skipped version and must
            // be strictly newer than the installed one.
            return cp.versionedisponibile.Length > 0 && cp.versionedisponibile != cp.versionesaltata && confrontaversionifnz(cp.versionedisponibile, p.versione) > 0;
        }

        /// <summary>Confronto parte per parte: una parte mancante vale 0.</summary>
        internal static int confrontaversionifnz(string a, string b) {
            // Text that cannot be parsed counts as an empty version, so every part is 0. Examples:
            // "1.10" against "1.9" gives a positive result, "1.2" against "1.2.0" gives 0, and
            // "abc" against "0" gives 0.
            int[] va = partiversionefnz(a) ?? new int[0], vb = partiversionefnz(b) ?? new int[0];
            for (int i = 0; i < Math.Max(va.Length, vb.Length); i++) {
                int diff = (i < va.Length ? va[i] : 0).CompareTo(i < vb.Length ? vb[i] : 0);
                if (diff != 0) return diff;
            }
            return 0;
        }

        private static int[]? partiversionefnz(string versione) {
            string[] parti = versione.Trim().Split('.');
            int[] numeri = new int[parti.Length];
            // NumberStyles.None rejects signs, spaces and letters, so "1.2-beta", "1..2" and the
            // empty string all give null.
            for (int i = 0; i < parti.Length; i++) if (!int.TryParse(parti[i], NumberStyles.None, CultureInfo.InvariantCulture, out numeri[i])) return null;
            return numeri;
        }

        /// <summary>
        /// Limits the text to 63 characters: longer text keeps its first 60 characters plus "...",
        /// which is 63 in total.
        /// </summary>
        internal static string troncatooltipfnz(string testo) { return testo.Length <= 63 ? testo : testo.Substring(0, 60) + "..."; }

        /// <summary>
        /// The round-trip "o" format keeps the local offset, which leggidatafnz reads back with
        /// RoundtripKind.
        /// </summary>
        private static string adessofnz() { return DateTime.Now.ToString("o", CultureInfo.InvariantCulture); }

        private static DateTime leggidatafnz(string testo) {
            // Parsed times are converted to local time. Unparseable text becomes
            // DateTime.MinValue.
            return DateTime.TryParse(testo, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d) ? d.ToLocalTime() : DateTime.MinValue;
        }

        internal static string formatodatafnz(string testo) {
            // Empty text shows as "mai". Unparseable text shows as "01/01/0001 00:00", the format
            // of DateTime.MinValue.
            return testo.Length == 0 ? "mai" : leggidatafnz(testo).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        // ================================================================= CONTROLLO AGGIORNAMENTI
        /// <summary>Il controllo automatico tocca al programma: attivo e ultimo controllo piu' vecchio della frequenza.</summary>
        internal static bool controllodovutofnz(CfgRoot cfg, ProgrammaDorlaFen p, DateTime ora) {
            CfgProgramma cp = cfgprogrammafnz(cfg, p.nome);
            // When usaglobali is set, the enabled flag, interval and unit all come from the global
            // settings. Otherwise all three come from the program's own settings.
            bool attivo = cp.usaglobali ? cfg.globale.attivo : cp.attivo;
            int numero = cp.usaglobali ? cfg.globale.frequenzanumero : cp.frequenzanumero;
            string unita = cp.usaglobali ? cfg.globale.frequenzaunita : cp.frequenzaunita;
            if (!attivo) return false;
            // A program that has never been checked is due as soon as checks are enabled.
            if (cp.ultimocontrollo.Length == 0) return true;
            DateTime ultimo = leggidatafnz(cp.ultimocontrollo);
            // "giorni" adds days, "mesi" adds months, and any other unit counts as weeks. For
            // example, a last check on 1 March with 2 weeks is due from 15 March at the same hour.
            DateTime scadenza = unita == "giorni" ? ultimo.AddDays(numero) : unita == "mesi" ? ultimo.AddMonths(numero) : ultimo.AddDays(7 * numero);
            return ora >= scadenza;
        }

        private static string sitofnz(CfgRoot cfg, CfgProgramma cp) {
            // The program's own site is used only when usaglobali is off and its address is
            // non-empty. Trailing slashes are removed so that appending "/" gives exactly one
            // slash.
            return (cp.usaglobali || cp.indirizzosito.Length == 0 ? cfg.globale.indirizzosito : cp.indirizzosito).TrimEnd('/');
        }

        private static Dictionary<string, VoceManifest>? leggimanifestfnz(string sito, CfgGlobale g) {
            // At least one attempt is made even when tentativi is zero or negative. Every attempt
            // uses a new HttpClient with the configured timeout, and any failure, including
            // invalid JSON, moves on to the next attempt.
            for (int i = 0; i < Math.Max(1, g.tentativi); i++) {
                try {
                    using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(g.timeoutsecondi) }) {
                        string testo = client.GetStringAsync(sito + "/" + g.percorsomanifest).GetAwaiter().GetResult();
                        // A body that is the JSON literal null returns null at once, with no
                        // further attempt.
                        return JsonSerializer.Deserialize<Dictionary<string, VoceManifest>>(testo, glojson);
                    }
                } catch (Exception) { }
            }
            return null;
        }

        /// <summary>Un controllo dei programmi dati: un manifest per sito, un risultato per programma; le impostazioni vengono salvate.</summary>
        internal static List<RisultatoControllo> controllafnz(List<ProgrammaDorlaFen> elenco) {
            CfgRoot cfg = caricacfgfnz();
            // Caches one manifest per site address, so programs that share a site cause a single
            // download per call.
            Dictionary<string, Dictionary<string, VoceManifest>?> manifesti = new Dictionary<string, Dictionary<string, VoceManifest>?>();
            List<RisultatoControllo> risultati = new List<RisultatoControllo>();
            foreach (ProgrammaDorlaFen p in elenco) {
                CfgProgramma cp = cfgprogrammafnz(cfg, p.nome);
                string sito = sitofnz(cfg, cp);
                // A failed fetch is cached as null too, so the other programs on that site are not
                // retried within this call.
                if (!manifesti.TryGetValue(sito, out Dictionary<string, VoceManifest>? manifest)) manifesti[sito] = manifest = leggimanifestfnz(sito, cfg.globale);
                RisultatoControllo r = new RisultatoControllo { programma = p, esito = EsitoControllo.Errore };
                risultati.Add(r);
                // Without a manifest the result stays Errore. The program's last-check time and
                // available version are left unchanged.
                if (manifest == null) continue;
                // A manifest was read, so the check counts as done. The previous available version
                // is cleared before the new comparison.
                cp.ultimocontrollo = adessofnz();
                cp.versionedisponibile = "";
                // NonVerificabile covers a program missing from the manifest and version texts
                // that partiversionefnz rejects, whether the manifest's or the installed one.
                if (!manifest.TryGetValue(p.nome, out r.voce) || partiversionefnz(r.voce.versione) == null || partiversionefnz(p.versione) == null) {
                    r.esito = EsitoControllo.NonVerificabile;
                    continue;
                }
                bool nuova = confrontaversionifnz(r.voce.versione, p.versione) > 0;
                if (nuova) cp.versionedisponibile = r.voce.versione;
                // A newer version that the user skipped is still stored in versionedisponibile,
                // but the result is Aggiornato, as in disponibilefnz.
                r.esito = nuova && r.voce.versione != cp.versionesaltata ? EsitoControllo.Disponibile : EsitoControllo.Aggiornato;
            }
            // Saved once after the loop, so all last-check times and available versions are
            // written together.
            salvacfgfnz(cfg);
            return risultati;
        }

        internal static void controllamanualefnz(List<ProgrammaDorlaFen> elenco, IWin32Window? owner) {
            List<RisultatoControllo> risultati = controllafnz(elenco);
            bool offerto = false;
            // One dialog per available update, in list order. When the user sets annullatutto in a
            // dialog, the remaining offers are not shown.
            foreach (RisultatoControllo r in risultati.Where(x => x.esito == EsitoControllo.Disponibile)) {
                offerto = true;
                using (FormAvviso f = new FormAvviso(r.programma, r.voce, false)) {
                    f.ShowDialog(owner);
                    if (f.annullatutto) break;
                }
            }
            // When at least one offer was shown, no summary follows, even if other programs had
            // errors.
            if (offerto) return;
            string errori = string.Join(", ", risultati.Where(r => r.esito == EsitoControllo.Errore).Select(r => r.programma.nome));
            string nonverificabili = string.Join(", ", risultati.Where(r => r.esito == EsitoControllo.NonVerificabile).Select(r => r.programma.nome));
            // Success is reported only when no program ended with Errore or NonVerificabile.
            if (errori.Length == 0 && nonverificabili.Length == 0) { mostraavvisofnz(owner, "Tutti i programmi sono aggiornati.", CategoriaAvviso.Successo); return; }
            string testo = (errori.Length > 0 ? "Sito degli aggiornamenti non raggiungibile per: " + errori + ".\n" : "")
                + (nonverificabili.Length > 0 ? "Impossibile verificare: " + nonverificabili + "." : "");
            // Any unreachable site makes the message an error. Unverifiable programs alone make it
            // a warning.
            mostraavvisofnz(owner, testo.Trim(), errori.Length > 0 ? CategoriaAvviso.Errore : CategoriaAvviso.Avviso);
        }

        // ================================================================= INSTALLAZIONE AGGIORNAMENTI
        internal static bool aggiornaorafnz(ProgrammaDorlaFen p, VoceManifest voce, IWin32Window? owner) {
            // Installs only when the download passed the size and hash checks. A failure has
            // already been shown to the user by the step that failed.
            string? file = scaricaeverificafnz(p, voce, owner);
            return file != null && installafnz(p, file, voce.versione, owner);
        }

        internal static bool rimandafnz(ProgrammaDorlaFen p, VoceManifest voce, IWin32Window? owner) {
            string? file = scaricaeverificafnz(p, voce, owner);
            if (file == null) return false;
            CfgRoot cfg = caricacfgfnz();
            // Stores the checked file with its version and the manifest hash, so
            // applicapendentefnz can check the file again before installing it.
            cfgprogrammafnz(cfg, p.nome).attesa = new CfgAttesa { percorso = file, versione = voce.versione, hash = voce.sha256 };
            salvacfgfnz(cfg);
            return true;
        }

        /// <summary>
        /// Only one skipped version is kept per program. A newer manifest version differs from it
        /// and is offered again.
        /// </summary>
        internal static void saltafnz(ProgrammaDorlaFen p, VoceManifest voce) {
            CfgRoot cfg = caricacfgfnz();
            cfgprogrammafnz(cfg, p.nome).versionesaltata = voce.versione;
            salvacfgfnz(cfg);
        }

        /// <summary>
        /// True when any program has a pending installer path recorded.
        /// </summary>
        internal static bool haattesefnz(CfgRoot cfg) { return cfg.programmi.Values.Any(c => c.attesa.percorso.Length > 0); }

        /// <summary>Installa l'aggiornamento in attesa se il programma non e' in esecuzione (il launcher stesso non conta).</summary>
        internal static bool applicapendentefnz(ProgrammaDorlaFen p) {
            CfgRoot cfg = caricacfgfnz();
            if (!cfg.programmi.TryGetValue(p.nome, out CfgProgramma? cp) || cp.attesa.percorso.Length == 0) return false;
            // The launcher's own entry skips the running check, since the launcher itself is
            // always running when this code runs.
            if (!sonoiofnz(p) && processifnz(p).Length > 0) return false;
            CfgAttesa attesa = cp.attesa;
            // The pending entry is cleared and saved before the file is checked or installed, so a
            // missing, altered or failing file is not tried again.
            cp.attesa = new CfgAttesa();
            salvacfgfnz(cfg);
            // The file is hashed again against the hash saved with the entry, because it has sat
            // on disk since the download. A mismatch deletes it without any message.
            if (!File.Exists(attesa.percorso) || !string.Equals(hashfnz(attesa.percorso), attesa.hash, StringComparison.OrdinalIgnoreCase)) {
                cancellasicurofnz(attesa.percorso);
                return false;
            }
            return installafnz(p, attesa.percorso, attesa.versione, null);
        }

        internal static void verificaesitoaggiornamentofnz(IWin32Window? owner, List<ProgrammaDorlaFen> elenco) {
            CfgRoot cfg = caricacfgfnz();
            CfgTentativo t = cfg.tentativo;
            // An empty name means no installation has been recorded since the last call.
            if (t.nome.Length == 0) return;
            // The attempt is cleared and saved before the result is shown, so it is reported only
            // once.
            cfg.tentativo = new CfgTentativo();
            salvacfgfnz(cfg);
            ProgrammaDorlaFen? p = elenco.FirstOrDefault(x => x.nome == t.nome);
            // Success means the installed version, read again from the exe, is at least the
            // expected one. A program that is no longer in the list counts as a failure.
            if (p != null && confrontaversionifnz(p.versione, t.versioneattesa) >= 0) {
                // In this result mode the dialog receives no manifest entry.
                using (FormAvviso f = new FormAvviso(p, null!, true)) f.ShowDialog(owner);
                return;
            }
            mostraavvisofnz(owner, "L'aggiornamento di " + t.nome + " alla versione " + t.versioneattesa + " non risulta installato (versione attuale: "
                + (p != null && p.versione.Length > 0 ? p.versione : "sconosciuta") + ").", CategoriaAvviso.Errore);
        }

        /// <summary>Scarica l'installer nella finestra di avanzamento e lo verifica con il manifest; null se annullato, fallito o non valido.</summary>
        private static string? scaricaeverificafnz(ProgrammaDorlaFen p, VoceManifest voce, IWin32Window? owner) {
            CfgRoot cfg = caricacfgfnz();
            Uri indirizzo = new Uri(new Uri(sitofnz(cfg, cfgprogrammafnz(cfg, p.nome)) + "/"), voce.url);
            string cartella = Path.Combine(glocartelladati, "installer");
            Directory.CreateDirectory(cartella);
            // Path.GetFileName keeps only the last segment of the manifest's installer name, so
            // the file always lands in the installer folder and overwrites an earlier file with
            // the same name.
            string destinazione = Path.Combine(cartella, Path.GetFileName(voce.installer));
            // The default reason is cancellation. The lambda replaces it only when the download
            // fails without a cancellation request.
            string motivo = "Scaricamento di " + p.nome + " annullato.";
            string? scaricato;
            using (FormProgresso f = new FormProgresso("Scarico " + p.nome + " " + voce.versione)) {
                f.lavoro = (progresso, token) => {
                    // The exception filter leaves cancellations with the default message. The
                    // rethrow passes the failure on to the progress form.
                    try { return scaricafilefnz(indirizzo, destinazione, voce.dimensione, cfg.globale.timeoutsecondi, progresso, token); }
                    catch (Exception ex) when (!token.IsCancellationRequested) { motivo = "Scaricamento di " + p.nome + " non riuscito: " + ex.Message; throw; }
                };
                f.ShowDialog(owner);
                scaricato = f.risultato;
            }
            // A null result reports motivo. Otherwise the size and hash check decides. On any
            // failure the partial or wrong file is deleted before the message is shown.
            string? errore = scaricato == null ? motivo : verificafilefnz(destinazione, voce);
            if (errore == null) return destinazione;
            cancellasicurofnz(destinazione);
            mostraavvisofnz(owner, errore, CategoriaAvviso.Errore);
            return null;
        }

        private static string scaricafilefnz(Uri indirizzo, string destinazione, long dimensione, int timeout, IProgress<int> progresso, CancellationToken token) {
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeout) })
            using (HttpResponseMessage risposta = client.GetAsync(indirizzo, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult()) {
                risposta.EnsureSuccessStatusCode();
                // Progress uses the server's Content-Length and falls back to the manifest size.
                // When both are missing or zero, no progress is reported.
                long totale = risposta.Content.Headers.ContentLength ?? dimensione;
                using (Stream ingresso = risposta.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (FileStream uscita = File.Create(destinazione)) {
                    byte[] buffer = new byte[81920];
                    long letti = 0;
                    int n;
                    // ResponseHeadersRead lets the body arrive as a stream in 80 KB blocks. The
                    // token can stop both the request and each read. For example, 40960 bytes read
                    // of 163840 reports 25.
                    while ((n = ingresso.ReadAsync(buffer, 0, buffer.Length, token).GetAwaiter().GetResult()) > 0) {
                        uscita.Write(buffer, 0, n);
                        letti += n;
                        if (totale > 0) progresso.Report((int)(letti * 100 / totale));
                    }
                }
            }
            return destinazione;
        }

        /// <summary>Dimensione e SHA-256 del file scaricato contro il manifest: null se corrispondono, altrimenti il motivo.</summary>
        private static string? verificafilefnz(string file, VoceManifest voce) {
            // The size is compared only when the manifest gives a positive size.
            if (voce.dimensione > 0 && new FileInfo(file).Length != voce.dimensione) return "Il file scaricato per la versione " + voce.versione + " non ha la dimensione indicata dal manifest: eliminato.";
            // The hash is always compared, without regard to case, because hashfnz returns
            // lowercase hex while the manifest may use uppercase.
            if (!string.Equals(hashfnz(file), voce.sha256, StringComparison.OrdinalIgnoreCase)) return "L'impronta SHA-256 del file scaricato per la versione " + voce.versione + " non corrisponde al manifest: eliminato.";
            return null;
        }

        /// <summary>
        /// Returns the SHA-256 of the whole file as 64 lowercase hex digits with no separators.
        /// </summary>
        private static string hashfnz(string file) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream flusso = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(flusso)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Avvia l'installer nella cartella del programma e registra il tentativo da verificare al prossimo avvio.</summary>
        private static bool installafnz(ProgrammaDorlaFen p, string installer, string versione, IWin32Window? owner) {
            CfgRoot cfg = caricacfgfnz();
            try {
                // Starts the installer through the shell with the configured argument and the
                // program folder as its working directory. It does not wait for the installer to
                // finish.
                Process.Start(new ProcessStartInfo(installer, cfg.globale.argomentoinstaller) { WorkingDirectory = p.cartella, UseShellExecute = true });
            } catch (Exception ex) {
                mostraavvisofnz(owner, "Impossibile avviare l'installazione di " + p.nome + ": " + ex.Message, CategoriaAvviso.Errore);
                return false;
            }
            // The attempt is recorded only after a successful start. verificaesitoaggiornamentofnz
            // reads it later to compare versions.
            cfg.tentativo = new CfgTentativo { nome = p.nome, versioneprima = p.versione, versioneattesa = versione, quando = adessofnz() };
            salvacfgfnz(cfg);
            return true;
        }

        internal static void cancellasicurofnz(string file) {
            // Deletion errors are ignored, so callers can always clean up without handling an
            // exception.
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
        }

        // ================================================================= FINESTRE
        internal static void mostraimpostazionifnz(IWin32Window? owner) {
            using (FormImpostazioni f = new FormImpostazioni(rilevaprogrammifnz(), caricacfgfnz())) f.ShowDialog(owner);
        }

        internal static void mostramanualefnz(IWin32Window? owner) {
            using (FormManuale f = new FormManuale()) f.ShowDialog(owner);
        }

        internal static void mostraavvisofnz(IWin32Window? owner, string testo, CategoriaAvviso categoria) {
            using (FormMessaggio f = new FormMessaggio(testo, categoria)) f.ShowDialog(owner);
        }

        internal static Color coloredicategoriafnz(CategoriaAvviso categoria) {
            switch (categoria) {
                case CategoriaAvviso.Successo: return Color.FromArgb(60, 180, 90);
                case CategoriaAvviso.Avviso: return Color.FromArgb(230, 160, 40);
                case CategoriaAvviso.Errore: return Color.FromArgb(220, 70, 70);
                default: return glocoloreaccento;
            }
        }

        internal static string etichettacategoriafnz(CategoriaAvviso categoria) {
            switch (categoria) {
                case CategoriaAvviso.Successo: return "Operazione riuscita";
                case CategoriaAvviso.Avviso: return "Attenzione";
                case CategoriaAvviso.Errore: return "Errore";
                default: return "Informazione";
            }
        }

        internal static string versionegestorefnz() { return Assembly.GetExecutingAssembly().GetName().Version!.ToString(3); }

        internal static void applicatitlebarscurafnz(IntPtr finestra) {
            int scuro = 1;
            // Sets DWM window attribute 20 to 1. A missing dwmapi.dll or a missing entry point is
            // ignored, so the call never fails the form.
            try { DwmSetWindowAttribute(finestra, 20, ref scuro, sizeof(int)); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        internal static Panel creaintestazionefnz(string titolo) {
            Panel pannello = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = glocoloreintestazione };
            pannello.Controls.Add(new Label { Text = titolo, AutoSize = true, Location = new Point(16, 14), ForeColor = glocoloreaccento, Font = new Font(glofontgrassetto.FontFamily, 14f, FontStyle.Bold) });
            return pannello;
        }

        internal static Panel creapiedefnz(string testo) {
            Panel pannello = new Panel { Dock = DockStyle.Bottom, Height = 24, BackColor = glocolorepiede };
            pannello.Controls.Add(new Label { Text = testo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = glocolorenota });
            return pannello;
        }

        internal static Button creabottonefnz(string testo, Color colore) {
            Button bottone = new Button { Text = testo, FlatStyle = FlatStyle.Flat, BackColor = colore, ForeColor = glocoloretesto, Font = glofontbase, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            // The width is the measured text width plus 24 pixels of padding, and the height is
            // fixed at 30.
            bottone.Size = new Size(TextRenderer.MeasureText(testo, glofontbase).Width + 24, 30);
            bottone.FlatAppearance.BorderSize = 0;
            return bottone;
        }

        internal static TableLayoutPanel creatabellafnz() {
            return new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = glocolorearea, ForeColor = glocoloretesto };
        }

        internal static void aggiungirigatabellafnz(TableLayoutPanel tabella, string etichetta, params Control[] controlli) {
            // At least one control is required, since controlli[0] is read. With several controls,
            // they are grouped left to right in a FlowLayoutPanel placed in one cell.
            Control cella = controlli[0];
            if (controlli.Length > 1) {
                FlowLayoutPanel gruppo = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty, WrapContents = false };
                gruppo.Controls.AddRange(controlli);
                cella = gruppo;
            }
            // The row count is raised first, so both the label and the cell go into the new last
            // row.
            tabella.RowCount++;
            tabella.Controls.Add(new Label { Text = etichetta, AutoSize = true, Anchor = AnchorStyles.Left }, 0, tabella.RowCount - 1);
            tabella.Controls.Add(cella, 1, tabella.RowCount - 1);
        }

        internal static void stilizzacontrollifnz(Control radice) {
            foreach (Control c in radice.Controls) {
                // Input controls get the field colours and labels and check boxes get the text
                // colour. The method then descends into every child, so controls nested in panels
                // are styled too.
                if (c is TextBox || c is NumericUpDown || c is ComboBox) { c.BackColor = glocolorecampo; c.ForeColor = glocoloretestoinput; }
                else if (c is Label || c is CheckBox) c.ForeColor = glocoloretesto;
                stilizzacontrollifnz(c);
            }
        }

        internal static Bitmap disegnaingranaggiofnz(int lato, Color colore) {
            Bitmap immagine = new Bitmap(lato, lato);
            using (Graphics g = Graphics.FromImage(immagine))
            using (SolidBrush pennello = new SolidBrush(colore)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TranslateTransform(lato / 2f, lato / 2f);
                // Eight teeth, each a bar lato/5 wide running from the centre to the top edge,
                // rotated 45 degrees each time for a full turn. For lato 20 each tooth is 4 by 10
                // pixels.
                for (int i = 0; i < 8; i++) { g.FillRectangle(pennello, -lato / 10f, -lato / 2f, lato / 5f, lato / 2f); g.RotateTransform(45); }
                g.FillEllipse(pennello, -lato * 0.36f, -lato * 0.36f, lato * 0.72f, lato * 0.72f);
                // SourceCopy writes the transparent colour instead of blending it, which punches a
                // hole of diameter 0.28·lato into the body disc of diameter 0.72·lato. Normal
                // blending with a transparent brush would leave the disc unchanged.
                g.CompositingMode = CompositingMode.SourceCopy;
                using (SolidBrush foro = new SolidBrush(Color.Transparent)) g.FillEllipse(foro, -lato * 0.14f, -lato * 0.14f, lato * 0.28f, lato * 0.28f);
            }
            return immagine;
        }

        /// <summary>Banda verticale dei menu: il nome DorlaFen scritto dal basso verso l'alto.</summary>
        internal static Image logoruotatofnz() {
            // The text is drawn on a 160×28 strip. The rotation then turns it into a 28×160 image
            // whose text reads from bottom to top.
            Bitmap immagine = new Bitmap(160, 28);
            using (Graphics g = Graphics.FromImage(immagine))
            using (SolidBrush pennello = new SolidBrush(glocoloreaccento)) {
                g.Clear(glocoloreintestazione);
                g.DrawString("DorlaFen", glofontgrassetto, pennello, 8, 5);
            }
            immagine.RotateFlip(RotateFlipType.Rotate270FlipNone);
            return immagine;
        }

        internal static Icon iconadiapplicazionefnz() {
            // Extracted from the launcher's exe on the first call, falling back to the standard
            // application icon. The same Icon object is returned from then on.
            return gloicona ??= Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }

        internal static Image iconadiprogrammafnz(ProgrammaDorlaFen p) {
            Bitmap immagine = new Bitmap(24, 24);
            try {
                // Any extraction error leaves a transparent 24×24 image, so a missing or
                // unreadable exe still yields an image.
                using (Icon? icona = Icon.ExtractAssociatedIcon(p.percorso))
                using (Graphics g = Graphics.FromImage(immagine)) if (icona != null) g.DrawIcon(icona, new Rectangle(0, 0, 24, 24));
            } catch (Exception) { }
            return immagine;
        }
    }
}
