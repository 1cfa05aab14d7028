using System;
using System.Web;
using Alnedex.DNS.ControlCore;

namespace ASP
{
    /// <summary>
    /// The application class that the code-behind names; the site's Global.asax inherits
    /// WebManagerApplication beside it.
    /// </summary>
    public class global_asax : HttpApplication
    {
    }
}

/// <summary>
/// The site's start: loads the site settings, the shared settings and the licence.
/// </summary>
public class WebManagerApplication : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        Config.LoadConfig();
        SharedConfig.LoadConfig();
        License.ReadLicense();
    }
}
