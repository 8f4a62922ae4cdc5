// Stand-in for the booking client's location manager (LOCATIONMGRLib.Dirs, a COM component on
// Windows): the software and machine folders, from the environment variables SWDIR and MACHINEDIR,
// which are set with their trailing separator (start.sh does).
using System;

namespace LOCATIONMGRLib
{
    public class Dirs
    {
        public string SWDIR => Environment.GetEnvironmentVariable("SWDIR");

        public string MachineDir => Environment.GetEnvironmentVariable("MACHINEDIR");
    }
}
