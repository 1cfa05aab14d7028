/*
 * Wraps a single GBC server object for a host program. It prints the server's output messages to
 * the console in colour, and Start and Stop pass straight through to that object.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Windows.Forms;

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
namespace Alnedex.DNS.Server
{
    public class Startup
    {
        public Alnedex.DNS.Server.Common.GBC g;
        public Startup()
        {
            g = new Alnedex.DNS.Server.Common.GBC();
            g.OnOutputTextMessage += new MyAlnedex.OutputTextMessageHandler(g_OnOutputTextMessage);
        }
        /// <summary>
        /// Output is hooked only when nooutput is false.
        /// </summary>
        public Startup(bool nooutput)
        {
            g = new Alnedex.DNS.Server.Common.GBC();
            if (!nooutput) g.OnOutputTextMessage += new MyAlnedex.OutputTextMessageHandler(g_OnOutputTextMessage);
        }

        void g_OnOutputTextMessage(string message, int flag)
        {
            // The lock keeps one message's colour change, line and reset together when several
            // threads report at once. Flag -1 prints red, 1 green, 2 yellow and 3 cyan, the level
            // GBC uses for its system messages; any other flag prints in the default colour.
            lock(this)
            {
                if (flag == -1) Console.ForegroundColor = ConsoleColor.Red;
                if (flag == 1) Console.ForegroundColor = ConsoleColor.Green;
                if (flag == 2) Console.ForegroundColor = ConsoleColor.Yellow;
                if (flag == 3) Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine(message);
                Console.ResetColor();
            }
        }

        public void Start()
        {
            g.Start();
        }
        public void Stop()
        {
            g.Stop();
        }
    }
}
