namespace Alnedex.DNS.Web
{
    /// <summary>
    /// 网站管理器版本信息；没有加载更新信息时 UpdateInfoInitOK 为 false
    /// </summary>
    public class Configure
    {
        public static string CurrentVersion = "1.0";
        public static string WebManagerVersion;
        public static bool UpdateInfoInitOK;
    }
}
