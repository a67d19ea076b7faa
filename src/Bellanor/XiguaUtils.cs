namespace Bellanor
{
    // The game's helper for the Xigua SDK's role reports. The role is read from the signed-in user;
    // the reports themselves go nowhere outward in this build, only to the game's own log.
    public static class XiguaUtils
    {
        public static XGSDKEntity.RoleInfo GetRoleInfo()
        {
            User user = Game.instance.user;
            XGSDKEntity.RoleInfo info = new XGSDKEntity.RoleInfo();
            // Uid and RoleId are both the user id.
            info.Uid = user.Id;
            info.RoleId = user.Id;
            info.RoleName = user.PlayerName.value;
            info.RoleLevel = user.Level.value.ToString();
            // Server and zone are always reported as "1".
            info.ServerId = "1";
            info.ZoneId = "1";
            return info;
        }

        public static void CreateRole()
        {
            // Logs only the user id.
            Logger.Log(LogCategory.Game, "Xigua.CreateRole: {0}", Game.instance.user.Id);
        }

        public static void UpdgradeRole()
        {
            Logger.Log(LogCategory.Game, "Xigua.UpdgradeRole: {0}", Game.instance.user.Id);
        }
    }
}
