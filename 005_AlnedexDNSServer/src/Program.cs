using Alnedex.DNS.Server.Common;
using System.Windows.Forms;

namespace Alnedex.DNS.Server {
    class Program {
        static void Main(string[] args) {
            // Everything runs from the Startup constructor.
            new Startup();
        }
    }
}
