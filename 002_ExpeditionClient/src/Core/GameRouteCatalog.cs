/*
 * Maps routes to scene names by enum name, parses those names back case-insensitively, and
 * classifies routes.
 */
using System;

namespace Expedition.Client.Core
{
    public static class GameRouteCatalog
    {
        public static string SceneName(GameRoute route) => route.ToString();

        public static bool TryFromSceneName(string sceneName, out GameRoute route) =>
            Enum.TryParse(sceneName, true, out route);

        /// <summary>
        /// Tests the underlying integer against the inclusive ranges 4–10 and 13–18, so reordering
        /// the enum changes the result.
        /// </summary>
        public static bool RequiresCharacter(GameRoute route) =>
            (int)route is >= 4 and <= 10 or >= 13 and <= 18;

        public static bool IsFrontEnd(GameRoute route) =>
            route is GameRoute.MainMenu or GameRoute.Options or GameRoute.Login or GameRoute.Roster or GameRoute.Recruit;
    }
}
