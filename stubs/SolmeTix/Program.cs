// Stand-in for the DraneMex application (SolmeTix.exe), which is not part of this project.
// The installer delivers it in its payload and starts it; all it does is show that it was
// started: it appends one line with its folder and arguments to SolmeTix-started.txt in the
// temp folder, and exits.
using System;
using System.IO;

namespace DraneMex.StandIn
{
    static class SolmeTixStandIn
    {
        static void Main(string[] args)
        {
            string folder = Path.GetDirectoryName(typeof(SolmeTixStandIn).Assembly.Location);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "SolmeTix-started.txt"),
                folder + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
