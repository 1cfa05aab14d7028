/*
 * Acts as the server's central object: the constructor registers product info and hooks the base
 * class's start, stop and thread-exception events. On start it builds every component, passing
 * itself to each so they all share this one instance. It then runs the recursion, database-open,
 * event-manager, UDP and TCP start methods on background threads. On stop it disposes the two
 * sockets and the database object. The public component fields stay null until start has run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Specialized;
using System.Windows.Forms;
using Microsoft.CSharp;

using Alnedex;
using Alnedex.Runtime;
using Alnedex.Collections;
using Alnedex.Threading;
using Alnedex.MyAlnedex;
using Alnedex.GUI;
using Alnedex.GUI.WinForm;
using Alnedex.DataProcessing;
using Alnedex.Drawing;
using Alnedex.AppExtension;
using Alnedex.DNS.Server.Data;
using Alnedex.DNS.Server.Network;
using Alnedex.DNS.Server.Core;
using Alnedex.DNS.Server.Common;
using Alnedex.DNS.Server.DNSQuerys;
using Alnedex.DNS.Server.Utilities;
namespace Alnedex.DNS.Server.Common
{
    public class GBC : AlnedexProductGBCInternat, IRunningAble
    {
        /// <summary>
        /// These keep the Thread objects returned for the UDP and TCP listener loops; the other
        /// three background starts in GBC_OnStart discard theirs.
        /// </summary>
        public Thread udpSocketThread;
        public Thread tcpSocketThread;

        /// <summary>
        /// Built when the object is created, from Environment.GetCommandLineArgs(), whose first
        /// element is the executable path; "=" and "--" are handed to the parser.
        /// </summary>
        public NameValueCollection Parameters = SmString.AnalyzeNameValue(Environment.GetCommandLineArgs(), "=", "--");

        /// <summary>
        /// Every component field below is assigned only in GBC_OnStart, so GBC_OnStop and
        /// GBC_OnThreadException both need start to have run first.
        /// </summary>
        public Alnedex.DNS.Server.Network.UdpSocket udpSocket = null;
        public Alnedex.DNS.Server.Network.TcpSocket tcpSocket = null;
        public DNSQuery query = null;
        public ZoneData zoneData = null;
        public Recursion recursion = null;
        public Configure configure = null;
        public Mongo mongo = null;
        public MemoryDatabase memoryData = null;
        public DataQueryLogic dataQueryLogic = null;
        public NetMarkQuery netMarkQuery = null;
        public EventManager eventManager = null;
        public Diagnostic diagnostic = null;

        public GBC()
        {
            base.InitProductInfo("alnedexdnsserver", "0.0.0.5");
            base.OnThreadException += new ThreadExceptionEventHandler(GBC_OnThreadException);
            base.OnStart += new OperateHandler(GBC_OnStart);
            base.OnStop += new OperateHandler(GBC_OnStop);
        }

        void GBC_OnStart(ref bool success)
        {
            base.onOutputText("[SYSTEM] STARTING DNS SERVER", 3);
            base.onOutputText("[SYSTEM] CORE:" + ProductString + ", VERSION:" + ReleaseVersion, 3);
            // Add Certificate Behavior
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            // loading settings
            configure = new Configure(this);
            // mongodb starting
            mongo = new Mongo(this);
            // All components are constructed before any background thread starts, so every field
            // on this object is already set when the start methods below begin running.
            zoneData = new ZoneData(this);
            query = new DNSQuery(this);
            recursion = new Recursion(this);
            memoryData = new MemoryDatabase(this);
            dataQueryLogic = new DataQueryLogic(this);
            netMarkQuery = new NetMarkQuery(this);
            udpSocket = new UdpSocket(this);
            tcpSocket = new TcpSocket(this);
            eventManager = new EventManager(this);
            diagnostic = new Diagnostic(this);
            base.onOutputText("[SYSTEM] STARTED DNS SERVER", 3);
            // Each start method runs through ExecAsync with base.onThreadException as its
            // exception handler, which is how failures on these threads can reach
            // GBC_OnThreadException.
            Alnedex.Threading.Threads.ExecAsync(new ThreadStart(recursion.StartA), new ThreadExceptionEventHandler(base.onThreadException));
            Alnedex.Threading.Threads.ExecAsync(new ThreadStart(mongo.OpenMongoDBA), new ThreadExceptionEventHandler(base.onThreadException));
            Alnedex.Threading.Threads.ExecAsync(new ThreadStart(eventManager.StartA), new ThreadExceptionEventHandler(base.onThreadException));
            udpSocketThread = Alnedex.Threading.Threads.ExecAsync(new ThreadStart(udpSocket.StartA), new ThreadExceptionEventHandler(base.onThreadException));
            tcpSocketThread = Alnedex.Threading.Threads.ExecAsync(new ThreadStart(tcpSocket.StartA), new ThreadExceptionEventHandler(base.onThreadException));
        }

        void GBC_OnStop(ref bool success)
        {
            // Only the two sockets and the database object are disposed here; if start never ran
            // these fields are null and the calls throw.
            udpSocket.Dispose();
            tcpSocket.Dispose();
            mongo.Dispose();
            base.onOutputText("[SYSTEM] DNS SERVER SHUTDOWN" + Environment.NewLine, 3);
        }

        void GBC_OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The dump is printed only in debug mode; because configure is assigned during start,
            // it must already be set when an exception arrives.
            if (configure.server_setting_debug)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("===============================================================================");
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine(e.Exception.ToString());
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("===============================================================================");
                Console.ResetColor();
            }
        }

        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Installed process-wide on ServicePointManager, so it decides for every outgoing TLS
            // connection made through it: a certificate passes only when no SSL policy error is
            // reported.
            return errors == SslPolicyErrors.None;
        }


        #region Other
        public static string FQDNFormat(string domain)
        {
            // Appends the root dot when it is missing: "example.com" becomes "example.com." and
            // "example.com." is returned unchanged. PacketMaker's name encoder needs that dot to
            // write the zero terminator. An empty string throws, since index -1 is read.
            if (domain[domain.Length - 1] != '.') domain += ".";
            return domain;
        }
        #endregion
    }
}
