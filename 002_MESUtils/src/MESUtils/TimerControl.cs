/*
 * A user control that shows elapsed time as a TimeSpan string, advanced by a
 * System.Threading.Timer on a pool thread. Elapsed time is ticks counted times Interval, not
 * measured clock time. Start and Stop only arm or disarm the timer, so time accumulates across
 * runs unless ResetWhenStart is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace MESUtils
{
    public partial class TimerControl : UserControl
    {
        TimeSpan mTimeSpan;
        System.Threading.Timer mTimer;
        public bool ResetWhenStart { get; set; } = false;

        public int Interval { get; set; } = 1000;
        
        public TimerControl()
        {
            InitializeComponent();
            mTimeSpan = new TimeSpan();
            mTimer = new System.Threading.Timer(timerCallback, null, Timeout.Infinite, Interval);

            string time = mTimeSpan.ToString();
            Size size = TextRenderer.MeasureText(time, this.Font);
            // Sized to the text of a zero span plus 10 pixels on each side, matching the (10, 10)
            // draw offset in OnPaint.
            this.Width = size.Width + 20;
            this.Height = size.Height + 20;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            using (Brush brush = new SolidBrush(Color.Black))
                e.Graphics.DrawString(mTimeSpan.ToString(), this.Font, brush, new PointF(10, 10));
        }

        public void Start()
        {
            if (ResetWhenStart)
                mTimeSpan = TimeSpan.Zero;

            // A due time of 0 fires at once: with a reset and Interval 1000, the display reads
            // 00:00:01 right after Start.
            mTimer.Change(0, Interval);
        }

        public void Stop()
        {
            mTimer.Change(Timeout.Infinite, Interval);
        }

        void timerCallback(Object state)
        {
            // A TimeSpan tick is 100 ns, so 10000 ticks make 1 ms; Interval 1000 adds 10,000,000
            // ticks, which is one second.
            mTimeSpan = mTimeSpan.Add(new TimeSpan(10000 * Interval));
            // The callback runs on a pool thread, so Refresh is marshalled to the UI thread. Without
            // a handle (not created yet, or the control disposed) Invoke throws and the tick is
            // only counted.
            try
            {
                this.Invoke(new Action(() => { this.Refresh(); }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        public TimeSpan GetTimeSpan()
        {
            return mTimeSpan;
        }
    }
}
