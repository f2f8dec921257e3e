// Stand-in for the game's updater. The real one fetches the rest of the game's files from the
// game's server, which is not rebuilt here; this one only notes in patcher.log, in its working
// directory, that it started and in which folder, then exits.
using System;
using System.IO;

static class TelvanorPatcher
{
    static void Main()
    {
        File.AppendAllText("patcher.log", "TelvanorPatcher başladı: " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
