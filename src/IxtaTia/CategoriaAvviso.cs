/*
 * Lists four notice categories: information, success, warning and error.
 */
namespace IxtaTia;

internal enum CategoriaAvviso
{
    Informazione,
    Successo,
    Avviso,
    Errore,
}
