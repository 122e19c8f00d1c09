// Stand-in for the Net.Core library's version text (outside code not served here), written from
// its one caller, Form1's title.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Net.Core
{
    public enum VersionType
    {
        Test,
    }

    public static class VersionAttribute
    {
        /// <summary>
        /// The calling program's assembly version, marked with the kind of build, e.g. "V1.0.0 Test".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(VersionType type)
        {
            return "V" + Assembly.GetCallingAssembly().GetName().Version.ToString(3) + " " + type;
        }
    }
}
