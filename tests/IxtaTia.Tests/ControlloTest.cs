/*
 * Covers the check phase: comparing installed versions against one manifest, choosing between the
 * global and per-program site, the manual check dialog flow, and the frequency-based due test.
 * Each test builds programs and a local site through Ambiente, runs controllafnz or
 * controllamanualefnz, and reads back the saved cfg and the recorded dialogs.
 */
using Xunit;

namespace IxtaTia.Tests;

public class ControlloTest : Ambiente
{
    /// <summary>
    /// Port 1 on localhost is used as a site that cannot be reached.
    /// </summary>
    private const string spento = "http://localhost:1";

    /// <summary>
    /// One manifest yields three outcomes: Alfa newer, Beta equal and Gamma absent, returned in the
    /// input order. A single request serves all three programs. Gamma still gets its
    /// ultimocontrollo stamped.
    /// </summary>
    [Fact]
    public void nuova_uguale_e_mancante_da_un_solo_manifest()
    {
        var elenco = new List<ProgrammaDorlaFen> { programma("Alfa"), programma("Beta"), programma("Gamma") };
        globale(sito(new Dictionary<string, byte[]> { ["/script/manifest.json"] = manifest(
            "{'Alfa': {'versione': '1.1', 'installer': 'a.exe', 'novita': 'Nuove cose'}, 'Beta': {'versione': '1.0'}}") }));

        var risultati = Gestore.controllafnz(elenco);

        Assert.Equal(new List<EsitoControllo> { EsitoControllo.Disponibile, EsitoControllo.Aggiornato, EsitoControllo.NonVerificabile }, risultati.Select(r => r.esito).ToList());
        Assert.Equal("Nuove cose", risultati[0].voce.novita);
        Assert.Equal(1, richieste);
        var cfg = Gestore.caricacfgfnz();
        Assert.Equal("1.1", cfg.programmi["Alfa"].versionedisponibile);
        Assert.NotEqual("", cfg.programmi["Gamma"].ultimocontrollo);
        Assert.StartsWith("Aggiornamento disponibile", Gestore.statofnz(cfg, elenco[0]));
        Assert.StartsWith("Aggiornato", Gestore.statofnz(cfg, elenco[1]));
    }

    /// <summary>
    /// A failed check leaves the previously saved ultimocontrollo as it was, and the manual check
    /// names the program in its error message.
    /// </summary>
    [Fact]
    public void sito_irraggiungibile_errore_detto_e_ultimo_controllo_intatto()
    {
        var alfa = programma("Alfa");
        globale(spento);
        var cfg = Gestore.caricacfgfnz();
        Gestore.cfgprogrammafnz(cfg, "Alfa").ultimocontrollo = "2026-01-01T00:00:00";
        Gestore.salvacfgfnz(cfg);

        Assert.Equal(EsitoControllo.Errore, Gestore.controllafnz(new List<ProgrammaDorlaFen> { alfa }).Single().esito);
        conchiusura(() => Gestore.controllamanualefnz(new List<ProgrammaDorlaFen> { alfa }, null));

        Assert.Equal("2026-01-01T00:00:00", Gestore.caricacfgfnz().programmi["Alfa"].ultimocontrollo);
        Assert.StartsWith("FormMessaggio: Errore | Sito degli aggiornamenti non raggiungibile per: Alfa", Assert.Single(finestre));
    }

    /// <summary>
    /// A per-program address is ignored while usaglobali is on, so the check hits the unreachable
    /// global site. Turning it off makes the program's own site answer.
    /// </summary>
    [Fact]
    public void sito_del_programma_quando_non_usa_le_globali()
    {
        var alfa = programma("Alfa");
        globale(spento);
        string proprio = sito(new Dictionary<string, byte[]> { ["/script/manifest.json"] = manifest("{'Alfa': {'versione': '2.0'}}") });
        var cfg = Gestore.caricacfgfnz();
        Gestore.cfgprogrammafnz(cfg, "Alfa").indirizzosito = proprio;
        Gestore.salvacfgfnz(cfg);
        Assert.Equal(EsitoControllo.Errore, Gestore.controllafnz(new List<ProgrammaDorlaFen> { alfa }).Single().esito);

        cfg = Gestore.caricacfgfnz();
        cfg.programmi["Alfa"].usaglobali = false;
        Gestore.salvacfgfnz(cfg);
        Assert.Equal(EsitoControllo.Disponibile, Gestore.controllafnz(new List<ProgrammaDorlaFen> { alfa }).Single().esito);
    }

    /// <summary>
    /// Two updates are available, but clicking "Annulla tutto" on the first offer ends the round,
    /// so only Alfa's dialog is ever shown.
    /// </summary>
    [Fact]
    public void controllo_manuale_offre_gli_aggiornamenti_fino_ad_annulla_tutto()
    {
        var elenco = new List<ProgrammaDorlaFen> { programma("Alfa"), programma("Beta") };
        globale(sito(new Dictionary<string, byte[]> { ["/script/manifest.json"] = manifest("{'Alfa': {'versione': '1.1'}, 'Beta': {'versione': '1.2'}}") }));

        conchiusura(() => Gestore.controllamanualefnz(elenco, null), "Annulla tutto");

        Assert.StartsWith("FormAvviso: Programma: Alfa | Versione installata: 1.0.0.0 | Versione nuova: 1.1", Assert.Single(finestre));
    }

    /// <summary>
    /// A cfg that has never been checked is always due. With the default global frequency a
    /// 6-day-old check is not due, but it is once the unit is giorni. A disabled global schedule
    /// stops it. With per-program settings in mesi, 6 days is not due and one month is.
    /// </summary>
    [Fact]
    public void controllo_automatico_dovuto_secondo_frequenza()
    {
        var alfa = programma("Alfa");
        var ora = new DateTime(2026, 6, 15, 12, 0, 0);
        var cfg = new CfgRoot();
        var cp = Gestore.cfgprogrammafnz(cfg, "Alfa");
        Assert.True(Gestore.controllodovutofnz(cfg, alfa, ora));

        cp.ultimocontrollo = ora.AddDays(-6).ToString("o");
        Assert.False(Gestore.controllodovutofnz(cfg, alfa, ora));
        cfg.globale.frequenzaunita = "giorni";
        Assert.True(Gestore.controllodovutofnz(cfg, alfa, ora));
        cfg.globale.attivo = false;
        Assert.False(Gestore.controllodovutofnz(cfg, alfa, ora));

        cp.usaglobali = false;
        cp.frequenzaunita = "mesi";
        Assert.False(Gestore.controllodovutofnz(cfg, alfa, ora));
        cp.ultimocontrollo = ora.AddMonths(-1).ToString("o");
        Assert.True(Gestore.controllodovutofnz(cfg, alfa, ora));
    }
}
