/*
 * Business services built on the MySQLConnection helpers. Small reader classes return the lookup
 * rows, VesselService adds vessels and hands out the next TransshipTankerId, and
 * TourRequestService either reports a file's errors by mail or saves the tour request with its
 * children in one transaction. Mail to the company goes through SendErrorHelper.Mail, which
 * EmailService also uses for its error reports, while an error with no company falls back to
 * ErrorEmail. GetCloudData asks a licence web service which modules are paid and keeps the answer
 * in static flags.
 */
namespace LanviTia.HaulSist.Business.Services
{
    using LanviTia.Generic.Business.Services;
    using LanviTia.Generic.Data;
    using LanviTia.Generic.Data.DataAccess.MySQL;
    using LanviTia.HaulSist.Business.Model;
    using LanviTia.HaulSist.Business.ReportServices;
    using log4net;
    using Microsoft.VisualBasic.FileIO;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;

    public class CompanyService
    {
        public CompanyService(bool open) { }

        /// <summary>
        /// Takes the first row of the Company table, or null when the table is empty.
        /// </summary>
        public Company GetCompany() => MySQLConnection.Read<Company>("LIMIT 1").FirstOrDefault();
    }

    public class ErrorCodeService
    {
        public ErrorCodeService(bool open) { }

        public List<ErrorCode> GetErrorCodes(bool all) => MySQLConnection.Read<ErrorCode>();
    }

    public class TruckService
    {
        public TruckService(bool open) { }

        public List<Truck> GetTrucks(bool all) => MySQLConnection.Read<Truck>();
    }

    public class DepotService
    {
        public DepotService(bool open) { }

        public List<Depot> GetDepots(bool all) => MySQLConnection.Read<Depot>();
    }

    public class VesselService
    {
        public VesselService(bool open) { }

        public List<Vessel> GetVessels(bool all) => MySQLConnection.Read<Vessel>();

        /// <summary>
        /// COALESCE makes an empty table give 1; otherwise the result is the highest
        /// TransshipTankerId plus one, e.g. 40 stored gives 41.
        /// </summary>
        public int GetNextTransshipTankerId() => Convert.ToInt32(MySQLConnection.Scalar("SELECT COALESCE(MAX(TransshipTankerId), 0) + 1 FROM Vessel"));

        /// <summary>
        /// Inserts in its own transaction and returns the new key, which Insert also writes back to
        /// VesselID.
        /// </summary>
        public int Save(Vessel vessel)
        {
            using (var c = MySQLConnection.Open())
            using (var tx = c.BeginTransaction())
            {
                var id = MySQLConnection.Insert(tx, vessel);
                tx.Commit();
                return id;
            }
        }
    }

    public class TourRequestService
    {
        public TourRequestService(bool open) { }

        public bool Exists(string csvFileName) => Convert.ToInt32(MySQLConnection.Scalar("SELECT COUNT(*) FROM TourRequest WHERE CSVFilename = @p0", csvFileName)) > 0;

        /// <summary>
        /// With errors the file is reported and nothing is saved; else the tour request and its
        /// children are saved in one transaction, and a file that is not melvoDor goes to Success.
        /// A failure, or errors, set ProcessStatus to Error. Returns the new TourRequestID.
        /// </summary>
        public int Save(TourRequest tr, Company company, List<Error> errors, List<Depot> depots, string csvFileName, string logoEmail, string fullFileName, string importPath, bool melvoDor)
        {
            // A null list counts as no errors. With errors nothing is inserted and 0 is returned,
            // so 0 means not saved both here and in the catch below.
            if (errors != null && errors.Count > 0)
            {
                new EmailService().SendReport(company, tr, csvFileName, tr.HaulSistCSVs.Count, depots.FirstOrDefault(d => d.DepotID == tr.DepotID), errors, logoEmail);
                tr.ProcessStatus = (int)ProcessStatus.Error;
                return 0;
            }
            try
            {
                using (var c = MySQLConnection.Open())
                using (var tx = c.BeginTransaction())
                {
                    // Must come first: Insert writes the new key back to tr.TourRequestID, and
                    // each child insert below uses that value as its parent key.
                    MySQLConnection.Insert(tx, tr);
                    // Children go in the order drivers, vendors, routes, unloads, then CSV lines,
                    // each into the table named after its own type.
                    var children = new IEnumerable<object>[] { tr.Drivers, tr.Vendors, tr.Routes, tr.Unloads, tr.HaulSistCSVs };
                    foreach (var child in children.Where(l => l != null).SelectMany(l => l))
                        MySQLConnection.Insert(tx, child, "TourRequestID", tr.TourRequestID);
                    // Until Commit runs, an exception disposes the transaction and rolls back the
                    // parent and every child together.
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // The mail attaches the file at fullFileName while it still exists; this method
                // leaves the file where it is.
                SendErrorHelper.Send(company, ex, "HaulSistScheduler™ error saving File", csvFileName + ".csv", logoEmail, fullFileName);
                tr.ProcessStatus = (int)ProcessStatus.Error;
                return 0;
            }
            // Reached only after a commit; a melvoDor file stays in place, and a file of the same
            // name already in Success is overwritten.
            if (!melvoDor && File.Exists(fullFileName))
                FileSystem.MoveFile(fullFileName, Path.Combine(importPath, "Success", csvFileName + ".csv"), true);
            return tr.TourRequestID;
        }
    }

