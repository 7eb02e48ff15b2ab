// Stand-in for the Steam client's API: whether Steam runs, the local persona name, and the users
// Steam can look up (set by the host), whose names it gives only once they have been fetched.
using System.Collections.Generic;

namespace Steamworks
{
    public readonly struct CSteamID
    {
        public readonly ulong Id;

        public CSteamID(ulong id)
        {
            Id = id;
        }
    }

    public static class SteamAPI
    {
        public static bool Running;

        public static bool IsSteamRunning()
        {
            return Running;
        }
    }

    public static class SteamFriends
    {
        public static string PersonaName;
        public static readonly Dictionary<ulong, string> Users = new Dictionary<ulong, string>();
        private static readonly HashSet<ulong> fetched = new HashSet<ulong>();

        public static string GetPersonaName()
        {
            return PersonaName;
        }

        // Steam answers "[unknown]" for a user it has not fetched yet.
        public static string GetFriendPersonaName(CSteamID user)
        {
            return fetched.Contains(user.Id) && Users.TryGetValue(user.Id, out string name) ? name : "[unknown]";
        }

        // True when the user is being fetched; later calls then give the name.
        public static bool RequestUserInformation(CSteamID user, bool requireNameOnly)
        {
            return Users.ContainsKey(user.Id) && fetched.Add(user.Id);
        }
    }
}
