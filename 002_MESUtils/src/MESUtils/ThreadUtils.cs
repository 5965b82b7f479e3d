using System;
using System.Threading;

namespace MESUtils
{
    public class ThreadUtils
    {
        /// <summary>Runs action on a background thread, which does not keep the process alive.</summary>
        public static void AsynExecute(Action action)
        {
            new Thread(new ThreadStart(action)) { IsBackground = true }.Start();
        }
    }
}
