// Stand-in for the game Auren Online, which can't be had here: started by the launcher in the
// game folder, it appends one line to AurenOnline.log there naming the data.win it found.
using System;
using System.IO;

public static class AurenOnline
{
    public static void Main()
    {
        var data = new FileInfo("data.win");
        File.AppendAllText("AurenOnline.log", DateTime.Now.ToString("s") + " AurenOnline " +
            (data.Exists ? "found " + data.FullName + " (" + data.Length + " bytes)" : "found no data.win") + Environment.NewLine);
    }
}
