/*
 * Covers the launcher side: how program folders are scanned and an executable chosen, launching in
 * the program's folder, the recently used ordering, hiding and showing, saving the settings form,
 * the start-with-Windows switch and the status texts. FormPrincipale and FormImpostazioni are
 * driven through their private members by reflection, using Ambiente's campo and chiama helpers.
 * Launch tests use shell scripts named .exe, which need a system with sh and chmod.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace IxtaTia.Tests;

public class LauncherTest : Ambiente
{
    /// <summary>Un "eseguibile" che annota la cartella in cui e' stato avviato.</summary>
    private static ProgrammaDorlaFen script(string nome)
    {
        // The fake exe is a shell script that writes its working directory to a file named
        // avviato. This shows where the launcher started it.
        string cartella = Path.Combine(Gestore.glocartellaprogrammi, nome);
        Directory.CreateDirectory(cartella);
        string file = Path.Combine(cartella, nome + ".exe");
        File.WriteAllText(file, "#!/bin/sh\npwd > avviato\n");
        Process.Start("chmod", "+x " + file)!.WaitForExit();
        return Gestore.rilevaprogrammifnz().Single(p => p.nome == nome);
    }

    private static List<string> visibili(FormPrincipale f)
    {
        // The private list refresh is run before reading ultimevisibili, so the result reflects
        // the latest cfg.
        chiama(f, "aggiornaelencofnz");
        return ((List<ProgrammaDorlaFen>)campo(f, "ultimevisibili")).Select(p => p.nome).ToList();
    }

    /// <summary>
    /// Vuota has no exe and is skipped. In Alfa, Alfa.exe wins over 0prima.exe even though
    /// 0prima.exe sorts first. In Beta, where no file matches the folder name, gamma.exe is chosen
    /// over zeta.exe. Only the real exe copy yields a version.
    /// </summary>
    [Fact]
    public void programmi_trovati_con_nome_cartella_eseguibile_e_versione()
    {
        var alfa = programma("Alfa");
        File.WriteAllText(Path.Combine(alfa.cartella, "0prima.exe"), "");
        Directory.CreateDirectory(Path.Combine(Gestore.glocartellaprogrammi, "Beta"));
        File.WriteAllText(Path.Combine(Gestore.glocartellaprogrammi, "Beta", "zeta.exe"), "");
        File.WriteAllText(Path.Combine(Gestore.glocartellaprogrammi, "Beta", "gamma.exe"), "");
        Directory.CreateDirectory(Path.Combine(Gestore.glocartellaprogrammi, "Vuota"));

        var elenco = Gestore.rilevaprogrammifnz();

        Assert.Equal(new[] { "Alfa", "Beta" }, elenco.Select(p => p.nome));
        alfa = elenco[0];
        Assert.Equal(Path.Combine(Gestore.glocartellaprogrammi, "Alfa"), alfa.cartella);
        Assert.Equal("Alfa.exe", alfa.fileeseguibile);
        Assert.Equal(Path.Combine(alfa.cartella, "Alfa.exe"), alfa.percorso);
        Assert.Equal("1.0.0.0", alfa.versione);
        Assert.Equal("gamma.exe", elenco[1].fileeseguibile);
        Assert.Equal("", elenco[1].versione);
    }

    [Fact]
    public void avvio_nella_sua_cartella_registrato_e_primo_in_elenco()
    {
        script("Alfa");
        var beta = script("Beta");
        using var f = new FormPrincipale(true);
        Assert.Equal(new[] { "Alfa", "Beta" }, visibili(f));

        Gestore.avviaprogrammafnz(beta, null);

        string segno = Path.Combine(beta.cartella, "avviato");
        // Polls up to 50 times at 100 ms because the script runs as a separate process.
        for (int i = 0; i < 50 && !File.Exists(segno); i++) Thread.Sleep(100);
        Assert.Equal(beta.cartella, File.ReadAllText(segno).Trim());
        Assert.True(Gestore.caricacfglauncherfnz().ultimiusati.ContainsKey("Beta"));
        // Launching records Beta in ultimiusati, which moves it ahead of Alfa in the visible list.
        Assert.Equal(new[] { "Beta", "Alfa" }, visibili(f));
    }

    [Fact]
    public void avvio_fallito_detto_in_un_messaggio()
    {
        var alfa = programma("Alfa");
        File.Delete(alfa.percorso);

        conchiusura(() => Gestore.avviaprogrammafnz(alfa, null));

        Assert.StartsWith("FormMessaggio: Errore | Impossibile avviare Alfa", Assert.Single(finestre));
    }

    /// <summary>
    /// Items[0] is Alfa. Hiding it stores it in the launcher cfg; with mostranascosti set it
    /// reappears in gray, and toggling it again removes it from nascosti.
    /// </summary>
    [Fact]
    public void nascondi_e_mostra_tenuti_nella_lista_del_launcher()
    {
        programma("Alfa");
        programma("Beta");
        using var f = new FormPrincipale(true);
        var lista = (ListView)campo(f, "lista");
        f.Show();
        visibili(f);

        lista.Items[0].Selected = true;
        chiama(f, "nascondiomostraselezionatofnz");
        Assert.Equal(new[] { "Alfa" }, Gestore.caricacfglauncherfnz().nascosti);
        Assert.Equal(new[] { "Beta" }, visibili(f));

        f.GetType().GetField("mostranascosti", privato)!.SetValue(f, true);
        Assert.Equal(new[] { "Alfa", "Beta" }, visibili(f));
        Assert.Equal(Color.Gray, lista.Items[0].ForeColor);

        lista.Items[0].Selected = true;
        chiama(f, "nascondiomostraselezionatofnz");
        Assert.Empty(Gestore.caricacfglauncherfnz().nascosti);
    }

    /// <summary>
    /// The global address, given with spaces, http and a trailing slash, is saved as https without
    /// a slash. The bare program address gets https added. Each corrected address raises one
    /// warning. A trailing slash alone is trimmed without counting as a correction.
    /// </summary>
    [Fact]
    public void impostazioni_salvate_rilette_e_indirizzo_corretto_in_https()
    {
        var alfa = programma("Alfa");
        using (var f = new FormImpostazioni(new List<ProgrammaDorlaFen> { alfa }, Gestore.caricacfgfnz()))
        {
            ((TextBox)campo(f, "txtgindirizzo")).Text = " http://sito.example/ ";
            ((NumericUpDown)campo(f, "spgtentativi")).Value = 5;
            var c = ((Dictionary<string, ControlliProgramma>)campo(f, "controlli"))["Alfa"];
            c.usaglobali.Checked = false;
            c.frequenza.Value = 3;
            c.unita.SelectedItem = "giorni";
            c.indirizzo.Text = "altro.example";
            conchiusura(() => chiama(f, "salvatutto"));
        }

        var cfg = Gestore.caricacfgfnz();
        Assert.Equal("https://sito.example", cfg.globale.indirizzosito);
        Assert.Equal(5, cfg.globale.tentativi);
        var cp = cfg.programmi["Alfa"];
        Assert.False(cp.usaglobali);
        Assert.Equal(3, cp.frequenzanumero);
        Assert.Equal("giorni", cp.frequenzaunita);
        Assert.Equal("https://altro.example", cp.indirizzosito);
        Assert.Equal(2, finestre.Count(t => t.StartsWith("FormMessaggio: Attenzione | L'indirizzo")));
        Assert.Equal("https://gia.example", Gestore.normalizzaindirizzofnz("https://gia.example/", out bool corretto));
        Assert.False(corretto);
    }

    [Fact]
    public void avvio_con_windows_impostato_letto_e_tolto()
    {
        // This changes the real start-with-Windows setting, so the prior state is read first and
        // put back in finally.
        bool prima = Gestore.leggiavvioautomaticofnz();
        try
        {
            Assert.True(Gestore.impostaavvioautomaticofnz(true));
            Assert.True(Gestore.leggiavvioautomaticofnz());
            Assert.True(Gestore.impostaavvioautomaticofnz(false));
            Assert.False(Gestore.leggiavvioautomaticofnz());
        }
        finally
        {
            Gestore.impostaavvioautomaticofnz(prima);
        }
    }

    [Fact]
    public void testi_di_stato_e_conto_degli_aggiornamenti()
    {
        var alfa = programma("Alfa");
        var cfg = new CfgRoot();
        var cp = Gestore.cfgprogrammafnz(cfg, "Alfa");
        Assert.Equal("Mai controllato", Gestore.statofnz(cfg, alfa));

        cp.ultimocontrollo = DateTime.Now.ToString("o");
        cp.versionedisponibile = "1.0";
        Assert.StartsWith("Aggiornato", Gestore.statofnz(cfg, alfa));

        cp.versionedisponibile = "1.0.1";
        Assert.StartsWith("Aggiornamento disponibile", Gestore.statofnz(cfg, alfa));
        Assert.Equal(1, Gestore.contaaggiornamentifnz(cfg, new List<ProgrammaDorlaFen> { alfa }));

        cp.versionesaltata = "1.0.1";
        Assert.StartsWith("Aggiornato", Gestore.statofnz(cfg, alfa));
        Assert.Equal(0, Gestore.contaaggiornamentifnz(cfg, new List<ProgrammaDorlaFen> { alfa }));

        cp.attesa.percorso = "installer.exe";
        Assert.StartsWith("In attesa", Gestore.statofnz(cfg, alfa));
    }
}
