using System;
using System.Threading;
using System.Collections;

namespace IdeaTrackerService
{
    class ITSThread
    {
        ArrayList m_TriggerTypes;

        public ITSThread(ArrayList TriggerTypes)
        {
            m_TriggerTypes = TriggerTypes;
        }

        /// <summary>
        /// Runs until aborted; an exception from any CheckAll ends the thread and all later checks.
        /// </summary>
        public void TLoop()
        {
            while (true)
            {
                foreach (TriggerType Type in m_TriggerTypes)
                {
                    Type.CheckAll();
                }
                // One minute between passes, counted after all checks finish, so the interval
                // grows with the work.
                Thread.Sleep( new TimeSpan( 0, 1, 0 ) );
            }
        }
    }
}
