/*
 * Answers DNS server reports over HTTP as plain text: only apitype=system with
 * action=reportmessage and a whole-number level is stored, tagged with the caller's IP address;
 * anything else gets "#unknown request".
 */
using System.Web;
using Alnedex.DNS.ControlCore.Data;

/// <summary>
/// 接口：DNS 服务器报告（apitype=system&amp;action=reportmessage），保存为消息后回答 "#success"
/// </summary>
public class ApiHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        HttpRequest request = context.Request;
        context.Response.ContentType = "text/plain";
        int level;
        if (request.QueryString["apitype"] == "system" && request.QueryString["action"] == "reportmessage" && int.TryParse(request.QueryString["level"], out level))
        {
            // Title and subtype come from the query string, the content from the posted form.
            new MessageData().WriteDNSServerMessage(request.UserHostAddress, request.QueryString["title"], request.QueryString["subtype"], request.Form["content"], level);
            context.Response.Write("#success");
        }
        else
        {
            context.Response.Write("#unknown request");
        }
    }
}
