using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Seeds the MongoDB stand-in and runs the built DNS server as its users do:
/// mono DNSServer.exe --configure=FILE, commands typed on its standard input.
/// </summary>
public class DnsServerFixture : IDisposable
{
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "dns-tests-" + Guid.NewGuid().ToString("N"));
    public readonly MongoDatabase Zone;
    public readonly Forwarder Forwarder = new Forwarder();
    public readonly ReportReceiver Receiver = new ReportReceiver();
    private readonly Process process;
    private readonly List<string> output = new List<string>();

    public DnsServerFixture()
    {
        // The same folder is given to this process here and to the server's start info below, so
        // the seeding connection and the server share DataDir.
        Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", DataDir);
        MongoServer server = MongoServer.Create("mongodb://127.0.0.1:27017/zone");
        server.Connect();
        Zone = server.GetDatabase("zone");
        // Seeding runs before the server starts, so the data is there when the server loads.
        Seed(Zone, Receiver.Url);

        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // The forwarders line is rewritten to Forwarder.Address, and the result goes into DataDir,
        // leaving the dns.conf in the output folder untouched.
        string conf = File.ReadAllText(Path.Combine(dir, "dns.conf"))
            .Replace("server_setting_forwarders=127.0.0.2", "server_setting_forwarders=" + Forwarder.Address);
        string confFile = Path.Combine(DataDir, "dns.conf");
        File.WriteAllText(confFile, conf);
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "DNSServer.exe") + "\" --configure=" + confFile)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["MONGO_STANDIN_DIR"] = DataDir;
        process = Process.Start(start);
        // Handlers are attached before the asynchronous reads begin, so no line is lost. Both
        // streams feed one list under a lock, since the handlers run on other threads.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Either wait throws, with the whole output, if the line never appears.
        WaitFor("listen up...0.0.0.0:53");
        WaitFor("load trust iplist success");
    }

    public static BsonDocument Record(string fqdn, string domain, DNS_TYPE type, string value, string netmark = "default")
    {
        return new BsonDocument { { "fqdn", fqdn }, { "domain", domain }, { "host", fqdn.Split('.')[0] }, { "type", (int)type }, { "value", value }, { "netmark", netmark }, { "ttl", 600 }, { "state", "ok" } };
    }

    public static BsonDocument Soa(string domain)
    {
        BsonDocument soa = Record(domain, domain, DNS_TYPE.TYPE_SOA, "ns1." + domain);
        // The SOA fields are added to the apex record, with a serial of 7.
        soa.AddRange(new BsonDocument { { "primary", "ns1." + domain }, { "authority", "admin." + domain }, { "sn", 7 }, { "refresh", 3600 }, { "retry", 600 }, { "expire", 86400 }, { "minttl", 300 } });
        return soa;
    }

    private static void Seed(MongoDatabase zone, string apiUrl)
    {
        zone.GetCollection("tlds").Insert(new BsonDocument { { "tld", "com." }, { "sort", 0 } });
        zone.GetCollection("netmarks").Insert(new BsonDocument { { "mark", "lan" }, { "ip", "127.0.0.2" }, { "mask", 32 }, { "offset", 0L }, { "address", 0x7F000002L } });
        zone.GetCollection("config").Insert(new BsonDocument { { "trustiplist", new BsonArray { "127.0.0.1" } }, { "apiurl", apiUrl }, { "dnsiplist", new BsonArray { "127.0.0.1" } } });
        MongoCollection domains = zone.GetCollection("domains");
        domains.Insert(new BsonDocument { { "domain", "example.com." }, { "axfrips", new BsonArray { "127.0.0.1" } }, { "username", "u" }, { "state", 1 }, { "grade", 1 } });
        domains.Insert(new BsonDocument { { "domain", "hijack.com." }, { "axfrips", new BsonArray() }, { "username", "u" }, { "state", 1 }, { "grade", 1 } });
        domains.Insert(new BsonDocument { { "domain", "off.com." }, { "axfrips", new BsonArray { "0.0.0.0" } }, { "username", "u" }, { "state", 0 }, { "grade", 1 } });
        MongoCollection records = zone.GetCollection("records");
        records.Insert(Soa("example.com."));
        records.Insert(Soa("hijack.com."));
        records.Insert(Soa("off.com."));
        records.Insert(Record("www.example.com.", "example.com.", DNS_TYPE.TYPE_A, "192.0.2.1"));
        // The two A records for www differ only in netmark, "default" and "lan".
        records.Insert(Record("www.example.com.", "example.com.", DNS_TYPE.TYPE_A, "192.0.2.22", "lan"));
        records.Insert(Record("www.example.com.", "example.com.", DNS_TYPE.TYPE_AAAA, "2001:db8::1"));
        records.Insert(Record("example.com.", "example.com.", DNS_TYPE.TYPE_NS, "ns1.example.com."));
        BsonDocument mx = Record("example.com.", "example.com.", DNS_TYPE.TYPE_MX, "mx1.example.com.");
        mx["mxlevel"] = 10;
        records.Insert(mx);
        records.Insert(Record("alias.example.com.", "example.com.", DNS_TYPE.TYPE_CNAME, "www.example.com."));
        records.Insert(Record("txt.example.com.", "example.com.", DNS_TYPE.TYPE_TXT, "hello world"));
        records.Insert(Record("*.wild.example.com.", "example.com.", DNS_TYPE.TYPE_A, "192.0.2.9"));
        records.Insert(Record("$hijack.hijack.com.", "hijack.com.", DNS_TYPE.TYPE_A, "192.0.2.99"));
        records.Insert(Record("www.off.com.", "off.com.", DNS_TYPE.TYPE_A, "192.0.2.3"));
        // Eight TXT records of 101 characters each (the index digit plus 100 x) total over 800
        // bytes, more than the 512 bytes a plain DNS UDP message carries.
        for (int i = 0; i < 8; i++)
            records.Insert(Record("big.example.com.", "example.com.", DNS_TYPE.TYPE_TXT, i + new string('x', 100)));
    }

    /// <summary>Types a line on the server's console.</summary>
    public void Type(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public string Output { get { lock (output) return string.Join("\n", output); } }

    /// <summary>Waits until the server has printed text, and returns all it printed.</summary>
    public string WaitFor(string text, int seconds = 30)
    {
        // Polls every 50 ms and returns everything printed so far, not just what came since the
        // last call. After the process exits, it checks again so lines that arrived late still
        // count.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            if (DateTime.Now > end || (process.HasExited && !Output.Contains(text))) throw new Exception("server did not print '" + text + "':\n" + Output);
            Thread.Sleep(50);
        }
        return Output;
    }

    /// <summary>Ends the server's input, as when its console closes; returns its exit code.</summary>
    public int EndInput()
    {
        // Closing standard input is end-of-input for the console. The server gets 20 s before
        // being killed, and the wait with no timeout also lets the redirected output drain, so
        // Output is complete and ExitCode is available.
        process.StandardInput.Close();
        if (!process.WaitForExit(20000)) process.Kill();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Sends one question over TCP from the given local address and returns each DNS message of
    /// the reply, without the length prefixes.
    /// </summary>
    public static List<byte[]> TcpQuery(string name, DNS_TYPE type, string from = "127.0.0.1")
    {
        using (TcpClient tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
        {
            tcp.Connect(IPAddress.Loopback, 53);
            byte[] q = Question(name, type);
            NetworkStream stream = tcp.GetStream();
            // The two-byte big-endian length prefix for a 33-byte question is 0, 33.
            stream.Write(new byte[] { (byte)(q.Length >> 8), (byte)q.Length }, 0, 2);
            stream.Write(q, 0, q.Length);
            MemoryStream all = new MemoryStream();
            // CopyTo reads until the server closes the connection, so the reply may hold several
            // length-prefixed messages.
            stream.CopyTo(all);
            byte[] bytes = all.ToArray();
            List<byte[]> messages = new List<byte[]>();
            for (int at = 0; at < bytes.Length;)
            {
                // Each message is a two-byte length followed by that many bytes, and the cursor
                // then advances by 2 + length.
                int length = bytes[at] << 8 | bytes[at + 1];
                messages.Add(bytes.Skip(at + 2).Take(length).ToArray());
                at += 2 + length;
            }
            return messages;
        }
    }

    public static byte[] Question(string name, DNS_TYPE type)
    {
        List<byte> q = new List<byte> { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (string label in name.TrimEnd('.').Split('.')) { q.Add((byte)label.Length); q.AddRange(System.Text.Encoding.ASCII.GetBytes(label)); }
        q.AddRange(new byte[] { 0, 0, (byte)type, 0, 1 });
        return q.ToArray();
    }

    public static string Dig(string args)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block dig.
        ProcessStartInfo start = new ProcessStartInfo("dig", "@127.0.0.1 +time=3 +tries=1 " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process dig = Process.Start(start))
        {
            string text = dig.StandardOutput.ReadToEnd();
            dig.WaitForExit();
            return text;
        }
    }

    public void Dispose()
    {
        // Input is ended only if the server is still running, and the folder is deleted last.
        if (!process.HasExited) EndInput();
        Forwarder.Dispose();
        Receiver.Dispose();
        Directory.Delete(DataDir, true);
    }
}

/// <summary>A resolver on 127.0.0.2:53 that answers every A question with one record, 192.0.2.53.</summary>
public class Forwarder : IDisposable
{
    public readonly string Address = "127.0.0.2";
    private readonly UdpClient udp;

    public Forwarder()
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 53));
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] q = udp.Receive(ref from);
                    // Starting after the 12-byte header, the loop skips label by label to the zero
                    // byte ending the name. end + 5 takes that byte plus type and class, so only
                    // the header and question are copied.
                    int end = 12;
                    while (q[end] != 0) end += q[end] + 1;
                    // The same fixed answer is appended whatever type was asked.
                    byte[] r = q.Take(end + 5).Concat(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 192, 0, 2, 53 }).ToArray();
                    // This sets the response flag, an answer count of 1, and an additional count
                    // of 0, since any additional records in the question were not copied.
                    r[2] |= 0x80; r[7] = 1; r[11] = 0;
                    udp.Send(r, r.Length, from);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { udp.Close(); }
}

/// <summary>Receives reports posted over HTTP and answers "#success".</summary>
public class ReportReceiver : IDisposable
{
    public readonly string Url;
    public readonly List<string> Posts = new List<string>();
    private readonly HttpListener listener = new HttpListener();

    public ReportReceiver()
    {
        // A port is found by binding to port 0, reading the assigned number and releasing it. The
        // prefix ends in "/", as HttpListener requires.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Url = "http://127.0.0.1:" + port + "/api/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Requests are served one at a time. The query string and body are joined by a
                    // newline and URL-decoded together, and other readers of Posts should take the
                    // same lock.
                    HttpListenerContext c = listener.GetContext();
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    lock (Posts) Posts.Add(System.Web.HttpUtility.UrlDecode(c.Request.Url.Query + "\n" + body));
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes("#success");
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Closing makes GetContext throw, and the catches end the thread.
    /// </summary>
    public void Dispose() { listener.Close(); }
}

