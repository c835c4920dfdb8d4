/*
 * Imports CSV files of pickup and unload records from an import folder and turns each file into a
 * TourRequest saved through TourRequestService, running as a hidden, single-instance console job.
 * Main checks the connection, the licence and the company's verified settings, prepares the import
 * folder and its subfolders, purges old history, and loads the error code, truck, vessel and depot
 * lists once for all files. For each CSV, readFileImport parses rows into the static
 * haulSistCSVList, and processCSVFile then validates running totals, numbers the loads and builds
 * vendors, routes and unloads from that list. Static fields carry the current file's name, path
 * and melvoDor flag between these methods, so they run in that order for one file at a time. Files
 * that fail are reported by email and moved to the Failed subfolder.
 */
namespace LanviTia.HaulSist.Scheduler
{
    using log4net;
    using Microsoft.VisualBasic.FileIO;
    using LanviTia.Generic.Business.Services;
    using LanviTia.Generic.Data;
    using LanviTia.Generic.Data.DataAccess;
    using LanviTia.Generic.Data.DataAccess.MsSQL;
    using LanviTia.Generic.Data.DataAccess.MySQL;
    using LanviTia.HaulSist.Business.Model;
    using LanviTia.HaulSist.Business.ReportServices;
    using LanviTia.HaulSist.Business.Services;
    using LanviTia.HaulSist.Business.WebServices;
    using LanviTia.HaulSist.Scheduler.Properties;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal class Processor
    {
        private const string AppName = "HaulSistScheduler";
        private const string ProductName = "HaulSist";
        /// <summary>
        /// When true, ValidUserCheck returns true at once, without reading the user modules.
        /// </summary>
        private static bool ignoreLicenceCheck = false;
        /// <summary>
        /// Holds the rows of the file currently being processed. readFileImport replaces it,
        /// processCSVFile reads it, and Main nulls it before each file so no rows carry over.
        /// </summary>
        private static List<HaulSistCSV> haulSistCSVList;
        /// <summary>
        /// Set by processCSVFile when any row has a two-digit route. It is passed to
        /// TourRequestService.Save and decides whether the annotated copy is written and the file
        /// moved to Success.
        /// </summary>
        private static bool melvoDor = false;
        /// <summary>
        /// Path of the logo image that is passed with every report email. Main resolves it again
        /// through a fallback chain before any file is read.
        /// </summary>
        private static string logoEmail = Settings.Default.LogoEmail;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced while the process runs. A
        /// second instance that finds it already owned exits.
        /// </summary>
        private static Mutex mutex;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Reports whether the machine has a network connection. Main and processCSVFile both call
        /// it and stop without processing when it returns false.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int flags, int reserved);

        /// <summary>
        /// File name without extension of the CSV being processed, set by readFileImport. It keys
        /// the duplicate check and names the Success, Failed and melvodor copies.
        /// </summary>
        public static string CSVFileName { get; set; }

        /// <summary>
        /// Full path of the current CSV, set by Main before readFileImport. Every failure path uses
        /// it to move the source file to Failed.
        /// </summary>
        private static string processedFullFileName { get; set; }
        /// <summary>
        /// Root import folder chosen by Main: either the company's ImportFileLocate or the default
        /// folder under common application data.
        /// </summary>
        private static string defaultImportPath { get; set; }

        [STAThread]
        private static void Main(string[] args)
        {
            ErrorEmail.AppName = AppName;
            // Hides the console so the job runs without a visible window.
            ShowWindow(GetConsoleWindow(), SW_HIDE);
            log4net.Config.XmlConfigurator.Configure();
            Company _c;
            // Without a connection the run ends after logging, before the licence check, so no
            // file is touched.
            if (InternetGetConnectedState(out _, 0))
            {
                if (ValidUserCheck())
                {
                    bool createdNew;
                    // Requests initial ownership of a mutex named after the application.
                    // createdNew is false when another running instance already owns it, and then
                    // this instance beeps and exits.
                    mutex = new Mutex(true, AppName, out createdNew);
                    if (!createdNew)
                    {
                        SystemSounds.Beep.Play();
                        return;
                    }
                    // The application names are set only after the licence and single-instance
                    // checks pass.
                    MySQLConnection.AppName = ProductName;
                    MsSQLConnection.AppName = ProductName;
                    ErrorEmail.AppName = AppName;
                    GetCloudData.AppName = AppName;
                }
                else
                    return;
            }
            else
            {
                log.Info("No Internet connection - CSV files cannot be processed.");
                return;
            }
            processedFullFileName = string.Empty;
            _c = null;
            try
            {
                CustomConnectionFactory.ServerName = Settings.Default.ServerName;
                var companyService = new CompanyService(true);
                _c = companyService.GetCompany();

                // A null company ends the run silently. Unverified SMTP or web service settings
                // end it with a log entry.
                if (_c == null)
                    return;

                if (!_c.EmailVerified)
                {
                    log.Info("SMTP information not verified - CSV files cannot be processed.");
                    return;
                }
                if (!_c.WebAddressVerified)
                {
                    log.Info("Web Service address not verified - CSV files cannot be processed.");
                    return;
                }
                
                defaultImportPath = string.Empty;
                // An empty ImportFileLocate falls back to the HaulSist\Import folder under common
                // application data. Either way, the root and its Success, Failed, Log and melvodor
                // subfolders are created if absent before any file is read.
                if (string.IsNullOrEmpty(_c.ImportFileLocate))
                {
                    defaultImportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, "Import");
                    createDirectoriesForImport(defaultImportPath);
                }
                else
                {
                    createDirectoriesForImport(_c.ImportFileLocate);
                    defaultImportPath = _c.ImportFileLocate;
                }

                // The logo path is tried in order: the configured setting, the shared HaulSist
                // Images folder, then Images next to the executable. The last candidate is kept
                // even if it does not exist.
                logoEmail = Settings.Default.LogoEmail;
                if (!File.Exists(logoEmail))
                {
                    logoEmail = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HaulSist\Images\LogoEmail.jpg");
                    if (!File.Exists(logoEmail))
                    {
                        string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        logoEmail = Path.Combine(path, @"Images\LogoEmail.jpg");
                    }
                }

                // DeleteHistoryDays selects how long Success and Failed keep files: 0 gives 30
                // days, 1 gives 14, 2 gives 7, and any other value gives 30. The value is passed
                // negated as a day offset for the cutoff.
                switch (_c.DeleteHistoryDays)
                {
                    case 0:
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Success"), -30);
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Failed"), -30);
                        break;
                    case 1:
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Success"), -14);
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Failed"), -14);
                        break;
                    case 2:
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Success"), -7);
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Failed"), -7);
                        break;
                    default:
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Success"), -30);
                        deleteExpiredFiles(Path.Combine(defaultImportPath, "Failed"), -30);
                        break;
                }

                // These lookup lists are loaded once and shared by all files in this run.
                // processCSVFile may append new vessels to _v, so later files see them.
                var errorCodeService = new ErrorCodeService(true);
                var _ec = errorCodeService.GetErrorCodes(false).ToList();
                var truckService = new TruckService(true);
                var _t = truckService.GetTrucks(false).ToList();
                var vesselService = new VesselService(true);
                var _v = vesselService.GetVessels(false).ToList();
                var depotService = new DepotService(true);
                var _d = depotService.GetDepots(false).ToList();

                // Only *.csv files directly in the import root are picked up; the subfolders are
                // not searched.
                foreach (var f in Directory.GetFiles(Path.GetFullPath(defaultImportPath), "*.csv"))
                {
                    // Clears the previous file's rows before reading. processedFullFileName is set
                    // first so that a read failure can move this file.
                    haulSistCSVList = null;
                    processedFullFileName = f;
                    // False means the file was empty or unreadable and has already been reported
                    // and moved by readFileImport.
                    if (readFileImport(Path.GetFullPath(f), 1, true, _c))
                    {
                        // A file whose name (without extension) already has a saved tour request
                        // is not processed again. It is reported and moved to Failed, overwriting
                        // any file of that name there.
                        if (!new TourRequestService(true).Exists(CSVFileName))
                        {
                            processCSVFile(_c, _t, _v, _d, _ec);
                        }
                        else
                        {
                            SendErrorHelper.Send(_c, null, "HaulSistScheduler™ has already processed File", CSVFileName + ".csv", logoEmail, processedFullFileName);
                            if (File.Exists(processedFullFileName))
                            {
                                FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                            }
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException dnfe)
            {
                // The message names the import root. Only an error email is sent and no file is
                // moved.
                ErrorEmail.errorMessage = string.Format("Directory Not Found - {0}" + Environment.NewLine, defaultImportPath);
                ErrorEmail.SendError(dnfe);
            }
            catch (NotImplementedException)
            {
            }
            catch (Exception ex)
            {
                // readFileImport throws NotImplementedException after reporting an unexpected read
                // error, and the empty catch above then ends the run silently. Any other exception
                // is emailed and the current file is moved to Failed. Either way the loop stops
                // and the remaining files wait for the next run. _c is null and CSVFileName unset
                // when the failure comes before the company or the first file is read.
                SendErrorHelper.Send(_c, ex, "HaulSistScheduler™ error processing File", CSVFileName + ".csv", logoEmail, processedFullFileName);
                if (File.Exists(processedFullFileName))
                {
                    FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                }
            }
        }

        /// <summary>
        /// Parses one CSV into haulSistCSVList. The first line is the header with dots removed, and
        /// each later line becomes a HaulSistCSV built from the header columns, the split values
        /// and its line number. Returns true only when at least one data row was read. An empty or
        /// header-only file is reported with error -10 and moved to Failed. A
        /// NotImplementedException is reported the same way using its first message line. Any other
        /// exception is emailed, the file is moved, and a NotImplementedException is thrown to
        /// Main.
        /// </summary>
        private static bool readFileImport(string fullFileName, int fileCount, bool silentImport, Company _c)
        {
            // Set before reading so that every report and move below, and Main's catch, use this
            // file's name.
            CSVFileName = Path.GetFileNameWithoutExtension(fullFileName);
            string[] _cols = null;
            bool retVal = false;
            try
            {
                using (StreamReader sr = new StreamReader(File.OpenRead(fullFileName)))
                {
                    // lineNo counts every line read, header included, so the first data row gets
                    // 1.
                    short lineNo = 0;
                    haulSistCSVList = new List<HaulSistCSV>();
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        string[] values = null;
                        if (lineNo == 0)
                        {
                            _cols = line.Replace(".", "").Split(',');
                        }
                        else
                        {
                            // Values are split on plain commas; double quotes are stripped only
                            // from the first value.
                            values = line.Split(',');
                            values[0] = values[0].Replace("\"", string.Empty);
                            haulSistCSVList.Add(new HaulSistCSV(fullFileName, _cols, values, lineNo));
                        }
                        lineNo++;
                    }
                }
                if (haulSistCSVList.Count != 0)
                {
                    retVal = true;
                }
                else
                {
                    var emailService = new EmailService();
                    var errors = new List<Error>();
                    errors.Add(new Error { ErrorNumber = -10, ErrorDescription = string.Format("Error processing File '{0}'. The file does not contain any records.", processedFullFileName), ErrorType = ErrorTypes.General });
                    emailService.SendReport(_c, null, CSVFileName, 0, null, errors, logoEmail);
                    if (File.Exists(processedFullFileName))
                    {
                        FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                    }
                }
            }
            catch (NotImplementedException nie)
            {
                retVal = false;
                var emailService = new EmailService();
                var errors = new List<Error>();
                // Keeps only the first line of the exception text and removes the type prefix, so
                // the report shows just the message.
                string err = Convert.ToString(nie).Split('\n')[0].Replace("System.NotImplementedException:", "").Trim();
                errors.Add(new Error { ErrorNumber = -10, ErrorDescription = err, ErrorType = ErrorTypes.General });
                emailService.SendReport(_c, null, CSVFileName, 0, null, errors, logoEmail);
                if (File.Exists(processedFullFileName))
                {
                    FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                ErrorEmail.errorMessage = string.Format(
                    "Error processing File: {0}" + Environment.NewLine +
                    "Error: {1} " + Environment.NewLine, fullFileName, ex.ToString());
                ErrorEmail.SendError(ex);
                if (File.Exists(processedFullFileName))
                {
                    FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                }
                // Main's empty NotImplementedException catch receives this, so the run stops after
                // this file without a second email.
                throw new NotImplementedException();
            }
            return retVal;
        }

        /// <summary>
        /// Reads this application's user modules and returns PaidLicence alone. The log message
        /// depends on which flag is false: an unavailable licence check is logged first, an unpaid
        /// licence otherwise.
        /// </summary>
        private static bool ValidUserCheck()
        {
            if (ignoreLicenceCheck)
                return true;

            GetCloudData.ReadUserModules(AppName);
            if (GetCloudData.LicenceCheckIsEnabled == false)
            {
                log.Info("Server is temporarily unavailable - Please try again later");
            }
            else if (GetCloudData.PaidLicence == false)
            {
                log.Info("Please contact sales on 01632 960000 to register your application.");
            }
            return GetCloudData.PaidLicence;
        }

        /// <summary>
        /// Turns the rows in haulSistCSVList into one TourRequest and saves it. Rows are sorted by
        /// time, checked for running totals, then numbered into loads. Positive-volume rows become
        /// vendors, negative-volume rows become unloads, and the first row of each load becomes a
        /// route. Unknown trucks, vessels and error codes are collected in err and passed to Save,
        /// while a total mismatch or an unknown depot stops processing and moves the file to
        /// Failed. The method relies on readFileImport having filled the list with at least one
        /// row.
        /// </summary>
        private static void processCSVFile(Company _c, List<Truck> _t, List<Vessel> _v, List<Depot> _d, List<ErrorCode> _ec)
        {
            if (InternetGetConnectedState(out _, 0))
            {
                TourRequest tr;
                // Sorting by RealDateTime fixes the order used by the checks, the load numbering
                // and the first-row header values; minDate and maxDate span the whole file.
                List<HaulSistCSV> shCSVList = haulSistCSVList.OrderBy(o => o.RealDateTime).ToList();
                DateTime minDate = shCSVList[0].RealDateTime;
                DateTime maxDate = shCSVList[shCSVList.Count - 1].RealDateTime;
                List<Error> err = null;

                // count is the 1-based position of the row being checked, while tot and tripnr
                // hold the previous row's Total and Trip_nr.
                short count = 1;
                int tripnr = 0;
                decimal tot = decimal.Zero;
                bool bexit = false;
                // melvoDor is static and shared across files, so it is reset for each file before
                // the scan.
                melvoDor = false;
                foreach (var rec in shCSVList)
                {
                    // A route number of two digits (10 to 99) anywhere in the file switches on
                    // melvoDor handling. This allows unknown vessels to be created and makes the
                    // job write the annotated copy into the melvodor folder.
                    if (!melvoDor && rec.Route > 9 && rec.Route < 100)
                    {
                        melvoDor = true;
                    }
                    // When the trip number changes, the previous trip must have ended with a Total
                    // of zero. Example: totals 100, 250, 0 on trip 5 followed by a trip 6 row
                    // pass, but 100, 250 on trip 5 followed by a trip 6 row stop here.
                    if (count > 1 && tripnr != rec.Trip_nr)
                    {
                        if (tot != Decimal.Zero)
                        {
                            bexit = true;
                            break;
                        }
                    }

                    // A pickup may not lower the running total: after 250, a pickup row with Total
                    // 200 fails. Rows with zero or negative volume are not checked here.
                    if (rec.Volume > Decimal.Zero && rec.Total < tot)
                    {
                        bexit = true;
                        break;
                    }

                    // The last row of the file must carry a Total of zero.
                    if (shCSVList.Count == count)
                    {
                        if (rec.Total != Decimal.Zero)
                        {
                            bexit = true;
                            break;
                        }
                    }

                    tot = rec.Total;
                    tripnr = rec.Trip_nr;
                    count++;
                }
                if (bexit)
                {
                    // tripnr is from the last row that passed. count is the failing row's position
                    // in the sorted list, not its line in the file.
                    SendErrorHelper.Send(_c, null, "HaulSistScheduler™  Missing Total For Trip_nr '" + tripnr.ToString() + "' Error, Line No " + count.ToString() + " , not processed File", CSVFileName + ".csv", logoEmail, processedFullFileName);
                    if (File.Exists(processedFullFileName))
                    {
                        FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                    }
                    return;
                }

                tr = new TourRequest();
                // Header fields come from the earliest row. The registration has its spaces
                // removed and is then matched case-sensitively against the truck list.
                tr.HaulierNumber = shCSVList[0].DepotNumber.ToString();
                tr.QualfHaulier = "001";
                tr.OrganisationNumber = "0003";
                tr.QualfOrganisation = "001";
                tr.BillingDate = shCSVList[0].RealDateTime.Date;
                tr.RegNumber = shCSVList[0].RegNumber.Replace(" ", "");

                var _t_checked = _t.Where(t => t.RegNumber.Equals(tr.RegNumber, StringComparison.Ordinal)).FirstOrDefault();

                if (_t_checked != null)
                {
                    tr.TankerIdNumber = _t_checked.TankerIdNumber.ToString();
                }
                else
                {
                    // An unknown truck does not stop processing: error -1 is collected and the
                    // request is saved without a tanker id.
                    if (err == null)
                    {
                        err = new List<Error>();
                    }
                    err.Add(new Error { ErrorNumber = -1, ErrorDescription = "Truck registration number " + shCSVList[0].RegNumber + " unknown", ErrorType = ErrorTypes.General });
                }

                tr.CSVFilename = CSVFileName;

                // An unknown depot is the only lookup failure here that stops the file. It is
                // reported and moved to Failed without saving.
                var _depot = _d.Where(dep => dep.Number == shCSVList[0].DepotNumber).FirstOrDefault();

                if (_depot != null)
                {
                    tr.DepotID = _depot.DepotID;
                }
                else
                {
                    SendErrorHelper.Send(_c, null, "HaulSistScheduler™  Depot Number '" + shCSVList[0].DepotNumber.ToString() + "' Error, not processed File", CSVFileName + ".csv", logoEmail, processedFullFileName);
                    if (File.Exists(processedFullFileName))
                    {
                        FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                    }
                    return;
                }

                short cnt = 1;
                List<HaulSistCSV> loadStarts = new List<HaulSistCSV>();
                bool isEmpty = false;
                foreach (HaulSistCSV rec in shCSVList)
                {
                    // A load starts at the earliest record, or at the record right after a
                    // load-type unload. Each load's first record goes into loadStarts and later
                    // becomes a Route and the LoadStartDate for vendors and unloads.
                    if (loadStarts.Count == 0 | isEmpty)
                    {
                        // loadStarts holds the row objects themselves, so the LoadNumber assigned
                        // just below is what the later vendor, unload and route lookups match on.
                        loadStarts.Add(rec);
                        isEmpty = false;
                    }
                    // A negative-volume row of the Load transaction type closes its load: it keeps
                    // the current number, cnt moves on, and the next row starts a new load.
                    // Example: pickup, pickup, Load unload, pickup gives load numbers 1, 1, 1, 2,
                    // with the first and fourth rows in loadStarts.
                    if (rec.Volume < 0 && rec.TransActionType == (short)TransactionTypes.Load)
                    {
                        rec.LoadNumber = cnt++;
                        isEmpty = true;
                    }
                    else
                        rec.LoadNumber = cnt;
                }

                var cip = new Cip();
                cip.CipFinishDate = maxDate;
                cip.CipLitres = 0;
                cip.CipStartDate = minDate;
                cip.MaximumTemp = shCSVList[0].LastCIPMaxTemp;
                cip.CIPSiteNumber = 0;

                // A single driver is taken from the earliest row and is logged in and out at the
                // first and last row times.
                var driver = new Driver();
                driver.DrDriverId = shCSVList[0].Driver_nr;
                driver.DrDriverName = shCSVList[0].DriverName;
                driver.QuaIfDriver = "002";
                driver.DrLoginDateTime = minDate;
                driver.DrLogoutDateTime = maxDate;

                tr.Drivers = new List<Driver>();
                tr.Drivers.Add(driver);

                // Rows with zero volume are neither vendors nor unloads, but they can still start
                // a load and stay in HaulSistCSVs.
                var vendors = shCSVList.Where(vs => vs.Volume > Decimal.Zero).OrderBy(ob => ob.RealDateTime).ToList();
                if (vendors.Count > 0)
                {
                    tr.Vendors = new List<Vendor>();
                    foreach (var vendor in vendors)
                    {
                        Vendor v = new Vendor();
                        v.LoadNumber = vendor.LoadNumber;
                        // Each load number has exactly one entry in loadStarts, so this gives the
                        // start time of the load this pickup belongs to.
                        v.LoadStartDate = loadStarts.Where(l => l.LoadNumber == v.LoadNumber).FirstOrDefault().RealDateTime;
                        v.PickupDateTime = vendor.RealDateTime;
                        v.VendorNumber = vendor.Number;
                        v.CollectedLitres = vendor.Volume;
                        v.MeanTemp = vendor.AV_temp;
                        v.ProductNo = vendor.MilkType.ToString();
                        v.QualfProduct = "001";
                        v.Compartment = "1";
                        v.SampleNo = vendor.Sample_Nr;
                        // The spare error is looked up only when Error3 is empty and SpareError is
                        // not. A case-insensitive match sets PickupFlags to the code's number; no
                        // match adds error -4 with -1; every other case also leaves -1.
                        if (!string.IsNullOrEmpty(string.IsNullOrEmpty(vendor.Error3) ? vendor.SpareError : string.Empty))
                        {
                            var errorCode = _ec.Where(e => e.ErrorCodeDescription.Equals(vendor.SpareError, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (errorCode != null)
                            {
                                v.PickupFlags = Convert.ToInt16(errorCode.ErrorNumber);
                            }
                            else
                            {
                                if (err == null)
                                {
                                    err = new List<Error>();
                                }
                                err.Add(new Error { ErrorNumber = -4, ErrorDescription = "Vendor Error " + vendor.SpareError + " unknown", ErrorType = ErrorTypes.General });
                                v.PickupFlags = -1;
                            }
                        }
                        else
                        {
                            v.PickupFlags = -1;
                        }
                        tr.Vendors.Add(v);
                    }
                }

                if (loadStarts.Count > 0)
                {
                    tr.Routes = new List<Route>();
                    foreach (var loadStart in loadStarts)
                    {
                        Route r = new Route();
                        r.LoadNumber = loadStart.LoadNumber;
                        r.LoadStartDate = loadStart.RealDateTime;
                        // TripNo is depot*10000 + route*10 + 1, and RouteNumber joins the two
                        // numbers' digits. For example, depot 12 and route 34 give TripNo 120341
                        // and RouteNumber 1234.
                        r.TripNo = (loadStart.DepotNumber * 10000) + (loadStart.Route * 10) + 1;
                        r.QualfTrip = "001";
                        r.RouteNumber = Int32.Parse(loadStart.DepotNumber.ToString() + loadStart.Route.ToString());
                        r.QualfRoute = "001";
                        r.ProductNo = "4";
                        r.QualfProduct = "001";
                        tr.Routes.Add(r);
                    }
                }

                var unloads = shCSVList.Where(vs => vs.Volume < decimal.Zero).OrderBy(ob => ob.RealDateTime).ToList();
                if (unloads.Count > 0)
                {
                    tr.Unloads = new List<Unload>();
                    foreach (var unload in unloads)
                    {
                        Unload u = new Unload();
                        u.LoadNumber = unload.LoadNumber;
                        // An unload's LoadNumber is the load it closes, so this finds that load's
                        // first row.
                        u.LoadStartDate = loadStarts.Where(l => l.LoadNumber == u.LoadNumber).FirstOrDefault().RealDateTime;
                        u.UnloadStartDate = unload.RealDateTime;
                        u.UnloadFinishDate = unload.RealDateTime;
                        u.Route = unload.Route;
                        u.ReceiverIsExternal = false;
                        // Number must parse as an integer; otherwise the FormatException reaches
                        // Main's catch, which reports the file and moves it to Failed. When Number
                        // equals the transship site number, the receiving customer is 0.
                        if (int.Parse(unload.Number) == unload.TransShip_Site_Number)
                        {
                            u.RecievingCustNo = 0;
                        }
                        else
                        {
                            u.RecievingCustNo = Int32.Parse(unload.Number);
                        }

                        // A vessel number of zero or less is always reported as unknown. A
                        // positive number that isn't in the list is only created when melvoDor is
                        // set.
                        if (unload.TransShip_Vessel_Number > 0)
                        {
                            // Vessels are matched by name against the vessel number text,
                            // case-sensitively.
                            var vessel = _v.Where(v => v.VesselName.Equals(unload.TransShip_Vessel_Number.ToString(), StringComparison.Ordinal)).FirstOrDefault();
                            if (vessel != null)
                            {
                                u.TransshipVesselId = vessel.TransshipTankerId.ToString();
                                u.QualfTransshipVesselId = u.TransshipVesselId;
                                u.VesselID = vessel.VesselID;
                            }
                            else if (melvoDor)
                            {
                                // Saves a new vessel with the next transship tanker id, then adds
                                // it to _v so that later unloads in this file and in later files
                                // find it instead of creating another.
                                var vl = new Vessel();
                                var vservice = new VesselService(true);
                                vl.TransshipTankerId = vservice.GetNextTransshipTankerId();
                                vl.VesselName = unload.TransShip_Vessel_Number.ToString();
                                vl.HasChanges = true;
                                u.VesselID = vservice.Save(vl);
                                u.TransshipVesselId = vl.TransshipTankerId.ToString();
                                u.QualfTransshipVesselId = u.TransshipVesselId;
                                vl.HasChanges = false;
                                _v.Add(vl);
                            }
                            else
                            {
                                if (err == null)
                                {
                                    err = new List<Error>();
                                }
                                err.Add(new Error { ErrorNumber = -2, ErrorDescription = "Vessel number " + unload.TransShip_Vessel_Number.ToString() + " unknown", ErrorType = ErrorTypes.General });
                            }
                        }
                        else
                        {
                            if (err == null)
                            {
                                err = new List<Error>();
                            }
                            err.Add(new Error { ErrorNumber = -2, ErrorDescription = "Vessel number " + unload.TransShip_Vessel_Number.ToString() + " unknown", ErrorType = ErrorTypes.General });
                        }
                        
                        // The vessel number is recorded as the registration even when it was
                        // reported unknown.
                        u.TransshipVesselRegNo = unload.TransShip_Vessel_Number.ToString();
                        if (u.TransshipSiteNo == 0)
                        {
                            u.TransshipSiteNo = unload.TransShip_Site_Number;
                        }
                        else
                        {
                            u.TransshipSiteNo = 2000;
                        }
                        u.QualfTransShip = "002";
                        u.UnloadTemp = unload.AV_temp;
                        // Volume is negative on unloads, so negating it gives positive litres:
                        // -5000 becomes 5000.
                        u.UnloadLitres = unload.Volume * -1;
                        u.PartOrFullUnload = unload.TransActionType.ToString();
                        u.WeighbridgeLitres = unload.WeighBridgeVol;
                        u.ProductNo = unload.MilkType.ToString();
                        u.QualfProduct = "002";
                        // Same error-code lookup as for vendors, with error -5 for an unmatched
                        // code.
                        if (!string.IsNullOrEmpty(string.IsNullOrEmpty(unload.Error3) ? unload.SpareError : string.Empty))
                        {
                            var errorCode = _ec.Where(e => e.ErrorCodeDescription.Equals(unload.SpareError, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (errorCode != null)
                            {
                                u.UnloadFlags = Convert.ToInt16(errorCode.ErrorNumber);
                            }
                            else
                            {
                                if (err == null)
                                {
                                    err = new List<Error>();
                                }
                                err.Add(new Error { ErrorNumber = -5, ErrorDescription = "Unload Error " + unload.SpareError + " unknown", ErrorType = ErrorTypes.General });
                                u.UnloadFlags = -1;
                            }
                        }
                        else
                        {
                            u.UnloadFlags = -1;
                        }
                        u.UpdateRecord = false;
                        tr.Unloads.Add(u);
                    }
                }
                // All parsed rows are attached and the status starts as Complete. It is read back
                // after Save, and Error sends the file to Failed.
                tr.HaulSistCSVs = haulSistCSVList;
                tr.ProcessStatus = (int)ProcessStatus.Complete;
                new TourRequestService(true).Save(tr, _c, err, _d, CSVFileName, logoEmail, processedFullFileName, defaultImportPath, melvoDor);
                if (tr.ProcessStatus == (int)ProcessStatus.Error)
                {
                    if (File.Exists(processedFullFileName))
                    {
                        FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Failed", CSVFileName + ".csv"), true);
                    }
                }
                else
                {
                    // Only melvoDor files are moved to Success here. Any other successfully saved
                    // file is left in the import folder by this method.
                    if (melvoDor)
                    {
                        if (File.Exists(processedFullFileName))
                        {
                            try
                            {
                                // The source file is reread and annotated. Each data line whose
                                // timestamp (fields 2 and 3, with colons in the date turned into
                                // slashes) equals an unload's start time gets that unload's
                                // UnloadID plus 7000000 appended; for example, UnloadID 42 adds
                                // 7000042. A line ending in two commas loses one first, and the
                                // header is copied unchanged.
                                List<string> lstLines = File.ReadAllLines(processedFullFileName).ToList();
                                int index = 0;
                                int changeBy = 7000000;
                                // The loop walks a copy so lines in lstLines can be replaced by
                                // index; index tracks the position in both.
                                foreach (var line in lstLines.ToList())
                                {
                                    if (index != 0)
                                    {
                                        string[] splitLine = line.Split(',');
                                        DateTime dt = DateTime.Parse(splitLine[2].Replace(":", "/") + " " + splitLine[3]);
                                       
                                        if (line.EndsWith(",,"))
                                        {
                                            lstLines[index] = line.Remove(line.Length - 1, 1);
                                        }

                                        foreach (var unload in tr.Unloads)
                                        {
                                            if (DateTime.Compare(dt, unload.UnloadStartDate) == 0)
                                            {
                                                // Only the first unload with a matching time is used
                                                // for a line.
                                                lstLines[index] += (unload.UnloadID + changeBy).ToString();
                                                break;
                                            }
                                        }
                                    }
                                    index++;
                                }
                                // The annotated copy goes to melvodor and the original to Success,
                                // each overwriting a file of the same name.
                                File.WriteAllLines(Path.Combine(defaultImportPath, "melvodor", CSVFileName + ".csv"), lstLines);
                                FileSystem.MoveFile(processedFullFileName, Path.Combine(defaultImportPath, "Success", CSVFileName + ".csv"), true);
                            }
                            catch (Exception ex)
                            {
                                // Rethrown with the original message so Main's catch reports the
                                // file and moves it to Failed if it is still in place.
                                throw new Exception(ex.Message, ex.InnerException);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a connection the file is neither saved nor moved, so it stays in the
                // import folder for a later run.
                log.Info("No Internet connection - CSV files cannot be processed.");
            }
        }

        /// <summary>
        /// Deletes files under path, recursively, whose creation time is earlier than now plus
        /// days. days is negative, so -30 removes files created more than 30 days ago. Subfolders
        /// are cleaned first and removed when they are older than the cutoff and empty; the folder
        /// passed in is never deleted by its own call.
        /// </summary>
        private static void deleteExpiredFiles(string path, int days)
        {
            foreach (string f in Directory.GetFiles(path))
            {
                FileInfo fi = new FileInfo(f);
                if (fi.CreationTime < DateTime.Now.AddDays(days))
                {
                    fi.Delete();
                }
            }
            foreach (string d in Directory.GetDirectories(path))
            {
                deleteExpiredFiles(d, days);
                if (!d.Equals(path, StringComparison.Ordinal))
                {
                    DirectoryInfo di = new DirectoryInfo(d);
                    if (di.CreationTime < DateTime.Now.AddDays(days))
                    {
                        // A folder is removed only when it is empty after its own cleanup, so any
                        // younger file inside keeps it.
                        if (di.GetFileSystemInfos().Length == 0)
                        {
                            di.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the import root and its Success, Failed, Log and melvodor subfolders when
        /// missing. Main calls it before any file is moved into these folders.
        /// </summary>
        private static void createDirectoriesForImport(string d)
        {
            if (!Directory.Exists(d))
            {
                Directory.CreateDirectory(d);
            }
            if (!Directory.Exists(Path.Combine(d, "Success")))
            {
                Directory.CreateDirectory(Path.Combine(d, "Success"));
            }
            if (!Directory.Exists(Path.Combine(d, "Failed")))
            {
                Directory.CreateDirectory(Path.Combine(d, "Failed"));
            }
            if (!Directory.Exists(Path.Combine(d, "Log")))
            {
                Directory.CreateDirectory(Path.Combine(d, "Log"));
            }
            if (!Directory.Exists(Path.Combine(d, "melvodor")))
            {
                Directory.CreateDirectory(Path.Combine(d, "melvodor"));
            }
        }
    }
}
