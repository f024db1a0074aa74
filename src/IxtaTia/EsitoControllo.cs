namespace IxtaTia;

/// <summary>Esito di un controllo manuale</summary>
internal enum EsitoControllo { Disponibile, Aggiornato, NonVerificabile, Errore }
