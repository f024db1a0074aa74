namespace IxtaTia {
    /// <summary>
    /// The settings dialog. Configuration is written only by salvatutto. Autostart is the
    /// exception: it is applied as soon as the box is toggled.
    /// </summary>
    internal sealed class FormImpostazioni : FormBaseDorlaFen {
        private readonly List<ProgrammaDorlaFen> elenco; private readonly CfgRoot cfg;
        private readonly Panel intestazione, piede; private bool ignoraeventoavvioautomatico;
        private readonly AccordionDorlaFen fisarmonica = new AccordionDorlaFen { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = Gestore.glocolorepiede };
        private readonly CheckBox chkavvioautomatico = new CheckBox { Text = "Avvia all'accesso a Windows", AutoSize = true };
        private readonly CheckBox chkgattivo = new CheckBox { Text = "Controllo automatico attivo", AutoSize = true };
        private readonly NumericUpDown spgfrequenza = new NumericUpDown { Minimum = 1, Maximum = 999, Width = 70 };
        private readonly ComboBox cmbgunita = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        private readonly TextBox txtgindirizzo = new TextBox { Width = 300 };
        private readonly TextBox txtgmanifest = new TextBox { Width = 300 };
        private readonly NumericUpDown spgtimeout = new NumericUpDown { Minimum = 5, Maximum = 300, Width = 70 };
        private readonly NumericUpDown spgtentativi = new NumericUpDown { Minimum = 1, Maximum = 10, Width = 70 };
        private readonly Dictionary<string, ControlliProgramma> controlli = new Dictionary<string, ControlliProgramma>();

        internal FormImpostazioni(List<ProgrammaDorlaFen> elencoprogrammi, CfgRoot cfginiziale) : base("Impostazioni - IxtaTia v" + Gestore.versionegestorefnz()) {
            elenco = elencoprogrammi; cfg = cfginiziale;
            Size = new Size(660, 520); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            intestazione = Gestore.creaintestazionefnz("Impostazioni");
            piede = Gestore.creapiedefnz("Analyst: DorlaFen | Dev: Claude AI | v" + Gestore.versionegestorefnz() + " | CC BY 4.0 - dorlafen.example");
            cmbgunita.Items.AddRange(new object[] { "giorni", "settimane", "mesi" });
            // Checked is set before the handler is attached, so loading the current state does not
            // call impostaavvioautomaticofnz.
            chkavvioautomatico.Checked = Gestore.leggiavvioautomaticofnz();
            chkavvioautomatico.CheckedChanged += (s, e) => {
                // The flag is raised while a failed change is being reverted. Without it, the
                // revert would call impostaavvioautomaticofnz again with the opposite value.
                if (ignoraeventoavvioautomatico) return;
                bool desiderato = chkavvioautomatico.Checked;
                if (!Gestore.impostaavvioautomaticofnz(desiderato)) {
                    ignoraeventoavvioautomatico = true;
                    chkavvioautomatico.Checked = !desiderato;
                    ignoraeventoavvioautomatico = false;
                    Gestore.mostraavvisofnz(this, "Impossibile " + (desiderato ? "attivare" : "disattivare") + " l'avvio automatico di IxtaTia.", CategoriaAvviso.Errore);
                }
            };
            // sezione generale
            chkgattivo.Checked = cfg.globale.attivo;
            // Setting NumericUpDown.Value outside Minimum..Maximum throws, so stored values are
            // clamped first. A stored 0 shows as 1 and 1500 shows as 999. Saving then writes the
            // clamped value.
            spgfrequenza.Value = Math.Min(999, Math.Max(1, cfg.globale.frequenzanumero));
            int ixg = cmbgunita.Items.IndexOf(cfg.globale.frequenzaunita);
            // An unknown or missing unit falls back to index 1, "settimane".
            cmbgunita.SelectedIndex = ixg >= 0 ? ixg : 1;
            txtgindirizzo.Text = cfg.globale.indirizzosito; txtgmanifest.Text = cfg.globale.percorsomanifest;
            spgtimeout.Value = Math.Min(300, Math.Max(5, cfg.globale.timeoutsecondi));
            spgtentativi.Value = Math.Min(10, Math.Max(1, cfg.globale.tentativi));
            TableLayoutPanel tg = Gestore.creatabellafnz();
            Gestore.aggiungirigatabellafnz(tg, "", chkavvioautomatico);
            Gestore.aggiungirigatabellafnz(tg, "", chkgattivo);
            Gestore.aggiungirigatabellafnz(tg, "Frequenza controllo", spgfrequenza, cmbgunita);
            Gestore.aggiungirigatabellafnz(tg, "Indirizzo sito", txtgindirizzo);
            Gestore.aggiungirigatabellafnz(tg, "Percorso manifest", txtgmanifest);
            Gestore.aggiungirigatabellafnz(tg, "Timeout (secondi)", spgtimeout);
            Gestore.aggiungirigatabellafnz(tg, "Tentativi di rete", spgtentativi);
            // The section height is the table's preferred height plus 24 pixels.
            fisarmonica.aggiungisezionefnz("Generale", tg, tg.PreferredSize.Height + 24);
            // una sezione per programma
            foreach (ProgrammaDorlaFen p in elenco) {
                CfgProgramma cp = Gestore.cfgprogrammafnz(cfg, p.nome);
                ControlliProgramma c = new ControlliProgramma { programma = p };
                c.unita.Items.AddRange(new object[] { "giorni", "settimane", "mesi" });
                c.usaglobali.Checked = cp.usaglobali; c.attivo.Checked = cp.attivo;
                c.frequenza.Value = Math.Min(999, Math.Max(1, cp.frequenzanumero));
                int ixu = c.unita.Items.IndexOf(cp.frequenzaunita); c.unita.SelectedIndex = ixu >= 0 ? ixu : 1;
                c.indirizzo.Text = cp.indirizzosito;
                c.ultimo.Text = "Ultimo controllo: " + Gestore.formatodatafnz(cp.ultimocontrollo);
                c.saltata.Text = "Versione saltata: " + (cp.versionesaltata.Length > 0 ? cp.versionesaltata : "nessuna");
                c.controllaora.Click += (s, e) => controllaprogrammaqui(c.programma);
                TableLayoutPanel tp = Gestore.creatabellafnz();
                Gestore.aggiungirigatabellafnz(tp, "", c.usaglobali);
                Gestore.aggiungirigatabellafnz(tp, "", c.attivo);
                Gestore.aggiungirigatabellafnz(tp, "Frequenza controllo", c.frequenza, c.unita);
                Gestore.aggiungirigatabellafnz(tp, "Indirizzo sito (vuoto = globale)", c.indirizzo);
                Gestore.aggiungirigatabellafnz(tp, "", c.ultimo);
                Gestore.aggiungirigatabellafnz(tp, "", c.saltata);
                Gestore.aggiungirigatabellafnz(tp, "", c.controllaora);
                fisarmonica.aggiungisezionefnz(p.nome, tp, tp.PreferredSize.Height + 24);
                // Keyed by program name. If two programs share a name, both sections appear, but
                // only the later one's controls are saved.
                controlli[p.nome] = c;
            }
            Gestore.stilizzacontrollifnz(fisarmonica);
            Button salva = Gestore.creabottonefnz("Salva", Gestore.globottoneprimario); salva.Size = new Size(100, 32);
            Button annulla = Gestore.creabottonefnz("Annulla", Gestore.globottoneneutro); annulla.Size = new Size(100, 32);
            Button tutti = Gestore.creabottonefnz("Controlla tutti", Gestore.globottoneneutro); tutti.Size = new Size(130, 32);
            // Annulla only closes. Autostart has already been applied by then, but the other
            // fields are discarded.
            salva.Click += (s, e) => { salvatutto(); Close(); };
            annulla.Click += (s, e) => Close();
            // Saves first, so the check runs with the values currently on screen.
            tutti.Click += (s, e) => { salvatutto(); Gestore.controllamanualefnz(elenco, this); };
            barra.Controls.Add(annulla); barra.Controls.Add(salva); barra.Controls.Add(tutti);
            CancelButton = annulla;
            Controls.Add(fisarmonica); Controls.Add(barra); Controls.Add(piede); Controls.Add(intestazione);
        }

        /// <summary>
        /// Reloads the configuration from disk instead of reusing cfg. Fields this dialog does not
        /// edit, such as the last-check time and the skipped version, keep their stored values.
        /// </summary>
        private void salvatutto() {
            CfgRoot r = Gestore.caricacfgfnz();
            r.globale.attivo = chkgattivo.Checked;
            r.globale.frequenzanumero = (int)spgfrequenza.Value;
            r.globale.frequenzaunita = cmbgunita.SelectedItem != null ? cmbgunita.SelectedItem.ToString() : "settimane";
            bool corrIndGl;
            // The warning shows the corrected address, which is what gets stored.
            r.globale.indirizzosito = Gestore.normalizzaindirizzofnz(txtgindirizzo.Text, out corrIndGl);
            if (corrIndGl) Gestore.mostraavvisofnz(this, "L'indirizzo del sito deve iniziare con https. Corretto in: " + r.globale.indirizzosito, CategoriaAvviso.Avviso);
            string mf = txtgmanifest.Text.Trim();
            // A blank manifest path is stored as the default path, never as an empty string.
            r.globale.percorsomanifest = mf.Length > 0 ? mf : Gestore.glomanifestpredefinito;
            r.globale.timeoutsecondi = (int)spgtimeout.Value;
            r.globale.tentativi = (int)spgtentativi.Value;
            foreach (ControlliProgramma c in controlli.Values) {
                CfgProgramma cp = Gestore.cfgprogrammafnz(r, c.programma.nome);
                cp.usaglobali = c.usaglobali.Checked;
                cp.attivo = c.attivo.Checked;
                cp.frequenzanumero = (int)c.frequenza.Value;
                cp.frequenzaunita = c.unita.SelectedItem != null ? c.unita.SelectedItem.ToString() : "settimane";
                string s = c.indirizzo.Text.Trim();
                // An empty per-program address is kept as "". The field label says an empty value
                // means the global address is used. It is not normalized.
                if (s.Length == 0) cp.indirizzosito = "";
                else {
                    bool corrP;
                    cp.indirizzosito = Gestore.normalizzaindirizzofnz(s, out corrP);
                    if (corrP) Gestore.mostraavvisofnz(this, "L'indirizzo di " + c.programma.nome + " deve iniziare con https. Corretto in: " + cp.indirizzosito, CategoriaAvviso.Avviso);
                }
            }
            Gestore.salvacfgfnz(r);
        }
        /// <summary>
        /// A single-program check also saves every section first.
        /// </summary>
        private void controllaprogrammaqui(ProgrammaDorlaFen p) { salvatutto(); Gestore.controllamanualefnz(new List<ProgrammaDorlaFen> { p }, this); }
    }

}
