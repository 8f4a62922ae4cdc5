// Stand-in for the booking client's location manager (LOCATIONMGRLib.Dirs, a COM component on
// Windows): the software and machine folders, each ending in a separator, from the environment
// variables SWDIR and MACHINEDIR.
using System;

namespace LOCATIONMGRLib
{
    public class Dirs
    {
        public string SWDIR => Environment.GetEnvironmentVariable("SWDIR");

        public string MachineDir => Environment.GetEnvironmentVariable("MACHINEDIR");
    }
}
