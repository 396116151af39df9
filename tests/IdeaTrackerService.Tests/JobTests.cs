/*
 * Integration tests for the reminder jobs. A class fixture starts a SQL server script on a fresh
 * ILabDB.db and an aiosmtpd Maildir server. Each test then seeds rows through Insert and runs
 * TTDate or TTEnv directly, or the whole service under mono-service. Results are read back through
 * Field, Status and Mails. All tests share one database and one Maildir, so every idea gets a
 * title holding a fresh Guid, and mails are matched by that title.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace IdeaTrackerService.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a new ILabDB and the mail server on the ports of the
    /// service's App.config, in the output folder, where the mail template lies too.
    /// </summary>
    public class Servers : IDisposable
    {
        private Process m_sqlServer;
        private Process m_mailServer;

        public Servers()
        {
            // Removing the database file and the Maildir first means each run starts from a new
            // ILabDB.db and no stored mails.
            File.Delete( "ILabDB.db" );
            if( Directory.Exists( "mail" ) )
            {
                Directory.Delete( "mail", true );
            }
            m_sqlServer = JobTests.Start( "/usr/bin/python3", "sqlserver.py ILabDB.db 1433 ILabDB.sql" );
            m_mailServer = JobTests.Start( "/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox mail" );
            WaitForPort( 1433 );
            WaitForPort( 25 );
        }

        /// <summary>
        /// Polls until a TCP connection to the local port succeeds. The first 100 failures are
        /// caught, with a 100 ms pause after each, and the 101st failure propagates, so startup
        /// gives up after about ten seconds.
        /// </summary>
        private static void WaitForPort( int Port )
        {
            for( int l_try = 0; ; l_try++ )
            {
                try
                {
                    new TcpClient( "127.0.0.1", Port ).Close();
                    return;
                }
                catch( SocketException ) when( l_try < 100 )
                {
                    Thread.Sleep( 100 );
                }
            }
        }

        public void Dispose()
        {
            m_sqlServer.Kill();
            m_mailServer.Kill();
        }
    }

    public class JobTests : IClassFixture<Servers>
    {
        /// <summary>
        /// Reads ILabDBConnectionString from the applicationSettings section of the service's
        /// Settings, taking the inner text of its XML value, so tests and service reach the same
        /// database.
        /// </summary>
        private static readonly string s_connectionString = ( (ClientSettingsSection)ConfigurationManager.GetSection( "applicationSettings/IdeaTrackerService.Properties.Settings" ) )
            .Settings.Get( "ILabDBConnectionString" ).Value.ValueXml.InnerText;

        internal static Process Start( string File, string Arguments )
        {
            return Process.Start( new ProcessStartInfo( File, Arguments ) { UseShellExecute = false } );
        }

        private static Guid Insert( string Table, params object[] Values )
        {
            Guid l_id = Guid.NewGuid();
            using( SqlConnection l_conn = new SqlConnection( s_connectionString ) )
            {
                SqlCommand l_cmd = new SqlCommand( "INSERT INTO [" + Table + "] VALUES (@ID"
                    + string.Concat( Values.Select( ( l_value, l_index ) => ", @p" + l_index ) ) + ")", l_conn );
                l_cmd.Parameters.AddWithValue( "@ID", l_id );
                for( int l_index = 0; l_index < Values.Length; l_index++ )
                {
                    l_cmd.Parameters.AddWithValue( "@p" + l_index, Values[ l_index ] );
                }
                l_conn.Open();
                l_cmd.ExecuteNonQuery();
            }
            return l_id;
        }

        private static Guid Idea()
        {
            // The Guid in the title keeps it unique across tests sharing the database, which Mails
            // relies on.
            return Insert( "IL_Idea", "Idee " + Guid.NewGuid(), "Beschreibung", "Publiziert" );
        }

        private static object Field( string Sql, Guid ID )
        {
            using( SqlConnection l_conn = new SqlConnection( s_connectionString ) )
            {
                SqlCommand l_cmd = new SqlCommand( Sql, l_conn );
                l_cmd.Parameters.AddWithValue( "@ID", ID );
                l_conn.Open();
                return l_cmd.ExecuteScalar();
            }
        }

        private static object Status( Guid Idea )
        {
            return Field( "SELECT [Status] FROM [IL_Idea] WHERE [ID] = @ID", Idea );
        }

        /// <summary>
        /// Counts the notifications in the mail server's Maildir whose HTML body shows the idea's title.
        /// </summary>
        private static int Mails( Guid Idea )
        {
            object l_title = Field( "SELECT [Title] FROM [IL_Idea] WHERE [ID] = @ID", Idea );
            // Each Maildir file must carry the To header line. The text after its first blank line
            // is then Base64-decoded as UTF-8 and searched for the title inside h2 tags.
            return Directory.GetFiles( "mail/new" ).Select( File.ReadAllText ).Count( l_mail => l_mail.Contains( "\nTo: notify@ideas.example\n" )
                && Encoding.UTF8.GetString( Convert.FromBase64String( l_mail.Substring( l_mail.IndexOf( "\n\n" ) + 2 ) ) ).Contains( "<h2>" + l_title + "</h2>" ) );
        }

        [Fact]
        public void DateReminders()
        {
            Guid l_passed = Idea();
            Insert( "IL_IdeaTriggerDate", l_passed, DateTime.Now.AddDays( -1 ), false );
            Guid l_ahead = Idea();
            Insert( "IL_IdeaTriggerDate", l_ahead, DateTime.Now.AddDays( 1 ), false );

            TTDate l_date = new TTDate( new SqlConnection( s_connectionString ) );
            // Checking twice shows that a fired reminder is not mailed again, since the count must
            // stay at one.
            l_date.CheckAll();
            l_date.CheckAll();

            // The reminder dated yesterday fires and scores the idea; the one dated tomorrow
            // leaves its status and mailbox untouched.
            Assert.Equal( "Scored", Status( l_passed ) );
            Assert.Equal( 1, Mails( l_passed ) );
            Assert.Equal( "Publiziert", Status( l_ahead ) );
            Assert.Equal( 0, Mails( l_ahead ) );
        }

        [Fact]
        public void EnvironmentReminders()
        {
            // One environment object with value 3.0 drives three reminders. A threshold of exactly
            // 3.0 must fire and 3.5 must not. 1.0 must not fire either, because its Deactivated
            // flag is already set.
            Guid l_envObject = Insert( "IL_EnvObject", 3.0 );
            Guid l_reached = Idea();
            Guid l_reminder = Insert( "IL_IdeaTriggerEnv", l_reached, l_envObject, 3.0, false );
            Guid l_below = Idea();
            Insert( "IL_IdeaTriggerEnv", l_below, l_envObject, 3.5, false );
            Guid l_deactivated = Idea();
            Insert( "IL_IdeaTriggerEnv", l_deactivated, l_envObject, 1.0, true );

            TTEnv l_env = new TTEnv( new SqlConnection( s_connectionString ) );
            l_env.CheckAll();
            l_env.CheckAll();

            Assert.Equal( "Scored", Status( l_reached ) );
            Assert.Equal( 1, Mails( l_reached ) );
            // Firing also sets the reminder's own Deactivated flag.
            Assert.Equal( true, Field( "SELECT [Deactivated] FROM [IL_IdeaTriggerEnv] WHERE [ID] = @ID", l_reminder ) );
            Assert.Equal( "Publiziert", Status( l_below ) );
            Assert.Equal( "Publiziert", Status( l_deactivated ) );
            Assert.Equal( 0, Mails( l_below ) + Mails( l_deactivated ) );
        }

        [Fact]
        public void Service()
        {
            Guid l_idea = Idea();
            Insert( "IL_IdeaTriggerDate", l_idea, DateTime.Now.AddMinutes( -1 ), false );
            // A reminder whose idea is gone fails its mail; the environment reminders are still checked.
            Guid l_orphan = Insert( "IL_IdeaTriggerDate", Guid.NewGuid(), DateTime.Now.AddMinutes( -1 ), false );
            Guid l_envIdea = Idea();
            Insert( "IL_IdeaTriggerEnv", l_envIdea, Insert( "IL_EnvObject", 1.0 ), 1.0, false );
            // The lock file is deleted so that the process id read below is the one this service
            // start writes.
            File.Delete( "service.lock" );

            Process l_service = Start( "mono-service", "--debug -l:service.lock IdeaTrackerService.exe" );
            // Waits up to 300 × 100 ms, about 30 seconds, for the environment reminder's mail to
            // arrive.
            for( int l_wait = 0; l_wait < 300 && Mails( l_envIdea ) == 0; l_wait++ )
            {
                Thread.Sleep( 100 );
            }
            // Sends SIGTERM to the process id stored in the lock file so the service stops through
            // OnStop; the last assertion requires it to exit within ten seconds.
            Start( "kill", "-TERM " + File.ReadAllText( "service.lock" ).Trim() ).WaitForExit();
            // Removes the orphan row so it stays out of the shared database used by the other
            // tests.
            Field( "DELETE FROM [IL_IdeaTriggerDate] WHERE [ID] = @ID", l_orphan );

            Assert.Equal( "Scored", Status( l_idea ) );
            Assert.Equal( 1, Mails( l_idea ) );
            Assert.Equal( 1, Mails( l_envIdea ) );
            Assert.True( l_service.WaitForExit( 10000 ) );
        }
    }
}
