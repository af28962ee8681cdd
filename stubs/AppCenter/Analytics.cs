// Stand-in for the Microsoft.AppCenter.Analytics package, an analytics service that no package
// registry here serves. It has the one member the program calls and sends nothing anywhere.
// On Windows, drop this folder from src/Calrivel.csproj and reference the real package instead.
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
        }
    }
}
