using System.Data.SqlClient;
using System.ServiceProcess;
using IdeaTrackerService.Properties;

namespace IdeaTrackerService
{
    /// <summary>
    /// The Windows service: runs the date and environment reminders on the ILabDB connection of
    /// the settings through ITSManager.
    /// </summary>
    class ITSService : ServiceBase
    {
        private ITSManager m_manager;

        public ITSService()
        {
            ServiceName = "IdeaTrackerService";
        }

        protected override void OnStart( string[] args )
        {
            m_manager = new ITSManager();
            m_manager.TriggerTypes.Add( new TTDate( new SqlConnection( Settings.Default.ILabDBConnectionString ) ) );
            m_manager.TriggerTypes.Add( new TTEnv( new SqlConnection( Settings.Default.ILabDBConnectionString ) ) );
            m_manager.Start();
        }

        protected override void OnStop()
        {
            m_manager.Stop();
        }
    }
}
