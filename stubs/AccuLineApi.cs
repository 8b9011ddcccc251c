// A plain stand-in for the AccuLine application and the API that its maker ships with it, which
// can't be had here. It is compiled into the program where the vendor's assembly would be
// referenced, and answers as an installed application that starts when asked. Its version is
// ACCULINE_VERSION where that is set.
using System;
using System.IO;

namespace AccuLine
{
    class AccuLineApi
    {
        static readonly string Version = Environment.GetEnvironmentVariable("ACCULINE_VERSION") ?? "1.2.3.4";
        bool started;

        public int CheckInstalledAccuLine()
        {
            return 0;
        }

        public bool StartAccuLine()
        {
            started = true;
            return true;
        }

        public bool TryGetVersion(out string version)
        {
            version = Version;
            return true;
        }

        public int TakeSnapshot(string path)
        {
            File.WriteAllText(path, string.Empty);
            return 0;
        }

        public int TakeSnapshotWithInfo(string path)
        {
            File.WriteAllText(path, string.Format("version={0}\nstarted={1}\n", Version, started));
            return 0;
        }
    }
}
