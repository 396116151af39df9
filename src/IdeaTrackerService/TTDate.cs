/*
 * Polls the date-trigger table and fires each active trigger whose date has passed. CheckAll reads
 * every row through the shared connection m_conn and calls ExecuteTrigger for each due row.
 * ExecuteTrigger opens its own connections to set the idea's status, send a notification through
 * WriteMail, and finally mark the trigger deactivated. Because deactivation comes last, a failure
 * before it leaves the trigger active, so the next CheckAll call repeats the whole sequence.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using CoreComponents;

namespace IdeaTrackerService
{
    internal class TTDate : TriggerType
    {
        public TTDate( SqlConnection Connection )
            : base( Connection )
        {
        }

        /// <summary>
        /// Opens m_conn itself and closes it in finally, so the connection given to the constructor
        /// must be closed when this runs. An exception from ExecuteTrigger still closes it before
        /// propagating.
        /// </summary>
        public override void CheckAll()
        {
            //SELECT Command
            string l_sql = "SELECT * FROM [IL_IdeaTriggerDate]";

            SqlCommand l_cmdSelect = new SqlCommand( l_sql, m_conn );

            m_conn.Open();

            try
            {
                SqlDataReader l_reader = l_cmdSelect.ExecuteReader();

                while( l_reader.Read() )
                {
                    // Deactivated rows are skipped here rather than in SQL. The check uses local
                    // time: a TriggerDate of 10:00 fires on the first pass after 10:00.
                    if( !(bool)l_reader[ "Deactivated" ] && DateTime.Now > (DateTime)l_reader[ "TriggerDate" ] )
                    {
                        // The reader is still open on m_conn during this call, which is why
                        // ExecuteTrigger and WriteMail open separate connections from the same
                        // connection string.
                        ExecuteTrigger( (Guid)l_reader[ "ID" ], (Guid)l_reader[ "Idea_ID" ] );
                    }
                }
            }
            finally
            {
                m_conn.Close();
            }

        }//end CheckAll

        private void ExecuteTrigger( Guid TID, Guid IdeaID )
        {
            //UPDATE Command
            string l_sqlUpdate = "UPDATE [IL_Idea] "
                                    +"SET [Status] = 'Scored' "
                                    +"WHERE ID = @ID";
            SqlConnection l_connection = new SqlConnection( m_conn.ConnectionString );
            SqlCommand l_cmdUpdate = new SqlCommand( l_sqlUpdate, l_connection );
            l_cmdUpdate.Parameters.Add( "@ID", System.Data.SqlDbType.UniqueIdentifier );
            l_cmdUpdate.Parameters[ "@ID" ].Value = IdeaID;

            l_connection.Open();
            l_cmdUpdate.ExecuteNonQuery();
            l_connection.Close();

            // The status is already set when mailing runs, and the trigger is deactivated only
            // after the mail succeeds. If WriteMail throws, the trigger stays active and fires
            // again on the next pass.
            WriteMail( TID, IdeaID );

            l_sqlUpdate = "UPDATE IL_IdeaTriggerDate SET Deactivated = 1 WHERE ID = @ID";
            l_cmdUpdate = new SqlCommand( l_sqlUpdate, l_connection );
            l_cmdUpdate.Parameters.Add( "@ID", System.Data.SqlDbType.UniqueIdentifier );
            l_cmdUpdate.Parameters[ "@ID" ].Value = TID;

            l_connection.Open();
            l_cmdUpdate.ExecuteNonQuery();
            l_connection.Close();
        }

        private void WriteMail( Guid TID, Guid IdeaID )
        {
            //SELECT Command
            string l_sqlQuery = "SELECT * FROM [IL_Idea] WHERE [ID] = @ID";
            SqlConnection l_connection = new SqlConnection( m_conn.ConnectionString );
            SqlCommand l_cmdQuery = new SqlCommand( l_sqlQuery, l_connection );
            l_cmdQuery.Parameters.Add( "@ID", System.Data.SqlDbType.UniqueIdentifier );
            l_cmdQuery.Parameters[ "@ID" ].Value = IdeaID;

            l_connection.Open();
            try
            {
                SqlDataReader l_reader = l_cmdQuery.ExecuteReader();

                // Expects the idea row to exist. With no matching row the Title lookup below
                // throws, and the exception propagates out of ExecuteTrigger before deactivation.
                l_reader.Read();
                XmlDocument l_xmlDoc = new XmlDocument();
                l_xmlDoc.CreateXmlDeclaration( "1.0", "iso-8859-1", "yes" );

                XmlNode l_xmlMail = l_xmlDoc.AppendChild( l_xmlDoc.CreateElement( "Mail" ) );

                XmlNode l_node;
                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "Title" ) );

                l_node.InnerText = "Das definierte Zeitkriterium wurde überschritten.";
                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "IdeaTitle" ) );
                l_node.InnerText = (string)l_reader[ "Title" ];

                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "IdeaDescription" ) );
                l_node.InnerText = (string)l_reader[ "Description" ];

                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "Reason" ) );
                // Reason is left empty and ref gets the same text for every trigger.
                l_node.InnerText = "";

                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "ref" ) );
                l_node.InnerText = "Go To Idea";

                ILabMail l_mail = new ILabMail();
                l_mail.Data = l_xmlDoc;
                l_mail.Template = "C:/Inetpub/wwwroot/ILab2/App_Data/TriggerNotificationMail.xsl";
                l_mail.SendMail( "notify@ideas.example", "Idee könnte wieder akutell sein" );
            }
            finally
            {
                l_connection.Close();
            }
        }
    }
}
