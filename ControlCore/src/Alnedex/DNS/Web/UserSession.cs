/*
 * Keeps the login as the user name stored in the ASP.NET session under one key; ReadSession
 * derives UserName and State from it, and the other methods change the key first.
 */
using System.Web;
using Alnedex.Web.Controls;

namespace Alnedex.DNS.Web
{
    /// <summary>
    /// 当前用户的登录会话，用户名保存在 ASP.NET 会话中
    /// </summary>
    public class UserSession
    {
        private const string SessionKey = "username";
        public LoginState State { get; private set; }
        public string UserName { get; private set; }

        public void ReadSession()
        {
            UserName = HttpContext.Current.Session[SessionKey] as string;
            State = UserName == null ? LoginState.NotLogin : LoginState.Login;
        }

        public void DoLogin(string username)
        {
            HttpContext.Current.Session[SessionKey] = username;
            ReadSession();
        }

        public void DoLogout()
        {
            HttpContext.Current.Session.Remove(SessionKey);
            // Abandon only takes effect after the request, so the key is removed first for
            // ReadSession to see the logout at once.
            HttpContext.Current.Session.Abandon();
            ReadSession();
        }
    }
}
