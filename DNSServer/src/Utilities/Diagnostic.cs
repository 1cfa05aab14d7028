/*
 * Collects the client IPs of DNS queries that match a domain, for a limited time, and posts them
 * to the reporting API. CollectQueryClientIP stores the request and starts the worker on another
 * thread. The worker subscribes query_QueryStartEvent to g.query, waits, unsubscribes and uploads
 * the list, while the handler appends one line per matching query. Busy is set only inside the
 * worker, and only after the API URL has been found.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;
using System.Web;
using Alnedex.DNS.Server.Core;
using static Alnedex.DNS.Server.Data.ZoneData;
using System.Text;
namespace Alnedex.DNS.Server.Utilities
{
    public class Diagnostic
    {
        bool busy;
        public bool Busy { get { return busy; } private set { busy = value; } }

        private Common.GBC g = null;
        /// <summary>
        /// Each entry is "(udp)" or "(tcp)" followed by the client IP, "=&gt;", the queried name
        /// and its type in parentheses. The list is cleared at the start of each run.
        /// </summary>
        private ArrayList collectIPs = new ArrayList();
        private int maxIPs = 0;
        private int milliseconds = 0;
        private string domain = "";

        public Diagnostic(Common.GBC g) { this.g = g; }
        /// <summary>
        /// 收集查询服务的目标的客户端IP
        /// </summary>
        /// <param name="domain">要收集的域名，支付通配符"*"表示全部域名</param>
        /// <param name="maxIPs">收集最多IP</param>
        /// <param name="seconds">收集秒数，收集IP数量先完成为先</param>
        /// <returns>成功开始，或buzy</returns>
        public bool CollectQueryClientIP(string domain, int maxIPs, int seconds)
        {
            if (Busy)
            {
                g.onOutputText("Diagnostic is buzy...", -1);
                return false;
            }
            else
            {
                this.maxIPs = maxIPs;
                // For example, seconds = 30 gives 30000 ms, waited out in at most 300 sleeps of
                // 100 ms.
                this.milliseconds = seconds * 1000;
                this.domain = domain;
                Alnedex.Threading.Threads.ExecAsync(_collectQueryClientIP, null);
                return true;
            }
        }
        private void _collectQueryClientIP(object parameters)
        {
            string api = g.configure.syncConfig.GetAPIUrl();
            // A null URL, meaning there is no config document, ends the run before any collecting,
            // without reporting or setting Busy.
            if (api == null) return;
            Busy = true;
            try
            {
                collectIPs.Clear();
                g.query.QueryStartEvent += new QueryStartEventHandler(query_QueryStartEvent);
                g.onOutputText("Diagnostic:CollectIP Start...(" + domain + "," + maxIPs + "," + milliseconds + ")", 1);
                // Stops when the time is up or maxIPs have been collected, whichever comes first.
                for (int waited = 0; waited < milliseconds && collectIPs.Count < maxIPs; waited += 100) Thread.Sleep(100);
                g.query.QueryStartEvent -= new QueryStartEventHandler(query_QueryStartEvent);
                g.onOutputText("Diagnostic:CollectIP Completed(" + collectIPs.Count + ")...", 1);
                WebClient wc = new WebClient();
                try
                {
                    wc.Encoding = Encoding.UTF8;
                    // The form body is "content=" followed by each URL-encoded entry and a CRLF,
                    // or a fixed placeholder when nothing was collected.
                    string collectIPstr = "content=";
                    if (collectIPs.Count != 0)
                    {
                        foreach (string str in collectIPs)
                            collectIPstr += HttpUtility.UrlEncode(str) + "\r\n";
                    }
                    else
                        collectIPstr += "#null 无";
                    api += "?apitype=system&action=reportmessage&title=" + HttpUtility.UrlEncode("收集到的IP(" + collectIPs.Count + "个, " + milliseconds + "毫秒)") + "&subtype=收集IP&level=5";
                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    string reportReturn = wc.UploadString(api, collectIPstr);
                    // Only the exact reply "#success" counts as success.
                    if (reportReturn == "#success") g.onOutputText("Report collect success.", 1);
                    else g.onOutputText("Report collect failed(" + reportReturn + ").", -1);
                }
                finally { if (wc != null) wc.Dispose(); }
            }
            catch (Exception ex) { g.query.QueryStartEvent -= new QueryStartEventHandler(query_QueryStartEvent); g.onOutputText("Report collect failed(" + ex.Message + ").", -1); }
            // Reached after success or after a caught failure. The catch above also unsubscribes
            // the handler, because the exception may occur before the normal unsubscribe.
            Busy = false;
        }
        private void query_QueryStartEvent(ref byte[] rawData, ref DNSPacket questionPacket, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, System.Net.IPAddress clientIP, ref string topDomain)
        {
            // Entries stop being added at maxIPs, and reaching that count also ends the worker's
            // wait loop early.
            if (collectIPs.Count < maxIPs)
            {
                string str = "";
                // With "*", every query matches. Otherwise the first question's name must equal
                // the domain as formatted by GBC.FQDNFormat. Only Questions[0] is examined.
                if (this.domain == "*") str = clientIP.ToString() + "=>" + questionPacket.Questions[0].DomainName + "(" + questionPacket.Questions[0].Type + ")";
                else
                    if (questionPacket.Questions[0].DomainName == Common.GBC.FQDNFormat(this.domain))
                        str = clientIP.ToString() + "=>" + questionPacket.Questions[0].DomainName + "(" + questionPacket.Questions[0].Type + ")";
                if (str == "") return;
                string tp = "tcp";
                if (isUDP) tp = "udp";
                collectIPs.Add("(" + tp + ")" + str);
            }
        }
    }
}
