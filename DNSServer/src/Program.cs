using Alnedex.DNS.Server.Common;
using System;
using System.Windows.Forms;

namespace Alnedex.DNS.Server {
    class Program {
        static void Main(string[] args) {
            // Everything runs from Startup: each line typed on the console goes to the server as
            // input text, and the end of input stops the server.
            Startup startup = new Startup();
            startup.Start();
            string line;
            while ((line = Console.ReadLine()) != null) startup.g.onInputText(line, 0);
            startup.Stop();
        }
    }
}
