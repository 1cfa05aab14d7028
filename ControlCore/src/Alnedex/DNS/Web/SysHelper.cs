/*
 * Decides admin rights: a session counts only when logged in and the stored user level is at least
 * 9.
 */
using Alnedex.DNS.ControlCore.Data;
using Alnedex.Web.Controls;

namespace Alnedex.DNS.Web
{
    public class SysHelper
    {
        /// <summary>
        /// 管理员的用户等级
        /// </summary>
        public const int AdminUserLevel = 9;

        public static bool IsAdmin(UserSession us)
        {
            return us.State == LoginState.Login && new UserData().GetUserlevel(us.UserName) >= AdminUserLevel;
        }
    }
}
