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
        /// Runs until aborted; a CheckAll that throws is tried again on the next pass.
        /// </summary>
        public void TLoop()
        {
            while (true)
            {
                foreach (TriggerType Type in m_TriggerTypes)
                {
                    try
                    {
                        Type.CheckAll();
                    }
                    catch (Exception)
                    {
                        // A failed check is tried again on the next pass.
                    }
                }
                // One minute between passes, counted after all checks finish, so the interval
                // grows with the work.
                Thread.Sleep( new TimeSpan( 0, 1, 0 ) );
            }
        }
    }
}
