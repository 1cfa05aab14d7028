/*
 * Gathers stateless static helpers for the control core: domain-name formatting and suffix
 * matching, encryption keyed by DataAccessInfo.HashString, MySQL date formatting, a UDP command
 * broadcast to every DNS server listed by LogicControl, SMTP mail using Config settings, and the
 * nested TextAndField conversions between enum values and display text. Each method creates and
 * disposes what it needs. getTopLevel and the two getTopLevelDomain overloads chain together: the
 * array overload finds the longest matching suffix, then the string overload adds the one label in
 * front of it.
 */
using General;
using Alnedex.DNS.ControlCore.Data;
using Alnedex.Security;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Alnedex.DNS.ControlCore
{
    /// <summary>
    /// 帮助类
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// 构造帮助类
        /// </summary>
        public Helper()
        {
        }

        /// <summary>
        /// 获取绝对域名
        /// </summary>
        /// <param name="hostString">主机字符串</param>
        /// <returns>绝对域名</returns>
        public static string GetFQDN(string hostString)
        {
            // Removes every occurrence of @., not just a leading one, then makes sure there is a
            // trailing dot: @.example.com becomes example.com., while mail.example.com. stays as
            // it is.
            string result = hostString.Replace("@.", "");
            // The trailing-dot test looks at hostString, not result, so an input of @. alone ends
            // with a dot and returns an empty string; an empty input makes Substring throw.
            if (hostString.Substring(hostString.Length - 1, 1) != ".") result += ".";
            return result;
        }

        /// <summary>
        /// 加密字符串
        /// </summary>
        /// <param name="source">要加密的字符串</param>
        /// <returns>已加密字符串</returns>
        public static string Encrypt(string source)
        {
            // A new CSEncrypt is created and disposed on each call with the same key string, so
            // Encrypt and Decrypt must share DataAccessInfo.HashString for a value to decrypt.
            using (CSEncrypt csEncrypt = new CSEncrypt(DataAccessInfo.HashString))
            {
                return csEncrypt.Encrypt(source);
            }
        }

        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="secret">要解密的字符串</param>
        /// <returns>已解密字符串</returns>
        public static string Decrypt(string secret)
        {
            using (CSEncrypt csEncrypt = new CSEncrypt(DataAccessInfo.HashString))
            {
                return csEncrypt.Decrypt(secret);
            }
        }

        /// <summary>
        /// 获取顶级域名
        /// </summary>
        /// <param name="tlds">所有顶级域名列表</param>
        /// <param name="fqdn">域名</param>
        /// <returns></returns>
        public static string getTopLevel(string[] tlds, string fqdn)
        {
            string topLevel = "";

            // A null or empty fqdn returns an empty string before any splitting.
            if (fqdn == null || fqdn == "") return "";


            // Splitting with RemoveEmptyEntries drops empty labels, so a trailing dot is ignored:
            // example.com. and example.com both give the labels example and com.
            string[] fqdnLabels = fqdn.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            int n = 0;
            foreach (string tld in tlds)
            {
                // An exact string match returns at once, ahead of any longer suffix found later in
                // the array.
                if (tld == fqdn) return tld;
                bool isMatch = true;
                string[] tldLabels = tld.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < tldLabels.Length; i++)
                {
                    // A suffix with more labels than the name cannot match.
                    if (fqdnLabels.Length < tldLabels.Length)
                    {
                        isMatch = false;
                        break;
                    }
                    // Labels are compared from the right and case-sensitively, so each label of
                    // the suffix must equal the corresponding last label of the name exactly.
                    if (fqdnLabels[fqdnLabels.Length - i - 1] != tldLabels[tldLabels.Length - i - 1])
                    {
                        isMatch = false;
                        break;
                    }
                }
                if (isMatch && n < tldLabels.Length)
                {
                    n = tldLabels.Length;
                    topLevel = tld;
                }
            }
            return topLevel;
        }
        /// <summary>
        /// 获取顶级域名
        /// </summary>
        /// <param name="tld">用于匹配FQDN的顶级域名</param>
        /// <param name="fqdn">要匹配的FQDN</param>
        /// <returns>顶级域名</returns>
        public static string getTopLevelDomain(string tld, string fqdn)
        {
            // The cut below is by character count, so fqdn must end with tld exactly and carry no
            // trailing dot. A name no longer than the suffix returns an empty string.
            if (fqdn.Length <= tld.Length) return "";
            string prefix = fqdn.Substring(0, fqdn.Length - tld.Length);
            string[] prefixLabels = prefix.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            return prefixLabels[prefixLabels.Length - 1] + "." + tld;
        }
        /// <summary>
        /// 快速获取顶级域名
        /// </summary>
        /// <param name="tlds">所有顶级域名列表</param>
        /// <param name="fqdn">要匹配的FQDN</param>
        /// <returns>顶级域名</returns>
        public static string getTopLevelDomain(string[] tlds, string fqdn)
        {
            string tld = getTopLevel(tlds, fqdn);
            return getTopLevelDomain(tld, fqdn);
        }

        /// <summary>
        /// 转换时间格式为MySQL数据时间格式
        /// </summary>
        /// <param name="datetime">要转换的时间</param>
        /// <returns>已转换的时间</returns>
        public static string GetMySqlDateTime(DateTime datetime)
        {
            // HH gives a 24-hour clock, matching the text form MySQL accepts for DATETIME values;
            // the value is used as given, with no time-zone conversion.
            return datetime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        public static string FQDNFormat(string domain)
        {
            // Appends a dot only when one is missing; an empty string makes Substring throw.
            if (domain.Substring(domain.Length - 1, 1) != ".") domain += ".";
            return domain;
        }

        public static void SendCommandToAllServer(string command)
        {
            using (LogicControl logic = new LogicControl())
            {
                // LogicControl supplies the server address list and stays alive until every send
                // in the loop has been attempted.
                string[] dnsIpList = logic.GetDNSIPList();
                foreach (string dnsIpString in dnsIpList)
                {
                    IPAddress dnsIp = null;
                    // Entries that do not parse as an IP address are skipped silently.
                    if (IPAddress.TryParse(dnsIpString, out dnsIp))
                    {
                        try
                        {
                            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                            {
                                try
                                {
                                    uint IOC_IN = 0x80000000;
                                    uint IOC_VENDOR = 0x18000000;
                                    // SIO_UDP_CONNRESET is built from the Windows IOCTL flags;
                                    // setting it to false keeps an ICMP port-unreachable reply
                                    // from surfacing as a reset error on this socket. Any failure
                                    // of this setup is caught and ignored so that the send still
                                    // happens.
                                    uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
                                    socket.IOControl((int)SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
                                    socket.ReceiveTimeout = 2000;
                                }
                                catch { }


                                // Commands go to UDP port 53 on each server, the same port that
                                // DNS queries use.
                                EndPoint endpoint = new IPEndPoint(dnsIp, 53);
                                byte[] command_byte = System.Text.Encoding.UTF8.GetBytes(command);
                                // The payload is the UTF-8 command placed after three leading
                                // bytes that stay zero; no reply is read.
                                byte[] buffer = new byte[command_byte.Length + 3];
                                Array.Copy(command_byte, 0, buffer, 3, command_byte.Length);
                                socket.SendTo(buffer, endpoint);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="to">目标邮箱地址</param>
        /// <param name="subject">邮件标题</param>
        /// <param name="body">邮件内容</param>
        /// <param name="isHtml">是否启用Html</param>
        /// <returns>成功返回"success."，否则返回"error，[错误信息]"。</returns>
        public static string SendMail(string to, string subject, string body, bool isHtml = false)
        {
            try
            {
                // Host, TLS flag, credentials, sender address and display name are all read from
                // Config on each call.
                using (System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(Config.Smtp_Host))
                {
                    smtpClient.EnableSsl = Config.Smtp_EnableTls;
                    System.Net.NetworkCredential account = new System.Net.NetworkCredential(Config.Smtp_User, Config.Smtp_Password);
                    smtpClient.Credentials = account;
                    using (System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage(new System.Net.Mail.MailAddress(Config.Smtp_From, Config.Smtp_Name), new System.Net.Mail.MailAddress(to)))
                    {
                        mailMessage.Subject = subject;
                        mailMessage.Body = body;
                        mailMessage.IsBodyHtml = isHtml;
                        smtpClient.Send(mailMessage);
                        return "success.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, such as a malformed recipient address or an SMTP failure, is
                // turned into a returned string, so callers must test the text rather than catch.
                return "error, " + ex.Message;
            }
        }

        /// <summary>
        /// 检查域名是否包含国际化域名字符。
        /// </summary>
        /// <param name="domain">要检查的域名</param>
        /// <returns>如有国际化域名字符返回true，否则返回false</returns>
        public static bool IsIDN(string domain)
        {
            foreach (char c in domain)
            {
                // Any character above 127 counts, so only plain ASCII names return false. An
                // already encoded xn-- name is ASCII and returns false, and so does an empty
                // string.
                if (c > 127)
                {
                    return true;
                }
            }
            return false;
        }


        #region TextAndField子类型
        /// <summary>
        /// 文字和字段转换
        /// </summary>
        public class TextAndField
        {
            /// <summary>
            /// 转换域名类型为简单名称
            /// </summary>
            /// <param name="type">DNS_TYPE类型的记录类型</param>
            /// <returns></returns>
            public static string DOMAIN_TYPE_TO_STRING(DNS_TYPE type)
            {
                switch (type)
                {
                    case DNS_TYPE.TYPE_A:
                        return "A";
                    case DNS_TYPE.TYPE_CNAME:
                        return "CNAME";
                    case DNS_TYPE.TYPE_NS:
                        return "NS";
                    case DNS_TYPE.TYPE_MX:
                        return "MX";
                    case DNS_TYPE.TYPE_TXT:
                        return "TXT";
                    case DNS_TYPE.TYPE_SOA:
                        return "SOA";
                    case DNS_TYPE.TYPE_AAAA:
                        return "AAAA";
                    case DNS_TYPE.TYPE_URL:
                        return "URL";
                }
                // Types outside the eight listed fall back to their enum member name.
                return type.ToString();
            }
            /// <summary>
            /// 简单名称转域名类型
            /// </summary>
            /// <param name="type">简单名称的记录类型字符串</param>
            /// <returns></returns>
            public static DNS_TYPE STRING_TO_DOMAIN_TYPE(string type)
            {
                // Matching is case-insensitive through ToLower, so MX and mx both map to TYPE_MX;
                // a null string throws.
                switch (type.ToLower())
                {
                    case "a":
                        return DNS_TYPE.TYPE_A;
                    case "cname":
                        return DNS_TYPE.TYPE_CNAME;
                    case "ns":
                        return DNS_TYPE.TYPE_NS;
                    case "mx":
                        return DNS_TYPE.TYPE_MX;
                    case "txt":
                        return DNS_TYPE.TYPE_TXT;
                    case "soa":
                        return DNS_TYPE.TYPE_SOA;
                    case "aaaa":
                        return DNS_TYPE.TYPE_AAAA;
                    case "url":
                        return DNS_TYPE.TYPE_URL;
                    default:
                        // Any unrecognised text, including an empty string, maps to TYPE_NULL
                        // rather than throwing.
                        return DNS_TYPE.TYPE_NULL;
                }
            }
            /// <summary>
            /// 转换域名状态类型为可读类型
            /// </summary>
            /// <param name="domainState"></param>
            /// <returns></returns>
            public static string DOMAIN_STATE_TO_TEXT(DOMAIN_STATE domainState)
            {
                switch (domainState)
                {
                    case DOMAIN_STATE.ENABLED:
                        return "正常";
                    case DOMAIN_STATE.DISABLED:
                        return "禁用";
                    case DOMAIN_STATE.ADMIN_DISABLE:
                        return "*禁用*";
                }
                // Any state other than the three listed is shown as 不存在.
                return "不存在";
            }
            /// <summary>
            /// 监视器状态码转状态码
            /// </summary>
            /// <param name="monitorState"></param>
            /// <returns></returns>
            public static string DOMAIN_MONITORSTATE_TO_TEXT(string monitorState)
            {
                switch (monitorState)
                {
                    // Null and empty both mean no monitor and map to 未启用; any other text is
                    // returned as given.
                    case null:
                    case "":
                        return "未启用";
                }
                return monitorState;
            }
            /// <summary>
            /// 转换状态码为状态信息
            /// </summary>
            /// <param name="state"></param>
            /// <returns></returns>
            public static string STATECODE_TO_STRING(STATECODE state)
            {
                switch (state)
                {
                    case STATECODE.CONFLICT:
                        return "冲突或者已经存在";
                    case STATECODE.SOFT_LIMIT:
                        return "软件授权限制";
                    case STATECODE.PARAM_ERROR:
                        return "参数错误";
                    case STATECODE.ERROR:
                        return "一般错误";
                    case STATECODE.PERMISSION_REJECT:
                        return "权限限制";
                    case STATECODE.NOT_LOGIN:
                        return "未登录";
                    case STATECODE.UNKNOWN:
                        return "未知的";
                    case STATECODE.SUCCESS:
                        return "成功";
                    case STATECODE.MULTI_SUCCESS:
                        return "成功，多行响应";
                    case STATECODE.USER_LIMIT:
                        return "用户或者等级限制";
                }
                // Unlisted codes fall back to the enum member name.
                return state.ToString();
            }
        }
        #endregion


    }
}
