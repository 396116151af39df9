/*
 * Runs the trigger checks on a background thread. Callers fill TriggerTypes, then Start hands that
 * list to an ITSThread whose TLoop runs on a new thread, and Stop aborts that thread.
 */
using System.Collections;
using System.Threading;

namespace IdeaTrackerService
{
    class ITSManager
    {
        public ArrayList TriggerTypes;
        private Thread m_itsThread;

        public ITSManager()
        {
            TriggerTypes = new ArrayList();
        }

        public void Start()
        {
            // The worker keeps a reference to this same list object, not a copy.
            ITSThread itsThread = new ITSThread(TriggerTypes);
            m_itsThread = new Thread(new ThreadStart(itsThread.TLoop));
            m_itsThread.Start();
        }

        public void Stop()
        {
            if (m_itsThread != null)
            {
                m_itsThread.Abort();
            }
        }

    }
}
