/*
 * Base for polled trigger kinds. Each subclass keeps the connection passed in at construction and
 * implements CheckAll.
 */
using System.Data.SqlClient;
using CoreComponents;

namespace IdeaTrackerService
{
    abstract internal class TriggerType
    {
        protected SqlConnection m_conn;

        public TriggerType( SqlConnection Connection )
        {
            m_conn = Connection;
        }

        public abstract void CheckAll();
    }
}
