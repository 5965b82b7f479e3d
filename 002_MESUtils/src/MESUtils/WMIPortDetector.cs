/*
 * Watches the ports that WMIUtils.GetQualcomComList reports by polling once a second, and raises
 * OnPortChanged with the new name list whenever it differs from the last one. Start launches the
 * polling loop through ThreadUtils.AsynExecute, and Stop flags the loop to end. Stop and the raise
 * share a lock, so no event is raised after Stop has returned. WaitForCOMPort is a separate static
 * poll for one port whose name matches a pattern.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace MESUtils
{
    public class WMIPortDetector
    {
        int mInterval = 1000;
        bool mExit = false;
        public delegate void OnPortChangedHandler(string[] ports);
        public event OnPortChangedHandler OnPortChanged;
        string[] mPorts = null;
        int mRun = 0;

        public void Start()
        {
            mExit = false;
            // Each Start numbers its loop, so a loop left from before a Stop ends at its next pass.
            int run = ++mRun;
            ThreadUtils.AsynExecute(() => Detect(run));
        }

        public void Stop()
        {
            lock (this)
            {
                mExit = true;
            }
        }

        void Detect(int run)
        {
            while (!mExit && run == mRun)
            {
                string[] ports = WMIUtils.GetQualcomComList();

                if (IsDifferent(ports))
                {
                    mPorts = ports;
                    lock (this)
                    {
                        if (!mExit && run == mRun)
                            OnPortChanged(mPorts);
                    }
                }
                Thread.Sleep(mInterval);
            }
        }

        /// <summary>
        /// Order-insensitive: lists of the same length where every old name is present in the new
        /// one count as equal, so {COM3, COM5} and {COM5, COM3} raise nothing. A null on either
        /// side always counts as a change. The first pass therefore always raises, and a failed
        /// query raises with null.
        /// </summary>
        bool IsDifferent(string[] dst)
        {
            if (mPorts == null || dst == null)
                return true;
            if (mPorts.Length != dst.Length)
                return true;

            foreach (string p in mPorts)
            {
                if (!dst.Contains(p))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool WaitForCOMPort(string regExpr, int timemout, out string com)
        {
            com = null;
            TimeCounter.InitCounter(timemout);
            while (true)
            {
                // Sleeping first means even a port already present is reported no sooner than 50
                // ms after the call. The timeout is checked only after a scan with no match, so a
                // match found on the last pass still returns true.
                Thread.Sleep(50);
                string[] comList = WMIUtils.GetQualcomComList();
                bool bExist = false;
                // A failed query (null) counts as no match, so polling goes on until the timeout.
                for (int i = 0; comList != null && i < comList.Length; i++)
                {
                    // The first matching name in list order is returned.
                    if (RegExprUtils.IsMatch(regExpr, comList[i]))
                    {
                        com = comList[i];
                        bExist = true;
                        break;
                    }
                }
                if (bExist)
                {
                    break;
                }
                if (TimeCounter.IsTimeout())
                    return false;
            }
            return true;
        }
    }
}
