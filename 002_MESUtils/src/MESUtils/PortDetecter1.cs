/*
 * A variant of the detector that probes through a PortDetecter2 instance and raises Waiting from a
 * timer instead of on every poll. beginDetect's dueTime delays the first Waiting report. After
 * that the timer raises it every 30 ms until a phone is found, when the timer stops and Connecting
 * and Executing follow. The timer callback runs on a thread-pool thread, so SetStatus is called
 * from both that thread and the detection thread.
 */
using System;
using ComLib;
using System.Threading;
using System.Diagnostics;
namespace MESUtils
{
    public class PortDetecter1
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
        /// Calls changeStatus. It is off until the loop first arms it, and is turned off again when
        /// a phone is found or quitDetect runs.
        /// </summary>
        private System.Threading.Timer mTimer;

        /// <summary>
        /// Probed on each pass for a phone's COM port; a result above zero means a phone was found.
        /// </summary>
        PortDetecter2 mPd2 = new PortDetecter2();

        public Thread mThrDetect = null;
        private bool mIsContinueDetect = false;

        private LinkStatus mCurrentStatus = LinkStatus.None;
        private AutoResetEvent mEvent = new AutoResetEvent(false);

        private bool mFlagPhoneConnected = false;

        private int mLastValidCom = 0;
        protected int mDetectInterval = 30;
        private int mExecutionDelay = 0;
        
        private bool _isSync = false;

        public PortDetecter1()
        {
            // Created with the timer disabled. beginDetect starts it.
            mTimer = new System.Threading.Timer(changeStatus, null, Timeout.Infinite, Timeout.Infinite);
        }

        ~PortDetecter1()
        {
        }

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

        public void beginDetect(int dueTime)
        {
            // Captured by the thread's delegate. true means the next pass must re-arm the timer,
            // as on the first pass and after a phone is found.
            bool isWaiting = true;
            if (mThrDetect != null)
            {
                if(!_isSync)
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
                            if (isWaiting)
                            {
                                // The first Waiting comes after dueTime ms, then one every 30 ms.
                                // This period is fixed and separate from mDetectInterval.
                                mTimer.Change(dueTime, 30);
                                isWaiting = false;
                            }

                            int com = mFlagPhoneConnected ? 0 : mPd2.hasPhoneAvailable();

                            if (com > 0)
                            {
                                mLastValidCom = com;
                                SetStatus(LinkStatus.Connecting);
                                mTimer.Change(Timeout.Infinite, Timeout.Infinite);//定时器关闭
                                // Lets the timer be re-armed the next time the loop runs, for
                                // example after the thread is resumed in async mode.
                                isWaiting = true;
                                Trace.WriteLine("Found a phone!!");
                                SetStatus(LinkStatus.Executing);
                                if (_isSync)
                                {
                                    //异步检测方式中下面的片段会导致断开连接不成功
                                    OnStatusChanged(LinkStatus.SyncExecute);
                                }
                                else
                                {
                                    pauseDetect();
                                }

                                mFlagPhoneConnected = true;
                            }
                            else
                            {
                                Trace.WriteLine(" no phone !! ");
                                if (mFlagPhoneConnected && !IsComExist(mLastValidCom.ToString()))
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
                    // A new beginDetect may already have replaced the reference with its own thread.
                    Interlocked.CompareExchange(ref mThrDetect, null, Thread.CurrentThread);
                }));
                mThrDetect.IsBackground = true;
                mThrDetect.Start();
            }
        }

        /// <summary>
        /// Timer callback. Because SetStatus ignores repeats, only the first tick after a state
        /// change raises Waiting, and none do while a phone is flagged.
        /// </summary>
        public void changeStatus(Object o)
        {
            SetStatus(LinkStatus.Waiting);
        }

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
            mIsContinueDetect = false;
            // Stops further timer ticks before the loop, resumed below if suspended, ends at its
            // next check.
            mTimer.Change(Timeout.Infinite, Timeout.Infinite);
            continueDetect();
            mThrDetect = null;
        }

        /// <summary>
        /// Works like PortDetecter.SetStatus: it is ignored while a phone is flagged, repeats are
        /// suppressed, Executing waits the start delay, and async mode flags the phone.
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
                    && !_isSync)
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
