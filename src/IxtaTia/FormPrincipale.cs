/*
 * Runs the main window that lists programs, launches them and starts manual update checks, with a
 * tray icon kept alive while the window is hidden. Every refresh goes through aggiornaelencofnz,
 * which reloads detection and both configurations, filters and sorts the visible programs, and
 * touches the ListView only when a signature of those rows has changed. A one-minute timer applies
 * pending updates and refreshes the list. A one-second timer polls for a request file so another
 * instance can bring this window forward. A user close only hides to the tray, whose menu is
 * rebuilt on each opening from the last visible list.
 */
using System.Reflection;

namespace IxtaTia;

/// <summary>
/// Finestra principale: elenco programmi, avvio e controlli manuali.
/// </summary>
internal sealed class FormPrincipale : FormBaseDorlaFen
{
    private readonly ListViewDorlaFen lista = new ListViewDorlaFen { Dock = DockStyle.Fill };
    /// <summary>
    /// Icons are keyed by program name; aggiornaelencofnz adds one per new name and nothing here
    /// removes them.
    /// </summary>
    private readonly ImageList immagini = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(24, 24) };
    /// <summary>
    /// Full list from the last detection, hidden programs included; update counts, pending updates
    /// and "check all" use this list rather than the visible one.
    /// </summary>
    private List<ProgrammaDorlaFen> elenco = new List<ProgrammaDorlaFen>();
    /// <summary>Programmi visibili nello stesso ordine della lista: riusati dal menu del vassoio.</summary>
    private List<ProgrammaDorlaFen> ultimevisibili = new List<ProgrammaDorlaFen>();
    /// <summary>
    /// When true, hidden programs pass the filter too and are drawn in grey; toggled from the
    /// context menu.
    /// </summary>
    private bool mostranascosti;
    /// <summary>Firma dell'elenco gia' disegnato: se non cambia, il rebuild si salta.</summary>
    private string firmaelenco = "";

    private readonly MenuDorlaFen menu = new MenuDorlaFen(true);
    /// <summary>Voce di menu abilitata solo se il programma selezionato ha un percorso.</summary>
    private ToolStripItem? vocemenuavvia;
    /// <summary>
    /// Read only once, on the first SetVisibleCore call, to decide whether the app starts in the
    /// tray.
    /// </summary>
    private readonly bool nascostoiniziale;
    /// <summary>Striscia in basso con i comandi.</summary>
    private readonly Panel azioni = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Gestore.glocolorefondo };
    private readonly Button btnavvia;
    private readonly Button btncontrolla;
    /// <summary>
    /// Starts invisible; Load and a user close make it visible, and FormClosed hides and disposes
    /// it.
    /// </summary>
    private readonly NotifyIcon vassoio = new NotifyIcon();
    private readonly MenuDorlaFen menuvassoio = new MenuDorlaFen(true);
    /// <summary>Controllo periodico degli aggiornamenti in attesa e del testo del vassoio.</summary>
    private readonly System.Windows.Forms.Timer tmrapplica = new System.Windows.Forms.Timer { Interval = 60_000 };
    private readonly Panel intestazione;
    private readonly Button btnaiuto;
    private readonly Button btnimpostazioni;
    private readonly Panel piede;
    /// <summary>Controllo periodico della richiesta di mostrarsi inviata da una seconda istanza.</summary>
    private readonly System.Windows.Forms.Timer tmrmostra = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// True until the first SetVisibleCore call, so the start-hidden handling runs exactly once.
    /// </summary>
    private bool primavisibilita = true;

    /// <summary>
    /// Only builds controls and wires events; the list is first filled, and both timers started, in
    /// the Load handler.
    /// </summary>
    internal FormPrincipale(bool nascosto) : base("IxtaTia v" + Gestore.versionegestorefnz())
    {
        nascostoiniziale = nascosto;
        Size = new Size(780, 480);
        MinimumSize = new Size(640, 400);
        StartPosition = FormStartPosition.CenterScreen;
        intestazione = Gestore.creaintestazionefnz("IxtaTia");
        btnaiuto = Gestore.creabottonefnz("?", Gestore.globottoneneutro);
        btnaiuto.Size = new Size(36, 36);
        btnimpostazioni = Gestore.creabottonefnz("", Gestore.glocoloreintestazione);
        btnimpostazioni.Size = new Size(36, 36);
        btnimpostazioni.Image = Gestore.disegnaingranaggiofnz(24, Gestore.glocoloretestoinput);
        btnimpostazioni.ImageAlign = ContentAlignment.MiddleCenter;
        intestazione.Controls.Add(btnaiuto);
        intestazione.Controls.Add(btnimpostazioni);
        // Header buttons are anchored by hand from the right edge, so they are placed again
        // whenever the header is resized.
        intestazione.Resize += (s, e) => posizionaintestazionefnz();
        piede = Gestore.creapiedefnz("Analyst: DorlaFen | Dev: Claude AI | v" + Gestore.versionegestorefnz() + " | CC BY 4.0 - dorlafen.example");
        btnavvia = Gestore.creabottonefnz("Avvia", Gestore.globottoneprimario);
        btnavvia.Location = new Point(12, 9);
        btnavvia.Size = new Size(110, 32);
        btncontrolla = Gestore.creabottonefnz("Controlla tutti", Gestore.globottoneneutro);
        btncontrolla.Location = new Point(130, 9);
        btncontrolla.Size = new Size(130, 32);
        azioni.Controls.Add(btnavvia);
        azioni.Controls.Add(btncontrolla);
        lista.SmallImageList = immagini;
        lista.Columns.Add("Programma", 220);
        lista.Columns.Add("Versione", 90);
        lista.Columns.Add("Stato", 330);
        lista.ContextMenuStrip = menu;
        // Le colonne si adattano alla finestra reale.
        lista.HandleCreated += (s, e) => lista.adattacolonnefnz();
        lista.Resize += (s, e) => lista.adattacolonnefnz();
        // Kept so the menu entry can be enabled and disabled together with the Launch button.
        vocemenuavvia = menu.Items.Add("Avvia", null, (s, e) => avviaselezionatofnz());
        menu.Items.Add("Aggiornamenti...", null, (s, e) => aggiornaselezionatofnz());
        menu.Items.Add("Nascondi o mostra nell'elenco", null, (s, e) => nascondiomostraselezionatofnz());
        // Flipping the flag changes which programs pass the filter, so the signature changes and
        // the list is redrawn.
        menu.Items.Add("Mostra programmi nascosti", null, (s, e) => { mostranascosti = !mostranascosti; aggiornaelencofnz(); });
        // Launch availability is recomputed just before the context menu shows, using the current
        // selection.
        menu.Opening += (s, e) => aggiornastatobottoniavviofnz();
        Controls.Add(lista);
        Controls.Add(azioni);
        Controls.Add(piede);
        Controls.Add(intestazione);
        lista.DoubleClick += (s, e) => avviaselezionatofnz();
        lista.MouseClick += (s, e) => gestisciclicfnz(e);
        lista.SelectedIndexChanged += (s, e) => aggiornastatobottoniavviofnz();
        btnavvia.Click += (s, e) => avviaselezionatofnz();
        btncontrolla.Click += (s, e) => controllatuttifnz();
        // Settings may change configuration, so the list is refreshed once the settings call
        // returns.
        btnimpostazioni.Click += (s, e) => { Gestore.mostraimpostazionifnz(this); aggiornaelencofnz(); };
        btnaiuto.Click += (s, e) => Gestore.mostramanualefnz(this);
        // Pending updates are applied before the refresh, so applied versions show in the same
        // tick.
        tmrapplica.Tick += (s, e) => { controllaattesefnz(); aggiornaelencofnz(); };
        // Vassoio: clic sinistro riapre la finestra, destro mostra il menu.
        vassoio.Icon = Gestore.iconadiapplicazionefnz();
        vassoio.Text = "IxtaTia";
        vassoio.ContextMenuStrip = menuvassoio;
        vassoio.Visible = false;
        vassoio.MouseUp += (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                mostrafinestrafnz();
            }
            else if (e.Button == MouseButtons.Right)
            {
                // Il menu si apre con il metodo interno di NotifyIcon.
                var metodo = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                // If the non-public method is not found, GetMethod returns null and a right click
                // does nothing.
                metodo?.Invoke(vassoio, null);
            }
        };
        // Rebuilt on every opening so the count and launch entries match the latest refresh.
        menuvassoio.Opening += (s, e) => costruisciMenuVassoio();
        FormClosing += (s, e) =>
        {
            // Only a user close is turned into hide-to-tray; other reasons, such as
            // Application.Exit or a system shutdown, let the form close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                vassoio.Visible = true;
            }
        };
        Load += (s, e) =>
        {
            vassoio.Visible = true;
            // The list is filled before verificaesitoaggiornamentofnz so that call receives a
            // freshly detected elenco, and redrawn after it.
            aggiornaelencofnz();
            Gestore.verificaesitoaggiornamentofnz(this, elenco);
            aggiornaelencofnz();
            tmrapplica.Start();
            tmrmostra.Start();
            // Pending updates are applied once at start instead of waiting a minute for the first
            // tick.
            controllaattesefnz();
            aggiornastatobottoniavviofnz();
        };
        tmrmostra.Tick += (s, e) =>
        {
            if (File.Exists(Gestore.glofilerichiestamostra))
            {
                // The request file is deleted before showing, so one request shows the window once
                // and not on every later tick.
                Gestore.cancellasicurofnz(Gestore.glofilerichiestamostra);
                mostrafinestrafnz();
            }
        };
        // Timers are stopped and the icon hidden before disposal, so nothing fires on a closed
        // form and no icon stays in the notification area.
        FormClosed += (s, e) => { tmrapplica.Stop(); tmrmostra.Stop(); vassoio.Visible = false; vassoio.Dispose(); };
    }

    /// <inheritdoc />
    // Se avviata nascosta, la finestra non compare alla prima richiesta di visibilita'.
    protected override void SetVisibleCore(bool value)
    {
        if (primavisibilita)
        {
            primavisibilita = false;
            if (nascostoiniziale)
            {
                // Showing and then hiding once still raises Load, which starts the tray icon and
                // timers, while the window never appears.
                base.SetVisibleCore(true);
                base.SetVisibleCore(false);
                return;
            }
            base.SetVisibleCore(value);
            return;
        }
        // Later calls pass through unchanged, so Show from the tray or a second instance works
        // normally.
        base.SetVisibleCore(value);
    }

    private void aggiornastatobottoniavviofnz()
    {
        var sel = selezionatofnz();
        // A program is launchable only if it is selected and has a non-blank path; the tray menu
        // filters launch entries by the same path rule.
        bool ok = sel is not null && !string.IsNullOrWhiteSpace(sel.percorso);
        btnavvia.Enabled = ok;
        if (vocemenuavvia is not null)
        {
            vocemenuavvia.Enabled = ok;
        }
    }

    private void posizionaintestazionefnz()
    {
        // Fixed offsets from the right edge, 10 px from the top; a header 780 px wide puts the
        // gear at x 732 and help at x 688.
        btnimpostazioni.Location = new Point(intestazione.Width - 48, 10);
        btnaiuto.Location = new Point(intestazione.Width - 92, 10);
    }

    private void controllatuttifnz()
    {
        // The button stays disabled for the whole check and is re-enabled even if the check
        // throws; in that case the exception propagates and the list refresh is skipped.
        btncontrolla.Enabled = false;
        try { Gestore.controllamanualefnz(elenco, this); }
        finally { btncontrolla.Enabled = true; }
        aggiornaelencofnz();
    }

    private void aggiornaelencofnz()
    {
        // Detection and both configurations are reloaded on every call, so changes made outside
        // this window show up at the next tick.
        elenco = Gestore.rilevaprogrammifnz();
        var cfg = Gestore.caricacfgfnz();
        var lau = Gestore.caricacfglauncherfnz();
        // Hidden names are dropped unless mostranascosti is set; the rest are sorted by descending
        // last use, and programs with equal values fall back to name order.
        var visibili = elenco.Where(p => mostranascosti || !lau.nascosti.Contains(p.nome))
                             .OrderByDescending(p => Gestore.ultimousofnz(lau, p.nome)).ThenBy(p => p.nome).ToList();
        // Stored even when the view is left unchanged, so the tray menu always follows the latest
        // order.
        ultimevisibili = visibili;
        // Rebuild dell'elenco ad ogni tick (1 minuto). Se nulla e' cambiato, basta lasciare
        // intatta la lista e la sua barra di scorrimento.
        string firma = string.Join("\n", visibili.Select(p =>
            p.nome + "|" + p.versione + "|" + Gestore.statofnz(cfg, p) + "|" + lau.nascosti.Contains(p.nome) + "|" + p.percorso));
        if (firma == firmaelenco)
        {
            // Tray text is refreshed anyway: its count covers hidden programs, whose changes do
            // not alter this signature.
            aggiornaintestazionevassoiofnz();
            return;
        }
        firmaelenco = firma;
        // Aggiornamento sul posto: le righe gia' presenti vengono riusate e lo scorrimento resta dov'era.
        lista.BeginUpdate();
        var visibiliNomi = new HashSet<string>(visibili.Select(p => p.nome));
        // Via prima quelli che non ci sono piu'.
        for (int i = lista.Items.Count - 1; i >= 0; i--)
        {
            if (!visibiliNomi.Contains(((ProgrammaDorlaFen)lista.Items[i].Tag!).nome))
            {
                lista.Items.RemoveAt(i);
            }
        }
        // Stesso ordine nelle voci: altrimenti si ricostruisce l'elenco da zero.
        var corrente = lista.Items.Cast<ListViewItem>().Select(r => ((ProgrammaDorlaFen)r.Tag!).nome).ToList();
        // Rows are reused only if the surviving names already equal the new list exactly: rows A,B
        // with new list A,B keep their rows, but A,B with new list A,B,C fails and everything is
        // re-added.
        if (!corrente.SequenceEqual(visibili.Select(p => p.nome)))
        {
            lista.Items.Clear();
        }
        foreach (var p in visibili)
        {
            // Each icon is loaded once per name and then reused from the ImageList.
            if (!immagini.Images.ContainsKey(p.nome))
            {
                immagini.Images.Add(p.nome, Gestore.iconadiprogrammafnz(p));
            }
            var riga = trovarigafnz(p.nome);
            if (riga is null)
            {
                // The name is both the row text and the ImageList key of its icon.
                riga = new ListViewItem(p.nome, p.nome);
                riga.SubItems.Add("");
                riga.SubItems.Add("");
                lista.Items.Add(riga);
            }
            // Tag, version and status are rewritten on reused rows too, so lookups and launches
            // use the latest detected object.
            riga.Tag = p;
            riga.SubItems[1].Text = p.versione;
            riga.SubItems[2].Text = Gestore.statofnz(cfg, p);
            // I programmi nascosti, se mostrati, appaiono in grigio.
            riga.ForeColor = lau.nascosti.Contains(p.nome) ? Color.Gray : Gestore.glocoloretesto;
        }
        lista.EndUpdate();
        // Le colonne seguono la finestra anche senza ridimensionarla: il testo di stato puo' allungarsi.
        lista.adattacolonnefnz();
        aggiornaintestazionevassoiofnz();
    }

    /// <summary>Riga della lista per il programma con il nome dato.</summary>
    private ListViewItem? trovarigafnz(string nome)
    {
        // Linear scan that casts every Tag; this relies on each row getting a ProgrammaDorlaFen
        // Tag in aggiornaelencofnz.
        foreach (ListViewItem riga in lista.Items)
        {
            if (((ProgrammaDorlaFen)riga.Tag!).nome == nome)
            {
                return riga;
            }
        }
        return null;
    }

    private void aggiornaintestazionevassoiofnz()
    {
        int conto = Gestore.contaaggiornamentifnz(Gestore.caricacfgfnz(), elenco);
        // NotifyIcon.Text rejects overly long strings, so the text goes through troncatooltipfnz.
        vassoio.Text = Gestore.troncatooltipfnz("IxtaTia - " + conto.ToString(System.Globalization.CultureInfo.InvariantCulture) + " aggiornamenti disponibili");
    }

    private void gestisciclicfnz(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        var info = lista.HitTest(e.Location);
        if (info.Item is null || info.SubItem is null || info.Item.Tag is not ProgrammaDorlaFen p)
        {
            return;
        }

        // Index 2 is the Stato column, the third one added in the constructor.
        int indice = info.Item.SubItems.IndexOf(info.SubItem);
        if (indice != 2)
        {
            return;
        }

        var testoColonnaStato = info.SubItem.Text;
        // Ordinal prefix match on the displayed status text: only rows whose status starts with
        // one of these two phrases react, so rewording those statuses in statofnz would stop this
        // click from starting a check.
        if (testoColonnaStato.StartsWith("Aggiornamento disponibile", StringComparison.Ordinal) || testoColonnaStato.StartsWith("In attesa", StringComparison.Ordinal))
        {
            Gestore.controllamanualefnz(new List<ProgrammaDorlaFen> { p }, this);
            aggiornaelencofnz();
        }
    }

    private ProgrammaDorlaFen? selezionatofnz()
    {
        if (lista.SelectedItems.Count == 0)
        {
            return null;
        }
        // Only the first selected row is used, and a Tag that is not a program gives null.
        return lista.SelectedItems[0].Tag as ProgrammaDorlaFen;
    }

    private void avviaselezionatofnz()
    {
        var p = selezionatofnz();
        if (p is null)
        {
            return;
        }

        Gestore.avviaprogrammafnz(p, this);
        // Refreshed after launching so the list reorders if the last-use value changed.
        aggiornaelencofnz();
    }

    private void aggiornaselezionatofnz()
    {
        var p = selezionatofnz();
        if (p is null)
        {
            return;
        }
        Gestore.controllamanualefnz(new List<ProgrammaDorlaFen> { p }, this);
        aggiornaelencofnz();
    }

    private void nascondiomostraselezionatofnz()
    {
        var p = selezionatofnz();
        if (p is null)
        {
            return;
        }
        // The launcher config is reloaded here, its hidden set toggled and saved at once; the
        // refresh then reads the saved state back.
        var cfg = Gestore.caricacfglauncherfnz();
        if (cfg.nascosti.Contains(p.nome))
        {
            cfg.nascosti.Remove(p.nome);
        }
        else
        {
            cfg.nascosti.Add(p.nome);
        }
        Gestore.salvacfglauncherfnz(cfg);
        aggiornaelencofnz();
    }

    private void costruisciMenuVassoio()
    {
        // Cleared first so repeated openings never accumulate entries; the count line is disabled,
        // so it only informs.
        menuvassoio.Items.Clear();
        int conto = Gestore.contaaggiornamentifnz(Gestore.caricacfgfnz(), elenco);
        menuvassoio.Items.Add(new ToolStripMenuItem("Aggiornamenti disponibili: " + conto.ToString(System.Globalization.CultureInfo.InvariantCulture)) { Enabled = false });
        menuvassoio.Items.Add(new ToolStripSeparator());
        // Entries follow ultimevisibili, so hidden programs appear only while they are listed, and
        // programs without a path are skipped.
        foreach (var p in ultimevisibili)
        {
            if (!string.IsNullOrWhiteSpace(p.percorso))
            {
                var corrente = p;
                menuvassoio.Items.Add("Avvia " + p.nome, null, (_, _) => Gestore.avviaprogrammafnz(corrente, this));
            }
        }
        menuvassoio.Items.Add(new ToolStripSeparator());
        menuvassoio.Items.Add("Apri launcher", null, (_, _) => mostrafinestrafnz());
        menuvassoio.Items.Add("Impostazioni", null, (_, _) => Gestore.mostraimpostazionifnz(this));
        // Application.Exit closes the form with a non-user reason, so FormClosing lets it through
        // and FormClosed cleans up the tray icon.
        menuvassoio.Items.Add("Esci", null, (_, _) => Application.Exit());
    }

    private void mostrafinestrafnz()
    {
        Show();
        // Normal state restores a minimized window, and Activate brings it to the front.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void controllaattesefnz()
    {
        // Returns early unless the configuration reports something pending.
        if (!Gestore.haattesefnz(Gestore.caricacfgfnz()))
        {
            return;
        }

        bool riavval = false;
        bool cambiata = false;
        // Every program is tried; cambiata records whether any update was applied, and riavval
        // whether sonoiofnz is true for any applied program.
        foreach (var p in elenco)
        {
            if (Gestore.applicapendentefnz(p))
            {
                cambiata = true;
                if (Gestore.sonoiofnz(p))
                {
                    riavval = true;
                }
            }
        }
        if (cambiata)
        {
            // The list is redrawn before any exit below, so applied versions are reflected first.
            aggiornaelencofnz();
        }
        if (riavval)
        {
            // Il gestore stesso e' stato aggiornato: si chiude.
            Application.Exit();
        }
    }
}
