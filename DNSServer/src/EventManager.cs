/*
 * Turns text commands into reload and diagnostic actions. Commands reach g_OnInputTextMessage
 * through g's OnInputTextMessage event. ReceiveCmdFromNetwork checks the sender against
 * SyncConfig's trust list and then hands the command text to g.onInputText. The IRunningAble
 * members only track a running/ended flag and start nothing.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Alnedex.DNS.Server.Network;

namespace Alnedex.DNS.Server
{
    public class EventManager:MyAlnedex.IRunningAble
    {
        Common.GBC g;
        public EventManager(Common.GBC g) { this.g = g; g.OnInputTextMessage += new MyAlnedex.OutputTextMessageHandler(g_OnInputTextMessage); }

        #region Event action
        private void g_OnInputTextMessage(string message, int flag)
        {
            try
            {
                if (!string.IsNullOrEmpty(message))
                {
                    // The first space-separated word selects the command and the rest are
                    // arguments. For example, "collectip * 50 30" collects up to 50 client IPs for
                    // any domain over 30 seconds.
                    string[] words = message.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    bool isCommand = true;
                    switch (words[0])
                    {
                        case "reloadtlds":
                            g.memoryData.RetryloadTLDs();
                            break;
                        case "reloadnetmarks":
                            g.netMarkQuery.LoadNetmark();
                            break;
                        case "reloadtrustips":
                            g.configure.syncConfig.ReloadTrustIPList();
                            break;
                        case "collectip":
                            // Missing arguments or non-numeric counts throw here. The catch below
                            // reports them through onThreadException rather than letting them
                            // escape the event.
                            g.diagnostic.CollectQueryClientIP(words[1], int.Parse(words[2]), int.Parse(words[3]));
                            break;
                        case "reloadall":
                            reloadAll();
                            break;
                        default:
                            isCommand = false;
                            break;
                    }

                    // Only recognized commands are echoed back with the cmdexec prefix; any other
                    // text is ignored.
                    if (isCommand) g.onOutputText("cmdexec:" + message);
                }
            }
            catch (Exception ex)
            {
                g.onThreadException(this, new System.Threading.ThreadExceptionEventArgs(ex));
            }
        }
        /// <summary>
        /// Unlike the reloadtlds command, which calls RetryloadTLDs, this calls loadTLDs. It then
        /// reloads net marks and the trust IP list, in that order.
        /// </summary>
        private void reloadAll()
        {
            g.memoryData.loadTLDs();
            g.netMarkQuery.LoadNetmark();
            g.configure.syncConfig.ReloadTrustIPList();
        }
        #endregion

        #region Network Event action
        /// <summary>
        /// The first three bytes of the buffer are skipped and the rest decoded as UTF-8 command
        /// text; recvLength includes those three bytes. A trusted sender gets the reply "#recv"
        /// after its command has been handed to g.onInputText with flag 5. An untrusted sender is
        /// only logged. Both paths return null.
        /// </summary>
        public byte[] ReceiveCmdFromNetwork(SocketObject socketObj, int recvLength)
        {
            string strRemoteIP = ((System.Net.IPEndPoint)socketObj.EndPoint).Address.ToString();

            if (g.configure.syncConfig.IsTrustIP(strRemoteIP))
            {
                Socket recvSocket = socketObj.Socket;
                string cmdText = System.Text.Encoding.UTF8.GetString(socketObj.Buffer, 3, recvLength - 3);
                g.onOutputText("NetworkCmd:" + cmdText, 1);
                g.onInputText(cmdText, 5);
                byte[] sendMsgBuff = System.Text.Encoding.UTF8.GetBytes("#recv");
                try { recvSocket.SendTo(sendMsgBuff, socketObj.EndPoint); }
                catch (Exception ex) { g.onOutputText(ex.Message,-1); }

                return null;
            }
            else
                g.onOutputText("Do not trust the IP("+strRemoteIP+") to execute commands.",-1);
            return null;
        }
        #endregion

        #region IRunningAble 成员
        
        public bool Resume()
        {
            return false;
        }

        private MyAlnedex.RunningState _runningState = MyAlnedex.RunningState.Ended;
        public MyAlnedex.RunningState RunningState
        {
            get { return _runningState; }
            private set { _runningState = value; }
        }

        public bool Start()
        {
            // Start and Stop return false when already in the requested state; otherwise they only
            // flip RunningState.
            if (RunningState == MyAlnedex.RunningState.Running) return false;
            RunningState = MyAlnedex.RunningState.Running;
            return true;
        }

        public void StartA()
        {
            Start();
        }

        public bool Stop()
        {
            if (RunningState == MyAlnedex.RunningState.Ended) return false;
            RunningState = MyAlnedex.RunningState.Ended;
            return true;
        }

        public bool Suspend()
        {
            return false;
        }

        #endregion
    }
}