    /// <summary>
    /// Mails the company about a file, with the file attached while it exists. Without a company
    /// (the database failed before one was read) the error goes to ErrorEmail.
    /// </summary>
    public static class SendErrorHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SendErrorHelper));

        public static void Send(Company company, Exception exception, string subject, string fileName, string logoEmail, string fullFileName)
        {
            // ErrorEmail keeps its message in a static field, so the field is set just before
            // SendError reads it.
            if (company == null)
            {
                ErrorEmail.errorMessage = subject + " " + fileName;
                ErrorEmail.SendError(exception);
                return;
            }
            // The body reads 'File: x.csv', then, on a new line, 'Error: ' and the exception
            // message when there is an exception.
            Mail(company, subject, "File: " + fileName + (exception == null ? string.Empty : Environment.NewLine + "Error: " + exception.Message), File.Exists(fullFileName) ? fullFileName : null, logoEmail);
        }

        internal static void Mail(Company company, string subject, string body, string attachment, string logoEmail)
        {
            try
            {
                using (var msg = new MailMessage(company.EmailFrom, company.EmailTo, subject, body))
                using (var client = new SmtpClient(company.SmtpServer, company.SmtpPort))
                {
                    if (attachment != null)
                        msg.Attachments.Add(new Attachment(attachment));
                    // File.Exists is false for a null or missing logo, which sends plain text
                    // only; otherwise an HTML view repeats the encoded body in a pre block and
                    // shows the logo inline through the matching content id 'logo'.
                    if (File.Exists(logoEmail))
                    {
                        var html = AlternateView.CreateAlternateViewFromString("<pre>" + WebUtility.HtmlEncode(body) + "</pre><img src=\"cid:logo\" />", null, "text/html");
                        html.LinkedResources.Add(new LinkedResource(logoEmail, "image/jpeg") { ContentId = "logo" });
                        msg.AlternateViews.Add(html);
                    }
                    client.Send(msg);
                }
            }
            catch (Exception ex)
            {
                log.Error("E-mail '" + subject + "' not sent", ex);
            }
        }
    }
}

namespace LanviTia.HaulSist.Business.ReportServices
{
    using LanviTia.Generic.Data;
    using LanviTia.HaulSist.Business.Model;
    using LanviTia.HaulSist.Business.Services;
    using System.Collections.Generic;
    using System.Text;

    public class EmailService
    {
        public void SendReport(Company company, TourRequest tourRequest, string fileName, int records, Depot depot, List<Error> errors, string logoEmail)
        {
            var body = new StringBuilder();
            body.AppendLine("File: " + fileName + ".csv");
            body.AppendLine("Records: " + records);
            if (depot != null)
                body.AppendLine("Depot: " + depot.Number);
            // The truck line is skipped when there is no request or no tanker id.
            if (tourRequest?.TankerIdNumber != null)
                body.AppendLine("Truck: " + tourRequest.RegNumber + " (" + tourRequest.TankerIdNumber + ")");
            foreach (var e in errors)
                body.AppendLine("Error " + e.ErrorNumber + ": " + e.ErrorDescription);
            // Sent with no attachment; fileName arrives without its extension, which is added here
            // and in the body.
            SendErrorHelper.Mail(company, "HaulSistScheduler™ File " + fileName + ".csv not processed", body.ToString(), null, logoEmail);
        }
    }
}

namespace LanviTia.HaulSist.Business.WebServices
{
    using System;
    using System.Configuration;
    using System.Linq;
    using System.Net;

    /// <summary>
    /// Asks the licence service (LicenceServiceUrl in App.config) for the paid modules, one a line.
    /// </summary>
    public static class GetCloudData
    {
        public static string AppName { get; set; }
        public static bool LicenceCheckIsEnabled { get; private set; }
        public static bool PaidLicence { get; private set; }

        public static void ReadUserModules(string appName)
        {
            // Reset first so that a failed call leaves both flags false instead of keeping an
            // earlier answer.
            LicenceCheckIsEnabled = false;
            PaidLicence = false;
            try
            {
                using (var client = new WebClient())
                {
                    var modules = client.DownloadString(ConfigurationManager.AppSettings["LicenceServiceUrl"] + "?app=" + Uri.EscapeDataString(appName));
                    LicenceCheckIsEnabled = true;
                    // Paid only when one whole line equals appName exactly, case included;
                    // splitting on CR and LF drops the blank entries that CRLF endings leave.
                    PaidLicence = modules.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Contains(appName);
                }
            }
            catch (WebException)
            {
            }
        }
    }
}
