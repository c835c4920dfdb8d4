namespace LanviTia.Generic.Business.Services
{
    using log4net;
    using System;
    using System.Configuration;
    using System.Net.Configuration;
    using System.Net.Mail;

    /// <summary>
    /// Logs an error and mails it, with errorMessage, to the support address in App.config through
    /// its mailSettings. A failed send is logged only, as this runs inside catch blocks.
    /// </summary>
    public static class ErrorEmail
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ErrorEmail));
        public static string AppName;
        public static string errorMessage;

        public static void SendError(Exception exception)
        {
            log.Error(errorMessage, exception);
            try
            {
                var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                using (var client = new SmtpClient())
                {
                    client.Send(smtp.From, ConfigurationManager.AppSettings["SupportEmail"], AppName + " error", errorMessage + Environment.NewLine + exception);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error e-mail not sent", ex);
            }
        }
    }
}
