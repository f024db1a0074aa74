/*
 * Passes the command-line arguments to Gestore.avviofnz and returns its result as the process exit
 * code.
 */
namespace IxtaTia;

internal static class Programma
{
    [STAThread]
    private static int Main(string[] args)
    {
        return Gestore.avviofnz(args);
    }
}
