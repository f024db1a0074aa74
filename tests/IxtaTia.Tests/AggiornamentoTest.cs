/*
 * Exercises the update path end to end against a local site. The site serves a manifest and the
 * real DorlaEsempio installer. pubblica builds the manifest entry and obtains the voce through a
 * normal check, and each test feeds that voce to the download, defer, apply or skip calls. The
 * tests then inspect the persisted cfg, the downloaded file and the bytes of the installed exe.
 * Installation happens in a separately launched installer process, so success is detected by
 * polling the exe until it matches the installer bytes.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace IxtaTia.Tests;

public class AggiornamentoTest : Ambiente
{
    /// <summary>L'installer: il programma sostituto, che con /aggiorna si copia sull'eseguibile nella cartella di lavoro.</summary>
    private readonly byte[] installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorlaEsempio.exe"));
    /// <summary>
    /// The program under update: a copy of IxtaTia.exe placed in its own folder, so it starts at a
    /// version different from the installer's.
    /// </summary>
    private readonly ProgrammaDorlaFen esempio;

    public AggiornamentoTest() => esempio = programma("DorlaEsempio");

    /// <summary>Pubblica l'installer con l'impronta e la dimensione date e restituisce la voce del manifest letta da un controllo.</summary>
    private VoceManifest pubblica(string? sha256 = null, long? dimensione = null)
    {
        // Unless overridden, the digest is the installer's real SHA-256, written as uppercase hex
        // without dashes. Passing sha256 or dimensione publishes a mismatching entry for the
        // rejection tests.
        string hash = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "");
        // The manifest url is relative ('file/...'), and the same path is served below, so the
        // download resolves against the site address set by globale.
        globale(sito(new Dictionary<string, byte[]>
        {
            ["/script/manifest.json"] = manifest("{'DorlaEsempio': {'versione': '1.1', 'installer': 'DorlaEsempio-1.1.exe', 'url': 'file/DorlaEsempio-1.1.exe', "
                + "'sha256': '" + hash + "', 'dimensione': " + (dimensione ?? installer.Length) + "}}"),
            ["/file/DorlaEsempio-1.1.exe"] = installer,
        }));
        // The voce is taken from a real check rather than built by hand, so it carries exactly
        // what the manifest parser produced.
        return Gestore.controllafnz(new List<ProgrammaDorlaFen> { esempio }).Single().voce;
    }

    /// <summary>
    /// Where the download is expected to land: an installer subfolder of the data folder, named
    /// after the manifest's installer field.
    /// </summary>
    private string scaricato => Path.Combine(Gestore.glocartelladati, "installer", "DorlaEsempio-1.1.exe");

    private bool installato()
    {
        // Polls up to 100 times at 100 ms (about 10 s) because the installer copies itself over
        // the exe from another process after the call returns.
        for (int i = 0; i < 100 && !File.ReadAllBytes(esempio.percorso).SequenceEqual(installer); i++) Thread.Sleep(100);
        return File.ReadAllBytes(esempio.percorso).SequenceEqual(installer);
    }

    [Fact]
    public void aggiorna_ora_scarica_verifica_avvia_installer_e_registra_tentativo()
    {
        var voce = pubblica();

        Assert.True(Gestore.aggiornaorafnz(esempio, voce, null));

        Assert.True(File.Exists(scaricato));
        Assert.True(installato());
        var t = Gestore.caricacfgfnz().tentativo;
        Assert.Equal(("DorlaEsempio", "1.0.0.0", "1.1"), (t.nome, t.versioneprima, t.versioneattesa));
    }

    /// <summary>
    /// Each bad field is checked through a different entry point: a wrong digest through
    /// aggiornaorafnz, and a size of 12 bytes through rimandafnz. finestre[0] and finestre[1]
    /// follow that order.
    /// </summary>
    [Fact]
    public void impronta_o_dimensione_sbagliate_file_eliminato_e_rifiutato()
    {
        var voce = pubblica(sha256: new string('0', 64));
        conchiusura(() => Assert.False(Gestore.aggiornaorafnz(esempio, voce, null)));
        voce = pubblica(dimensione: 12);
        conchiusura(() => Assert.False(Gestore.rimandafnz(esempio, voce, null)));

        Assert.False(File.Exists(scaricato));
        Assert.Contains("SHA-256", finestre[0]);
        Assert.Contains("dimensione", finestre[1]);
        Assert.Equal("", Gestore.caricacfgfnz().tentativo.nome);
        Assert.Equal("", Gestore.caricacfgfnz().programmi["DorlaEsempio"].attesa.percorso);
    }

    /// <summary>
    /// A deferred update is applied by the launcher when the main form is shown. After that there
    /// is nothing left pending, and a second applicapendentefnz call finds nothing to do.
    /// </summary>
    [Fact]
    public void aggiornamento_in_attesa_installato_una_volta_dal_launcher_e_stato_che_segue()
    {
        Assert.True(Gestore.rimandafnz(esempio, pubblica(), null));
        Assert.StartsWith("In attesa", Gestore.statofnz(Gestore.caricacfgfnz(), esempio));

        using var f = new FormPrincipale(false);
        f.Show();
        Assert.True(installato());
        Assert.False(Gestore.haattesefnz(Gestore.caricacfgfnz()));
        Assert.False(Gestore.applicapendentefnz(esempio));
        Assert.Equal("1.1", Gestore.caricacfgfnz().tentativo.versioneattesa);

        // Fires the private tmrapplica tick by reflection instead of waiting for the timer, so the
        // list row is refreshed with the version now read from the replaced exe.
        typeof(System.Windows.Forms.Timer).GetMethod("OnTick", privato)!.Invoke(campo(f, "tmrapplica"), new object[] { EventArgs.Empty });
        var riga = ((ListView)campo(f, "lista")).Items.Cast<ListViewItem>().Single();
        Assert.Equal("1.1.0.0", riga.SubItems[1].Text);
        Assert.StartsWith("Aggiornato", riga.SubItems[2].Text);
    }

    /// <summary>
    /// Appending bytes to the stored installer breaks its recorded digest. Applying then refuses,
    /// drops the pending entry and deletes the file, leaving the exe untouched.
    /// </summary>
    [Fact]
    public void aggiornamento_in_attesa_alterato_non_installato()
    {
        Assert.True(Gestore.rimandafnz(esempio, pubblica(), null));
        File.AppendAllText(scaricato, "alterato");

        Assert.False(Gestore.applicapendentefnz(esempio));

        Assert.False(Gestore.haattesefnz(Gestore.caricacfgfnz()));
        Assert.False(File.Exists(scaricato));
        Assert.Equal("", Gestore.caricacfgfnz().tentativo.nome);
        Assert.False(File.ReadAllBytes(esempio.percorso).SequenceEqual(installer));
    }

    /// <summary>
    /// Skipping the offered version removes it from the count and from the manual check, which then
    /// reports a single all-up-to-date message.
    /// </summary>
    [Fact]
    public void versione_saltata_non_piu_contata_ne_offerta()
    {
        var voce = pubblica();
        var elenco = new List<ProgrammaDorlaFen> { esempio };
        Assert.Equal(1, Gestore.contaaggiornamentifnz(Gestore.caricacfgfnz(), elenco));

        Gestore.saltafnz(esempio, voce);

        Assert.Equal(0, Gestore.contaaggiornamentifnz(Gestore.caricacfgfnz(), elenco));
        conchiusura(() => Gestore.controllamanualefnz(elenco, null));
        Assert.Equal("FormMessaggio: Operazione riuscita | Tutti i programmi sono aggiornati.", Assert.Single(finestre));
    }

    [Fact]
    public void esito_aggiornamento_raggiunto_o_mancato_poi_dimenticato()
    {
        var elenco = new List<ProgrammaDorlaFen> { esempio };
        foreach (string attesa in new[] { "1.0", "2.0" })
        {
            var cfg = Gestore.caricacfgfnz();
            cfg.tentativo = new CfgTentativo { nome = "DorlaEsempio", versioneattesa = attesa };
            Gestore.salvacfgfnz(cfg);
            conchiusura(() => Gestore.verificaesitoaggiornamentofnz(null, elenco));
            Assert.Equal("", Gestore.caricacfgfnz().tentativo.nome);
        }
        // A third call, with no tentativo left, must open no window; the count of 2 below proves
        // that.
        conchiusura(() => Gestore.verificaesitoaggiornamentofnz(null, elenco));

        Assert.Equal(2, finestre.Count);
        Assert.StartsWith("FormAvviso: Programma: DorlaEsempio", finestre[0]);
        Assert.StartsWith("FormMessaggio: Errore | L'aggiornamento di DorlaEsempio alla versione 2.0 non risulta installato", finestre[1]);
    }
}
