/*
 * Runs the web manager the way WebManager/start.sh serves it and checks its pages through an HTTP
 * client that behaves like a browser. WebManagerFixture starts the site once per test class and
 * creates an administrator and a member whose names get a random suffix. Its Dispose removes both
 * users and stops nginx and the fastcgi-mono-server4 processes. Browser keeps cookies and records
 * the path it ended on after redirects. PostBack copies the page's hidden form fields so that Web
 * Forms postbacks are accepted. ReportEndpointTests runs the web manager and the DNS server
 * together, so a collectip report goes to the site's API and is stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Alnedex.DNS.ControlCore.Data;
using Alnedex.DNS.Web;
using MongoDB.Bson;
using Xunit;

/// <summary>The web manager as WebManager/start.sh serves it, with a signed-in user's browser.</summary>
public class WebManagerFixture : IDisposable
{
    public const string Site = "http://127.0.0.1:8080";
    public readonly string Admin = "admin" + Guid.NewGuid().ToString("N").Substring(0, 6);
    public readonly string Member = "member" + Guid.NewGuid().ToString("N").Substring(0, 6);

    public WebManagerFixture()
    {
        // Goes four directory levels up from the test binaries to the root that holds WebManager.
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        Run("bash", "\"" + Path.Combine(root, "WebManager/start.sh") + "\"");
        using (new LogicControl())
        {
            UserData users = new UserData();
            // The administrator is given SysHelper.AdminUserLevel and the member is given level 1.
            users.CreateUser(Admin, "admin-password", "", "a@example.com", "", "", "ok", 1, SysHelper.AdminUserLevel);
            users.CreateUser(Member, "member-password", "", "m@example.com", "", "", "ok", 1, 1);
        }
    }

    private static void Run(string file, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child process while this method waits for it.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
    }

    public void Dispose()
    {
        UserData users = new UserData();
        users.RemoveUser(Admin);
        users.RemoveUser(Member);
        Run("nginx", "-c /tmp/webmanager-nginx.conf -s stop");
        Run("pkill", "-f fastcgi-mono-server4");
    }
}

/// <summary>A browser: keeps cookies, follows redirects and posts forms back.</summary>
public class Browser
{
    /// <summary>
    /// The cookie container carries the sign-in cookie from one request to the next, for this
    /// Browser instance only.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
    public string Url { get; private set; }

    public string Get(string path)
    {
        HttpResponseMessage response = http.GetAsync(WebManagerFixture.Site + path).Result;
        // HttpClient follows redirects, and RequestMessage is the last request it sent, so Url is
        // the path the browser landed on.
        Url = response.RequestMessage.RequestUri.AbsolutePath;
        return response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>Posts the page's hidden fields back with the given fields.</summary>
    public string PostBack(string path, string page, Dictionary<string, string> fields)
    {
        // The pattern expects type, name, id and value in that order. Values are HTML-decoded, and
        // a field the caller already set is not overwritten.
        foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
            if (!fields.ContainsKey(m.Groups[1].Value)) fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        HttpResponseMessage response = http.PostAsync(WebManagerFixture.Site + path, new FormUrlEncodedContent(fields)).Result;
        Url = response.RequestMessage.RequestUri.AbsolutePath;
        return response.Content.ReadAsStringAsync().Result;
    }

    public string Login(string user, string password)
    {
        string page = Get("/User/Login.aspx");
        // The login button's name is posted with its caption, so the page handles the post as a
        // click on that button.
        return PostBack("/User/Login.aspx", page, new Dictionary<string, string> { { "ctlUserNameTextBox", user }, { "ctlPasswordTextBox", password }, { "ctlLoginButton", "登录" } });
    }
}

public class WebManagerTests : IClassFixture<WebManagerFixture>
{
    private readonly WebManagerFixture site;
    public WebManagerTests(WebManagerFixture site) { this.site = site; }

    [Fact]
    public void GeneralMasterShowsVersionCopyrightAndLicence()
    {
        Browser browser = new Browser();
        string page = browser.Get("/General/Default.aspx");
        // Each master page writes the version label in its own way: this one is White, and the
        // Manage master is Silver and uses a full-width colon.
        Assert.Contains("<span id=\"ctl00_ctlNewVersionPopLabel\" style=\"color:White;\">版本 " + Configure.CurrentVersion + "</span>", page);
        Assert.Contains("EXAMPLE-VENDOR.EXAMPLE</a></span>", page);
        Assert.Matches("<span id=\"ctl00_ctlSoftInfoLabel\">\\S+ 未授权注册</span>", page);
        browser.Login(site.Admin, "admin-password");
        Assert.Contains("用户:" + site.Admin, browser.Get("/General/Default.aspx"));
    }

    [Fact]
    public void V1MasterShowsTheSameLabels()
    {
        string page = new Browser().Get("/Templates/Default.aspx");
        Assert.Contains("<span id=\"ctl00_ctlNewVersionPopLabel\">版本 " + Configure.CurrentVersion + "</span>", page);
        Assert.Contains("EXAMPLE-VENDOR.EXAMPLE</a></span>", page);
        Assert.Matches("<span id=\"ctl00_ctlSoftInfoLabel\">\\S+ 未授权注册</span>", page);
    }

    [Fact]
    public void ManageMasterShowsItsVersion()
    {
        Assert.Contains("<span id=\"ctl00_ctlNewVersionPopLabel\" style=\"color:Silver;\">版本：" + Configure.CurrentVersion + "</span>", new Browser().Get("/Manage/Default.aspx"));
    }

    [Fact]
    public void StatusMenuShowsVisitorOrUserAndLogsOut()
    {
        Browser browser = new Browser();
        string visitor = browser.Get("/General/Default.aspx");
        Assert.Contains("ctl00_UserStatusMenu1_HyperLink1", visitor);
        Assert.Contains("ctl00_UserStatusMenu1_HyperLink2", visitor);
        Assert.DoesNotContain("ctl00_UserStatusMenu1_ctlStatusLabel", visitor);

        browser.Login(site.Member, "member-password");
        // A successful login redirects to the General default page.
        Assert.Equal("/General/Default.aspx", browser.Url);
        string member = browser.Get("/Manage/Default.aspx");
        Assert.Contains("&nbsp;用户:" + site.Member + "&nbsp;", member);
        Assert.Contains("ctl00_UserStatusMenu1_ctlLogoutButton", member);
        Assert.DoesNotContain("ctl00_UserStatusMenu1_HyperLink1", member);

        // Setting __EVENTTARGET to the logout button's name posts a click on it, which signs the
        // user out and redirects to the login page.
        browser.PostBack("/Manage/Default.aspx", member, new Dictionary<string, string> { { "__EVENTTARGET", "ctl00$UserStatusMenu1$ctlLogoutButton" }, { "__EVENTARGUMENT", "" } });
        Assert.Equal("/User/Login.aspx", browser.Url);
        Assert.Contains("ctl00_UserStatusMenu1_HyperLink1", browser.Get("/General/Default.aspx"));

        // The user name ends in the literal text "&amp;". The page shows it as "&amp;amp;", so the
        // name is HTML-encoded exactly once.
        string marked = site.Member + "&amp;";
        using (new LogicControl()) new UserData().CreateUser(marked, "member-password", "", "b@example.com", "", "", "ok", 1, 1);
        try
        {
            browser.Login(marked, "member-password");
            Assert.Contains("&nbsp;用户:" + site.Member + "&amp;amp;&nbsp;", browser.Get("/General/Default.aspx"));
        }
        finally { new UserData().RemoveUser(marked); }
    }

    [Fact]
    public void UserMenuShowsToUsersAndManageLinkToAdministrators()
    {
        Browser visitor = new Browser();
        Assert.DoesNotContain("ctl00_UserMenu1_Panel1", visitor.Get("/General/Default.aspx"));

        Browser member = new Browser();
        member.Login(site.Member, "member-password");
        string memberPage = member.Get("/General/Default.aspx");
        Assert.Contains("ctl00_UserMenu1_Panel1", memberPage);
        Assert.DoesNotContain("ctl00_UserMenu1_ctlManageHyperLink", memberPage);

        Browser admin = new Browser();
        admin.Login(site.Admin, "admin-password");
        Assert.Contains("ctl00_UserMenu1_ctlManageHyperLink", admin.Get("/Manage/Default.aspx"));
    }

    [Fact]
    public void LoginRefusesAWrongPasswordOrAnEmptyField()
    {
        Browser browser = new Browser();
        string wrong = browser.Login(site.Member, "wrong");
        Assert.Equal("/User/Login.aspx", browser.Url);
        Assert.Contains("用户名或密码错误", wrong);
        // An empty password gives the "enter user name and password" message, not the
        // wrong-password message.
        Assert.Contains("请输入用户名和密码", browser.Login(site.Member, ""));
        // After the failed logins the visitor links are still shown, so no session was opened.
        Assert.Contains("ctl00_UserStatusMenu1_HyperLink1", browser.Get("/General/Default.aspx"));
    }
}

public class ReportEndpointTests : IClassFixture<WebManagerFixture>, IClassFixture<DnsServerFixture>
{
    private readonly DnsServerFixture server;

    public ReportEndpointTests(WebManagerFixture site, DnsServerFixture server)
    {
        this.server = server;
        Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", server.DataDir);
    }

    [Fact]
    public void CollectIpReportIsStoredAsAMessage()
    {
        // Points the DNS server's configured apiurl at the web manager's API.ashx. SafeMode.True
        // waits for the write to be acknowledged before the test goes on.
        server.Zone.GetCollection("config").Update(new MongoDB.Driver.QueryDocument(), new MongoDB.Driver.UpdateDocument("$set", new BsonDocument("apiurl", WebManagerFixture.Site + "/API.ashx")), MongoDB.Driver.SafeMode.True);
        MessageData messages = new MessageData();
        // Messages are cleared first so that exactly one stored row can be expected.
        messages.ClearMessages();
        server.Type("collectip * 5 1");
        // "*" watches every name, and 1 second is logged as 1000 ms.
        server.WaitFor("Diagnostic:CollectIP Start...(*,5,1000)");
        DnsServerFixture.Dig("+short www.example.com A");
        server.WaitFor("Report collect success.");
        System.Data.DataTable stored = messages.GetDataTable("SELECT * FROM `messages`");
        Assert.Equal(1, stored.Rows.Count);
        // The title carries the number of collected IPs (1) and the window length (1000 ms).
        Assert.Equal("收集到的IP(1个, 1000毫秒)", stored.Rows[0]["title"]);
        Assert.Equal("收集IP", stored.Rows[0]["subtype"]);
        Assert.Equal("127.0.0.1", stored.Rows[0]["from"]);
        Assert.Contains("(udp)127.0.0.1=>www.example.com.(TYPE_A)", stored.Rows[0]["content"].ToString());
    }
}
