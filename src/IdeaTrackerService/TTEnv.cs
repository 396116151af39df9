/*
 * Polls environment triggers joined to their environment objects and fires each active one whose
 * Weight has reached its Value. CheckAll walks the joined rows on the shared connection m_conn.
 * ExecuteTrigger then uses its own connections to set the idea status, mail a notification through
 * WriteMail and deactivate the trigger last, so a failure before that step makes the next pass
 * repeat it.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using CoreComponents;

namespace IdeaTrackerService
{
    internal class TTEnv : TriggerType
    {
        public TTEnv( SqlConnection Connection )
            : base( Connection )
        {
        }

        /// <summary>
        /// m_conn must be closed on entry; it is closed in finally even when a trigger throws.
        /// </summary>
        public override void CheckAll()
        {
            //SELECT Command
            string l_sql = "SELECT * FROM [IL_IdeaTriggerEnv], [IL_EnvObject]"
                            + " WHERE [IL_IdeaTriggerEnv].[EnvObj_ID] = [IL_EnvObject].[ID]"
                            + " AND [IL_IdeaTriggerEnv].[Deactivated] = 0";

            // Only rows with Deactivated = 0 come back, so the filter happens in SQL. SELECT *
            // over both tables yields two ID columns, and the reader's name lookup returns the
            // first, which belongs to IL_IdeaTriggerEnv because that table is listed first.
            SqlCommand l_cmdSelect = new SqlCommand( l_sql, m_conn );

            m_conn.Open();

            try
            {
                SqlDataReader l_reader = l_cmdSelect.ExecuteReader();

                while( l_reader.Read() )
                {
                    // Fires when Weight is at least Value: 0.5 against 0.5 fires, while 0.4
                    // against 0.5 does not. Both columns must be SQL float for the double casts to
                    // succeed.
                    if( (double)l_reader[ "Weight" ] >= (double)l_reader[ "Value" ] )
                    {
                        // The reader stays open on m_conn during this call, hence the separate
                        // connections in ExecuteTrigger and WriteMail.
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

            // If mailing throws, the deactivation below never runs, and the next pass repeats the
            // status update and the mail.
            WriteMail( TID, IdeaID );

            l_sqlUpdate = "UPDATE IL_IdeaTriggerEnv SET Deactivated = 1 WHERE ID = @ID";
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

                // The idea row is assumed present. Without it the Title lookup throws, and the
                // exception leaves through finally.
                l_reader.Read();
                XmlDocument l_xmlDoc = new XmlDocument();
                l_xmlDoc.CreateXmlDeclaration( "1.0", "iso-8859-1", "yes" );

                XmlNode l_xmlMail = l_xmlDoc.AppendChild( l_xmlDoc.CreateElement( "Mail" ) );

                XmlNode l_node;
                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "Title" ) );

                l_node.InnerText = "Eine Veränderung im Umfeld hat eine Idee wieder reaktiviert:";
                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "IdeaTitle" ) );
                l_node.InnerText = (string)l_reader[ "Title" ];

                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "IdeaDescription" ) );
                l_node.InnerText = (string)l_reader[ "Description" ];

                // Reason stays empty and ref holds fixed text, so mails differ only in their title
                // and idea fields.
                l_node = l_xmlMail.AppendChild( l_xmlDoc.CreateElement( "Reason" ) );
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
