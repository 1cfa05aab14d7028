/*
 * Login page: the click trims the user name, rejects empty fields, checks the password through
 * UserData, then stores the name in the session and redirects, or shows an error.
 */
using System;
using System.Web.UI.WebControls;
using Alnedex.DNS.ControlCore.Data;
using Alnedex.DNS.Web;

/// <summary>
/// 用户登录页
/// </summary>
public class User_Login : System.Web.UI.Page
{
    protected TextBox ctlUserNameTextBox;
    protected TextBox ctlPasswordTextBox;
    protected Button ctlLoginButton;
    protected Label ctlMessageLabel;

    protected void ctlLoginButton_Click(object sender, EventArgs e)
    {
        string username = ctlUserNameTextBox.Text.Trim();
        // The password is not trimmed, so leading or trailing spaces count.
        string password = ctlPasswordTextBox.Text;
        if (username == "" || password == "")
        {
            ctlMessageLabel.Text = "请输入用户名和密码";
        }
        else if (new UserData().ValidateUserPassword(username, password))
        {
            new UserSession().DoLogin(username);
            Response.Redirect("../General/Default.aspx");
        }
        else
        {
            ctlMessageLabel.Text = "用户名或密码错误";
        }
    }
}
