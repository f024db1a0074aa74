// Stand-in for a DorlaFen program that IxtaTia lists, starts and updates.
// Started plainly it opens a window titled with its name and version;
// started with /aggiorna it is its own installer: it copies its exe over the
// program's exe in its working directory and exits.
using System.Diagnostics;
using System.Reflection;

namespace DorlaEsempio;

internal static class Programma
{
    [STAThread]
    private static int Main(string[] args)
    {
        Assembly io = Assembly.GetExecutingAssembly();
        string nome = io.GetName().Name!;
        if (args.Contains("/aggiorna"))
        {
            File.Copy(io.Location, Path.Combine(Environment.CurrentDirectory, nome + ".exe"), true);
            return 0;
        }
        string versione = FileVersionInfo.GetVersionInfo(io.Location).FileVersion ?? "";
        Application.Run(new Form { Text = nome + " " + versione, Size = new Size(420, 200) });
        return 0;
    }
}
