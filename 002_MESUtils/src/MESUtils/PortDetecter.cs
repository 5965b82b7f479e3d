/*
 * Polls for a phone on a background thread and reports link states through OnStatusChanged. A
 * subclass supplies hasPhoneAvailable, which returns a COM port number above zero when a phone is
 * present. The loop then raises Connecting and Executing. In async mode it suspends itself until
 * continueDetect or another beginDetect resumes it. While mFlagPhoneConnected is set, polling and
 * status changes stop until that port leaves the system's port list, which re-arms detection for
 * the next phone.
 */
using System;
using ComLib;
using System.Threading;
using System.Diagnostics;

namespace MESUtils
{
    public class PortDetecter
    {
        public enum LinkStatus
        {
            None = 0,
            Waiting,      // waiting
            Connecting,
            Executing,
            SyncExecute,    //  sync execution
            Disconnect ,
        }

        public delegate void StatusChangedHandler(LinkStatus status);
        public event StatusChangedHandler OnStatusChanged;

        public bool IsSync
        {
            get { return _isSync; }
            set { _isSync = value; }
        }


        /// <summary>
        /// The loop compares this with its own thread to tell whether it is still the active
        /// detector.
        /// </summary>
        public Thread mThrDetect = null;
        private bool mIsContinueDetect = false;

        private LinkStatus mCurrentStatus = LinkStatus.None;
        private AutoResetEvent mEvent = new AutoResetEvent(false);

        private bool mFlagPhoneConnected = false;

        /// <summary>
        /// Port number of the last phone found, kept so the loop can notice when that port
        /// disappears.
        /// </summary>
        private int mLastValidCom = 0;
        /// <summary>
        /// Pause between polls in milliseconds; it is protected so subclasses can change it.
        /// </summary>
        protected int mDetectInterval = 30;
        private int mExecutionDelay = 0;

        private bool _isSync = false;
        public PortDetecter()
        {

        }

        ~PortDetecter()
        {
        }

        /// <summary>
        /// Returns 0, meaning no phone; a subclass overrides this with the real probe.
        /// </summary>
        public virtual int hasPhoneAvailable()
        {
            return 0;
        }

        /// <summary>
        /// port is a number as text, so "3" is looked for as COM3, compared case-insensitively with
        /// the names the system lists.
        /// </summary>
        private bool IsComExist(string port)
        {
            port = "COM" + port;
            string[] coms = System.IO.Ports.SerialPort.GetPortNames();
            for (int i = 0; i < coms.Length; i++)
            {
                if (coms[i].ToUpper().Equals(port.ToUpper()))
                    return true;
            }
            return false;
        }

        public void beginDetect()
        {
            // A second call only resumes the existing thread, and only in async mode; a thread
            // that is not suspended is left running.
            if (mThrDetect != null)
            {
                if (!_isSync)
                    continueDetect();
            }
            else
            {
                mIsContinueDetect = true;
                mThrDetect = new Thread(new ThreadStart(delegate() {
                    do
                    {
                        try
                        {
                            SetStatus(LinkStatus.Waiting);
                            // Once a phone is flagged, probing is skipped (com is 0) and the else
                            // branch only watches for its port to vanish.
                            int com = mFlagPhoneConnected ? 0 : hasPhoneAvailable();
                            if (com > 0)
                            {
                                mLastValidCom = com;
                                SetStatus(LinkStatus.Connecting);

                                Trace.WriteLine("Found a phone!!");
                                SetStatus(LinkStatus.Executing);
                                // In sync mode the handler gets SyncExecute and the loop keeps
                                // polling. In async mode the thread suspends itself here until it
                                // is resumed.
                                if (_isSync)
                                {
                                    //异步检测方式中下面的片段会导致断开连接不成功
                                    OnStatusChanged(LinkStatus.SyncExecute);
                                }
                                else
                                {
                                    pauseDetect();
                                }

                            // Also set here for sync mode, where SetStatus does not set it on
                            // Executing.
                            mFlagPhoneConnected = true;
                        }
                        else
                        {
                            Trace.WriteLine(" no phone !! ");
                            if ( mFlagPhoneConnected && !IsComExist(mLastValidCom.ToString()) )
                            {
                                mFlagPhoneConnected = false;
                            }
                        }
                       Thread.Sleep(mDetectInterval);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("OccureException!!" + ex.Message);
                        }
                    }
                    while (mIsContinueDetect && mThrDetect == Thread.CurrentThread);
                    // After quitDetect the loop ends and clears the reference, unless a new
                    // beginDetect has already replaced it with its own thread.
                    Interlocked.CompareExchange(ref mThrDetect, null, Thread.CurrentThread);
                }));
                mThrDetect.IsBackground = true;
                mThrDetect.Start();
            }
        }

        /// <summary>
        /// Suspends the detection thread. Any exception, for example when mThrDetect is null, is
        /// swallowed, so the call never throws.
        /// </summary>
        public void pauseDetect()
        {
            try
            {
                mThrDetect.Suspend();
            }
            catch (Exception ex)
            {
            }
        }

        public void continueDetect()
        {
            try
            {
                mThrDetect.Resume();
            }
            catch (Exception ex)
            {
            }
        }

        public void quitDetect()
        {
            // Stops the loop at its next pass; a thread that suspended itself is resumed to end.
            mIsContinueDetect = false;
            continueDetect();
            mThrDetect = null;
        }

        /// <summary>
        /// Ignored while a phone is flagged, and raises OnStatusChanged only when the state differs
        /// from the last one. The Waiting set on every pass therefore raises one event, not one per
        /// poll. On Executing it first sleeps mExecutionDelay ms, set by SetStartDelay. In async
        /// mode it then flags the phone, which blocks all later statuses until the port is gone.
        /// </summary>
        public void SetStatus(LinkStatus status)
        {
            if (this.mFlagPhoneConnected)
                return;
            if (mCurrentStatus != status)
            {
                mCurrentStatus = status;
                if (mExecutionDelay > 0
                    && status == LinkStatus.Executing)
                {
                    Thread.Sleep(mExecutionDelay);
                }
                if (status == LinkStatus.Executing
                    && !_isSync )
                {
                    mFlagPhoneConnected = true;
                }
                OnStatusChanged(status);
            }
        }

        public void SetStartDelay(int delay)
        {
            mExecutionDelay = delay;
        }        

        /// <summary>
        /// mEvent starts unset, so Wait blocks until Resume; being auto-reset, it releases one
        /// waiter per Resume.
        /// </summary>
        public void Wait()
        {
            mEvent.WaitOne();
        }

        public void Resume()
        {
            mEvent.Set();
        }

        public bool isPhoneConnected()
        {
            return mFlagPhoneConnected;
        }
    }
}
