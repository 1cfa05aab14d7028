// Stand-in for the maker's framework: the product core (events, product info) and the running
// contract that the DNS server's components implement.
using System;
using System.Threading;

namespace Alnedex.MyAlnedex
{
    public delegate void OutputTextMessageHandler(string message, int flag);
    public delegate void OperateHandler(ref bool success);

    public enum RunningState { Ended, Starting, Running, Stoping }

    public interface IRunningAble
    {
        RunningState RunningState { get; }
        bool Start();
        void StartA();
        bool Stop();
        bool Suspend();
        bool Resume();
    }

    /// <summary>
    /// Product core: holds the product name and version and raises the start, stop, output,
    /// input and thread-exception events for the program built on it. Its Start, Stop and
    /// RunningState serve a derived class that declares IRunningAble.
    /// </summary>
    public class AlnedexProductGBCInternat
    {
        public string ProductString { get; private set; }
        public string ReleaseVersion { get; private set; }
        public RunningState RunningState { get; private set; }

        public event OperateHandler OnStart;
        public event OperateHandler OnStop;
        public event ThreadExceptionEventHandler OnThreadException;
        public event OutputTextMessageHandler OnOutputTextMessage;
        public event OutputTextMessageHandler OnInputTextMessage;

        protected void InitProductInfo(string product, string version)
        {
            ProductString = product;
            ReleaseVersion = version;
        }

        /// <summary>Raises OnStart; returns what its handlers leave in success.</summary>
        public bool Start()
        {
            if (RunningState == RunningState.Running) return false;
            RunningState = RunningState.Starting;
            bool success = true;
            if (OnStart != null) OnStart(ref success);
            RunningState = success ? RunningState.Running : RunningState.Ended;
            return success;
        }

        public void StartA() { Start(); }

        public bool Stop()
        {
            if (RunningState != RunningState.Running) return false;
            RunningState = RunningState.Stoping;
            bool success = true;
            if (OnStop != null) OnStop(ref success);
            RunningState = RunningState.Ended;
            return success;
        }

        public bool Suspend() { return false; }
        public bool Resume() { return false; }

        public void onThreadException(object sender, ThreadExceptionEventArgs e)
        {
            if (OnThreadException != null) OnThreadException(sender, e);
        }

        public void onOutputText(string message)
        {
            onOutputText(message, 0);
        }

        public void onOutputText(string message, int flag)
        {
            if (OnOutputTextMessage != null) OnOutputTextMessage(message, flag);
        }

        public void onInputText(string message, int flag)
        {
            if (OnInputTextMessage != null) OnInputTextMessage(message, flag);
        }
    }
}
