using System.IO;
using System.Net.Mail;
using System.Xml;
using System.Xml.Xsl;

namespace CoreComponents
{
    /// <summary>
    /// Renders Data through the XSL file at Template into an HTML mail; host, port and sender come
    /// from the application's config (system.net/mailSettings).
    /// </summary>
    public class ILabMail
    {
        public XmlDocument Data;
        public string Template;

        public void SendMail( string To, string Subject )
        {
            XslCompiledTransform l_xsl = new XslCompiledTransform();
            l_xsl.Load( Template );
            StringWriter l_body = new StringWriter();
            l_xsl.Transform( Data, null, l_body );

            MailMessage l_message = new MailMessage();
            l_message.To.Add( To );
            l_message.Subject = Subject;
            l_message.Body = l_body.ToString();
            l_message.IsBodyHtml = true;
            new SmtpClient().Send( l_message );
        }
    }
}
