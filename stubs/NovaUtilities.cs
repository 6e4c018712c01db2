// Stand-in for NovaStar's Nova.SampleFrameWork.Utilities: the wait that SI.MarsProxy calls.
using System;
using System.Threading;

namespace Nova.SampleFrameWork.Utilities
{
    public static class ThreadNewUtils
    {
        /// <summary>
        /// Waits ms milliseconds, in steps of step milliseconds.
        /// </summary>
        public static void Delay(int ms, int step)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Thread.Sleep(step);
            }
        }
    }
}
