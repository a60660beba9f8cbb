using System;
using System.IO;
using System.Linq;

namespace KerbalTogether.Core
{
    /// <summary>The plug-in assemblies loaded from GameData, so that the server can refuse a player whose mod set differs.</summary>
    public static class WorldProfile
    {
        public static SavedNode Capture()
        {
            string gameData = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData")) + Path.DirectorySeparatorChar;
            var profile = new SavedNode { Name = "WorldProfile" };
            foreach (var name in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.StartsWith(gameData, StringComparison.Ordinal)).Select(a => a.GetName()).OrderBy(n => n.Name, StringComparer.Ordinal))
                profile.Values.Add(new SavedValue { Name = name.Name, Value = name.Version.ToString() });
            return profile;
        }
    }
}
