/*
 * Implements IRunningAble by tracking a running/ended flag. Start and Stop change only that flag,
 * Resume and Suspend always return false, and the private downloadLicenseInfo has an empty body,
 * so nothing is fetched.
 */
namespace Alnedex.DNS.Server
{
    public class LicenseManager:MyAlnedex.IRunningAble
    {
        Common.GBC g;
        public LicenseManager(Common.GBC g) { this.g = g; }

        private void downloadLicenseInfo()
        {
            
        }

        #region IRunningAble ³ÉÔ±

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
            // Returns false without any change when already running. StartA calls this and
            // discards the result.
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
