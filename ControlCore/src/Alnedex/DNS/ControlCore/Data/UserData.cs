/*
 * Reads and changes rows of the MySQL users table through the inherited query helpers, building
 * each statement by concatenation with InjectFieldReplace around string values. Every password,
 * whether stored or compared, first passes through Helper.Encrypt, so validation, creation and
 * both password changes depend on Encrypt giving the same output for the same input. Methods
 * return a bool, a STATECODE or a row count; the bool and STATECODE results usually count as
 * success only when exactly one row is affected.
 */
using MySql.Data.MySqlClient;
using Alnedex.Data.SqlClient;
using Alnedex.Runtime;
using System;
using System.Data;

namespace Alnedex.DNS.ControlCore.Data
{
    /// <summary>
    /// 用户相关的数据操作封装类
    /// </summary>
    public class UserData : SmMySqlClient
    {
        #region User操作
        /// <summary>
        /// 构造用户数据操作类
        /// </summary>
        public UserData()
        { }

        /// <summary>
        /// 验证用户密码
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <returns>验证结果</returns>
        public bool ValidateUserPassword(string username, string password)
        {
            // Encrypts the supplied password and counts rows that match both the name and the
            // stored value; any nonzero count returns true.
            int n = GetRecordCount("SELECT * FROM `users` WHERE username = '" + InjectFieldReplace(username) + "' AND password = '" + InjectFieldReplace(Helper.Encrypt(password)) + "'");
            if (n == 0) return false; else return true;
        }
        /// <summary>
        /// 获取用户等级
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns>用户等级</returns>
        public int GetUserlevel(string username)
        {
            int r = 0;
            DataTable dt = GetDataTable("SELECT * FROM `users` WHERE username = '" + InjectFieldReplace(username) + "'");
            // Returns 0 both for an unknown user and for a stored level of 0. Only the first
            // matching row is read, and a value that is not an integer, including a null column,
            // makes int.Parse throw.
            if (dt.Rows.Count != 0) r = int.Parse(dt.Rows[0]["userlevel"].ToString());
            dt.Dispose();
            return r;
        }
        /// <summary>
        /// 获取用户授权等级
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns>用户授权等级</returns>
        public int GetUserGrade(string username)
        {
            int r = 0;
            DataTable dt = GetDataTable("SELECT * FROM `users` WHERE username = '" + InjectFieldReplace(username) + "'");
            // Same lookup as GetUserlevel but on the grade column, with the same 0 default and the
            // same parse rules.
            if (dt.Rows.Count != 0) r = int.Parse(dt.Rows[0]["grade"].ToString());
            dt.Dispose();
            return r;
        }
        /// <summary>
        /// 建立新用户
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="realname">用户真实姓名</param>
        /// <param name="email">电子邮箱地址</param>
        /// <param name="homepage">主页地址</param>
        /// <param name="idinfo">身份标识地址</param>
        /// <param name="status">用户状态</param>
        /// <param name="userlevel">用户等级</param>
        /// <returns>执行结果状态码</returns>
        /// <param name="grade">用户授权等级</param>
        public STATECODE CreateUser(string username, string password, string realname, string email, string homepage, string idinfo, string status, int grade, int userlevel)
        {
            // username, password and email must be non-empty; realname, homepage, idinfo and
            // status are not checked.
            if (string.IsNullOrEmpty(username)) return STATECODE.PARAM_ERROR;
            if (string.IsNullOrEmpty(password)) return STATECODE.PARAM_ERROR;
            if (string.IsNullOrEmpty(email)) return STATECODE.PARAM_ERROR;
            // An existing username also yields PARAM_ERROR, so from the code alone a caller cannot
            // tell it apart from a missing field.
            if (UserIsExist(username)) return STATECODE.PARAM_ERROR;
            // New users start with a domains count of 0 and created_on set to the local time, and
            // the password column holds the Encrypt output rather than the plain text.
            int n = ExecNonQuery("INSERT INTO `users` (username, password, realname, email, homepage, idinfo, status, grade, userlevel, domains, created_on) VALUES ('" + InjectFieldReplace(username) + "', '" + InjectFieldReplace(Helper.Encrypt(password)) + "', '" + InjectFieldReplace(realname) + "', '" + InjectFieldReplace(email) + "','" + InjectFieldReplace(homepage) + "', '" + InjectFieldReplace(idinfo) + "', '" + InjectFieldReplace(status) + "', '" + grade + "','" + userlevel + "','0','" + Helper.GetMySqlDateTime(DateTime.Now) + "')");
            // Any row count other than exactly 1 maps to ERROR.
            if (n == 1) return STATECODE.SUCCESS; else return STATECODE.ERROR;
        }
        /// <summary>
        /// 更新用户信息
        /// </summary>
        /// <param name="username">要更新的用户名</param>
        /// <param name="realname">用户真实姓名</param>
        /// <param name="email">电子邮箱地址</param>
        /// <param name="homepage">主页地址</param>
        /// <param name="idinfo">身份标识地址</param>
        /// <returns>执行状态信息</returns>
        public STATECODE UpdateUserInfo(string username, string realname, string email, string homepage, string idinfo)
        {
            // Overwrites all four profile fields at once, so callers must pass the current values
            // of any fields they do not mean to change. The result is SUCCESS only when exactly
            // one row is affected.
            int n = ExecNonQuery("UPDATE `users` SET `realname`='" + InjectFieldReplace(realname) + "', email = '" + InjectFieldReplace(email) + "', homepage ='" + InjectFieldReplace(homepage) + "', idinfo = '" + InjectFieldReplace(idinfo) + "' WHERE username = '" + InjectFieldReplace(username) + "'");
            if (n == 1) return STATECODE.SUCCESS; else return STATECODE.ERROR;
        }
        /// <summary>
        /// 检查用户是否存在
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns>用户是否存在</returns>
        public bool UserIsExist(string username)
        {
            return ExistRecord("SELECT * FROM `users` WHERE username = '" + InjectFieldReplace(username) + "'");
        }
        /// <summary>
        /// 更改用户密码
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="oldPassword">旧密码</param>
        /// <param name="newPassword">新密码</param>
        /// <returns>更改是否成功</returns>
        public bool ChangeUserPassword(string username, string oldPassword, string newPassword)
        {
            // The old password is checked inside the WHERE clause, so a wrong old password or an
            // unknown user changes nothing and returns false, with no separate lookup.
            int affectedRecord = ExecNonQuery("UPDATE `users` SET `password`='" + InjectFieldReplace(Helper.Encrypt(newPassword)) + "' WHERE username = '" + InjectFieldReplace(username) + "' AND password = '" + InjectFieldReplace(Helper.Encrypt(oldPassword)) + "'");
            return affectedRecord == 1;
        }
        /// <summary>
        /// 强制更改用户密码
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="newPassword">新密码</param>
        /// <returns>更改是否成功</returns>
        public bool ChangeUserPassword(string username, string newPassword)
        {
            // Sets the password without checking the old one and returns true only if exactly one
            // row was updated.
            int affectedRecord = ExecNonQuery("UPDATE `users` SET `password`='" + InjectFieldReplace(Helper.Encrypt(newPassword)) + "' WHERE username = '" + InjectFieldReplace(username) + "'");
            return affectedRecord == 1;
        }
        /// <summary>
        /// 更改用户等级
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="level">用户等级</param>
        /// <returns>更改是否成功</returns>
        public bool ChangeUserLevel(string username, int level)
        {
            // level is stored as given, with no range check; the result is true only when one row
            // is affected.
            int affectedRecord = ExecNonQuery("UPDATE `users` SET userlevel='" + level + "' WHERE username = '" + InjectFieldReplace(username) + "'");
            return affectedRecord == 1;
        }
        /// <summary>
        /// 更改用户授权等级
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="grade">用户等级</param>
        /// <returns>更改是否成功</returns>
        public bool ChangeUserGrade(string username, int grade)
        {
            // grade is stored as given, with no range check; the result is true only when one row
            // is affected.
            int affectedRecord = ExecNonQuery("UPDATE `users` SET grade='" + grade + "' WHERE username = '" + InjectFieldReplace(username) + "'");
            return affectedRecord == 1;
        }
        /// <summary>
        /// 获取用户数量
        /// </summary>
        /// <returns>用户数量</returns>
        public int GetUserQuantity()
        {
            // Counts every row of users, as returned by GetRecordCount for the id selection.
            return GetRecordCount("SELECT `id` FROM `users`");
        }
        /// <summary>
        /// 更改用户的域名数量
        /// </summary>
        /// <param name="changes">+-数量</param>
        /// <param name="username">用户名</param>
        /// <returns>被更改的记录数量</returns>
        public int ChangeUserDomainQuantity(int changes, string username)
        {
            // Adjusts the stored count relative to its current value inside SQL, so no read is
            // needed first. With domains at 3, changes of -1 leaves 2 and changes of 2 leaves 5;
            // the result is not clamped at zero.
            return ExecNonQuery("UPDATE `users` SET domains = domains + " + changes + " WHERE username = '" + InjectFieldReplace(username) + "'");
        }
        /// <summary>
        /// 删除指定用户记录
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns>被更改的记录数量,0为删除失败</returns>
        public int RemoveUser(string username)
        {
            // Deletes every row with that username and returns how many were removed, 0 when none
            // existed.
            return ExecNonQuery("DELETE FROM `users` WHERE username = '" + InjectFieldReplace(username) + "'");
        }
        #endregion
    }
}
