/*
 * End-to-end tests that call the scheduler's private Processor.Main by reflection against a real
 * database and a mail sink. They check the database rows, the folder each CSV file ends up in, the
 * log and the captured mails. Each test gets a new import folder, and the constructor resets the
 * shared tables and the mail folder. The helpers write files, run Main and release the
 * single-instance mutex it leaves held, so that the next run can start.
 */
namespace LanviTia.HaulSist.Scheduler.Tests
{
    using LanviTia.Generic.Data;
    using MySqlConnector;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Runs Processor.Main as the scheduler does, against the MariaDB, SMTP sink and licence
    /// stand-in that .ci/run starts, on files written into a fresh import folder.
    /// </summary>
    public class ProcessorTests
    {
        /// <summary>
        /// Processor's Main, mutex and ignoreLicenceCheck are private static members.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Column names must match HaulSistCSV properties exactly, because its constructor finds
        /// properties by header name.
        /// </summary>
        private const string Header = "RegNumber,DepotNumber,Date,Time,Route,Trip_nr,Driver_nr,DriverName,Number,Volume,Total,AV_temp,MilkType,Sample_Nr,TransActionType,TransShip_Site_Number,TransShip_Vessel_Number,WeighBridgeVol,LastCIPMaxTemp,Error3,SpareError";
        /// <summary>
        /// Five lines, two with Trip_nr 1 then an unload, and one with Trip_nr 2 then an unload.
        /// Total runs as the sum of Volume and returns to 0 at each unload: 1000, 1000+500=1500,
        /// 1500-1500=0, then 800 and 0. The E7 on the second line matches the seeded error code 7.
        /// </summary>
        private const string Good =
            "AB12 CDE,12,2026:12:01,06:00:00,5,1,77,Ann Driver,1001,1000,1000,4.1,1,S1,0,0,0,0,65.5,,\n" +
            "AB12 CDE,12,2026:12:01,06:30:00,5,1,77,Ann Driver,1002,500,1500,4.3,1,S2,0,0,0,0,65.5,,E7\n" +
            "AB12 CDE,12,2026:12:01,08:00:00,5,1,77,Ann Driver,9,-1500,0,4.0,1,,1,9,300,1490,65.5,,\n" +
            "AB12 CDE,12,2026:12:01,09:00:00,5,2,77,Ann Driver,1003,800,800,4.2,1,S3,0,0,0,0,65.5,,\n" +
            "AB12 CDE,12,2026:12:01,10:00:00,5,2,77,Ann Driver,4242,-800,0,4.1,1,,1,9,300,795,65.5,,";
        /// <summary>
        /// Looked up in the assembly that holds Error, which also holds the scheduler's Processor.
        /// </summary>
        private static readonly Type processor = typeof(Error).Assembly.GetType("LanviTia.HaulSist.Scheduler.Processor");
        private static readonly string mailDir = "/tmp/haulsist-mail/new";
        private static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "HaulSistScheduler.log");
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own unused import
        /// path.
        /// </summary>
        private readonly string import = Path.Combine(Path.GetTempPath(), "haulsist-" + Guid.NewGuid().ToString("N"));

        public ProcessorTests()
        {
            // Deletes child tables before TourRequest, then seeds one truck, depot 12, vessel
            // '300' with TransshipTankerId 40 and error code 7, which the Good lines refer to; the
            // truck is stored without the space that the CSV uses.
            Sql("DELETE FROM HaulSistCSV; DELETE FROM Unload; DELETE FROM Route; DELETE FROM Vendor; DELETE FROM Driver; DELETE FROM TourRequest;" +
                "DELETE FROM Company; DELETE FROM Truck; DELETE FROM Depot; DELETE FROM Vessel; DELETE FROM ErrorCode;" +
                "INSERT INTO Truck (RegNumber, TankerIdNumber) VALUES ('AB12CDE', 501); INSERT INTO Depot (Number) VALUES (12);" +
                "INSERT INTO Vessel (VesselName, TransshipTankerId) VALUES ('300', 40); INSERT INTO ErrorCode (ErrorNumber, ErrorCodeDescription) VALUES (7, 'E7');");
            // Old captured mails are removed so that Mails() sees only this test's mails.
            foreach (var f in Directory.GetFiles(mailDir))
                File.Delete(f);
        }

        private static List<object[]> Sql(string sql, params object[] values)
        {
            using (var c = new MySqlConnection("Server=localhost;Database=HaulSist;User ID=haulsist;Password=haulsist"))
            {
                c.Open();
                var cmd = new MySqlCommand(sql, c);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                var rows = new List<object[]>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }

        /// <summary>
        /// SMTP points at the local sink on port 2525, and the import folder points at this test's
        /// folder.
        /// </summary>
        private void Company(bool emailVerified = true, bool webVerified = true, int days = 0) =>
            Sql("INSERT INTO Company (EmailVerified, WebAddressVerified, ImportFileLocate, DeleteHistoryDays, SmtpServer, SmtpPort, EmailFrom, EmailTo) VALUES (@p0, @p1, @p2, @p3, '127.0.0.1', 2525, 'scheduler@localhost', 'office@localhost')", emailVerified, webVerified, import, days);

        private void Drop(string name, string lines)
        {
            Directory.CreateDirectory(import);
            File.WriteAllText(Path.Combine(import, name + ".csv"), Header + "\n" + lines + "\n");
        }

        private static Mutex Main()
        {
            // Main is called with no arguments; returning the mutex field afterwards lets the
            // caller release the mutex that Main leaves held.
            processor.GetMethod("Main", Private).Invoke(null, new object[] { new string[0] });
            return (Mutex)processor.GetField("mutex", Private).GetValue(null);
        }

        private static void Run(bool ignoreLicenceCheck = true)
        {
            processor.GetField("ignoreLicenceCheck", Private).SetValue(null, ignoreLicenceCheck);
            var m = Main();
            // The release must happen on this thread, which owns the mutex; clearing the field
            // lets the next run create its own mutex.
            m?.ReleaseMutex();
            m?.Dispose();
            processor.GetField("mutex", Private).SetValue(null, null);
        }

        private static string[] Mails() => Directory.GetFiles(mailDir).Select(f =>
        {
            // Undoes quoted-printable encoding: soft line breaks and split UTF-8 header words are
            // joined, then each run of =XX bytes is decoded so text such as ™ can be matched.
            var text = Regex.Replace(File.ReadAllText(f), @"=\r?\n|\?=\s+=\?utf-8\?Q\?", "", RegexOptions.IgnoreCase);
            return Regex.Replace(text, "(=[0-9A-F]{2})+", m => Encoding.UTF8.GetString(m.Value.Split('=').Skip(1).Select(h => Convert.ToByte(h, 16)).ToArray()));
        }).ToArray();

        private static string Log()
        {
            // FileShare.ReadWrite lets the log be read while log4net still has it open.
            using (var s = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return s.ReadToEnd();
        }

        private bool In(string folder, string name) => File.Exists(Path.Combine(import, folder, name + ".csv"));

        private static long Count(string table) => Convert.ToInt64(Sql("SELECT COUNT(*) FROM " + table)[0][0]);

        [Fact]
        public void StartNeedsAPaidLicenceAndASingleInstance()
        {
            Company();
            Drop("first", Good);
            // With the licence check on, the run stops before touching any file: the log ends with
            // the registration notice and the file stays where it was.
            Run(false);
            Assert.EndsWith("Please contact sales on 01632 960000 to register your application.", Log().TrimEnd());
            Assert.True(File.Exists(Path.Combine(import, "first.csv")));
            Assert.False(Directory.Exists(Path.Combine(import, "Success")));

            processor.GetField("ignoreLicenceCheck", Private).SetValue(null, true);
            // The first run keeps the mutex, so a second run while it is held must leave the
            // second file unprocessed.
            var first = Main();
            Drop("second", Good.Replace("1001", "1011"));
            Main().Dispose();
            first.ReleaseMutex();
            first.Dispose();
            processor.GetField("mutex", Private).SetValue(null, null);
            Assert.True(In("Success", "first"));
            Assert.True(File.Exists(Path.Combine(import, "second.csv")));
        }

        [Theory]
        [InlineData(false, true, false, "SMTP information not verified - CSV files cannot be processed.")]
        [InlineData(true, false, false, "Web Service address not verified - CSV files cannot be processed.")]
        [InlineData(true, true, true, null)]
        public void CompanyGateStopsTheJob(bool emailVerified, bool webVerified, bool noCompany, string logged)
        {
            // The third row has no Company row at all; the file must still be left alone, and no
            // log text is checked.
            if (!noCompany)
                Company(emailVerified, webVerified);
            Drop("gated", Good);
            Run();
            Assert.False(Directory.Exists(Path.Combine(import, "Success")));
            Assert.True(File.Exists(Path.Combine(import, "gated.csv")));
            if (logged != null)
                Assert.EndsWith(logged, Log().TrimEnd());
        }

        [Theory]
        [InlineData(0, 30)]
        [InlineData(1, 14)]
        [InlineData(2, 7)]
        [InlineData(5, 30)]
        public void FoldersAreMadeAndExpiredFilesPurged(int deleteHistoryDays, int kept)
        {
            Company(days: deleteHistoryDays);
            Directory.CreateDirectory(Path.Combine(import, "Failed"));
            Directory.CreateDirectory(Path.Combine(import, "Success"));
            var young = Path.Combine(import, "Success", "young.csv");
            var old = Path.Combine(import, "Failed", "old.csv");
            File.WriteAllText(young, Header);
            File.WriteAllText(old, Header);
            // young is one day inside the retention and old one day past it; e.g.
            // DeleteHistoryDays 1 means 14 days kept, so young at 13 days survives and old at 15
            // days is deleted, while 0 and 5 both expect 30.
            File.SetLastWriteTime(young, DateTime.Now.AddDays(1 - kept));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-1 - kept));
            Run();
            foreach (var folder in new[] { "Success", "Failed", "Log", "melvodor" })
                Assert.True(Directory.Exists(Path.Combine(import, folder)));
            Assert.True(File.Exists(young));
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void GoodFileIsSavedWithItsChildrenAndMovedToSuccess()
        {
            Company();
            Drop("good", Good);
            Run();
            Assert.True(In("Success", "good"));
            Assert.Empty(Mails());
            // RegNumber comes back without the space, DepotID matches the single seeded depot, and
            // ProcessStatus 0 is Complete.
            var tr = Sql("SELECT TourRequestID, CONCAT_WS(' ', RegNumber, TankerIdNumber, HaulierNumber, BillingDate, DepotID = (SELECT DepotID FROM Depot), ProcessStatus) FROM TourRequest WHERE CSVFilename = 'good'").Single();
            Assert.Equal("AB12CDE 501 12 2026-12-01 1 0", tr[1]);
            Assert.Equal("77 Ann Driver 2026-12-01 06:00:00 2026-12-01 10:00:00", Sql("SELECT CONCAT_WS(' ', DrDriverId, DrDriverName, DrLoginDateTime, DrLogoutDateTime) FROM Driver WHERE TourRequestID = @p0", tr[0]).Single()[0]);
            // Only the three lines that are not unloads become vendors; the E7 line carries
            // PickupFlags 7 and the others carry -1.
            Assert.Equal(new[] { "1001 1 -1 1000.00", "1002 1 7 500.00", "1003 2 -1 800.00" }, Rows("SELECT CONCAT_WS(' ', VendorNumber, LoadNumber, PickupFlags, CollectedLitres) FROM Vendor ORDER BY PickupDateTime"));
            Assert.Equal(new[] { "1 120051 125 2026-12-01 06:00:00", "2 120051 125 2026-12-01 09:00:00" }, Rows("SELECT CONCAT_WS(' ', LoadNumber, TripNo, RouteNumber, LoadStartDate) FROM Route ORDER BY LoadNumber"));
            Assert.Equal(new[] { "1 0 40 1500.00 9", "2 4242 40 800.00 9" }, Rows("SELECT CONCAT_WS(' ', LoadNumber, RecievingCustNo, TransshipVesselId, UnloadLitres, TransshipSiteNo) FROM Unload ORDER BY UnloadStartDate"));
            Assert.Equal(new[] { "1 1", "2 1", "3 1", "4 2", "5 2" }, Rows("SELECT CONCAT_WS(' ', LineNumber, LoadNumber) FROM HaulSistCSV ORDER BY LineNumber"));

            // The same name again is rejected as a duplicate into Failed with one mail, and no
            // second TourRequest is saved.
            Drop("good", Good);
            Run();
            Assert.True(In("Failed", "good"));
            Assert.Contains("has already processed File", Mails().Single());
            Assert.Equal(1, Count("TourRequest"));

            // With the line order reversed, loads must still be numbered by time, with load 1 at
            // the earliest start.
            Drop("reversed", string.Join("\n", Good.Split('\n').Reverse()));
            Run();
            Assert.True(In("Success", "reversed"));
            Assert.Equal(new[] { "1 2026-12-01 06:00:00", "2 2026-12-01 09:00:00" }, Rows("SELECT CONCAT_WS(' ', LoadNumber, LoadStartDate) FROM Route WHERE TourRequestID = (SELECT TourRequestID FROM TourRequest WHERE CSVFilename = 'reversed') ORDER BY LoadNumber"));
        }

        private static string[] Rows(string sql) => Sql(sql).Select(r => (string)r[0]).ToArray();

        [Theory]
        [InlineData("\n" + Good, "", "does not contain any records")]
        [InlineData("SpareError", "SpareError,Colour", "line 1: column 'Colour' cannot be read")]
        [InlineData(",500,1500,", ",abc,1500,", "line 2: column 'Volume' cannot be read")]
        [InlineData("2026:12:01,06:30", "2026:13:01,06:30", "line 2: column 'Date' cannot be read")]
        [InlineData("08:00:00,5,1,", "08:00:00,5,2,", "Missing Total For Trip_nr '1' Error, Line No 3")]
        [InlineData(",500,1500,", ",500,900,", "Missing Total For Trip_nr '1' Error, Line No 2")]
        [InlineData(",-800,0,", ",-800,5,", "Missing Total For Trip_nr '2' Error, Line No 5")]
        [InlineData(",12,2026", ",13,2026", "Depot Number '13' Error")]
        [InlineData("AB12 CDE|,300,|,,E7", "ZZ99 ZZZ|,301,|,,E9", "Truck registration number ZZ99 ZZZ unknown|Vessel number 301 unknown|Vendor Error E9 unknown")]
        public void BadFileIsReportedAndFailed(string find, string replace, string message)
        {
            Company();
            var content = Header + "\n" + Good + "\n";
            // '|' separates several find/replace pairs that are applied in order, e.g. truck,
            // vessel and error code changed together.
            var finds = find.Split('|');
            for (int i = 0; i < finds.Length; i++)
                content = content.Replace(finds[i], replace.Split('|')[i]);
            Directory.CreateDirectory(import);
            File.WriteAllText(Path.Combine(import, "bad.csv"), content);
            Run();
            Assert.True(In("Failed", "bad"));
            var mail = Mails().Single();
            foreach (var m in message.Split('|'))
                Assert.Contains(m, mail);
            Assert.Equal(0, Count("TourRequest"));
        }

        [Fact]
        public void MelvoDorFileCreatesVesselsAndAnAnnotatedCopy()
        {
            Company();
            // Route 5 becomes 15 on every line, and the second unload names vessel 301, which is
            // not seeded.
            Drop("melvo", Good.Replace("00,5,", "00,15,").Replace(",300,795,", ",301,795,"));
            Run();
            Assert.True(In("Success", "melvo"));
            // The new vessel gets the highest TransshipTankerId plus one: 40 + 1 = 41.
            Assert.Equal("41", Sql("SELECT TransshipTankerId FROM Vessel WHERE VesselName = '301'").Single()[0].ToString());
            var ids = Sql("SELECT UnloadID FROM Unload ORDER BY UnloadStartDate").Select(r => ((int)r[0] + 7000000).ToString()).ToArray();
            var copy = File.ReadAllLines(Path.Combine(import, "melvodor", "melvo.csv"));
            // copy[0] is the header, so indexes 3 and 5 are the two unload lines, each ending with
            // a number the test derives from its UnloadID.
            Assert.EndsWith(",300,1490,65.5," + ids[0], copy[3]);
            Assert.EndsWith(",301,795,65.5," + ids[1], copy[5]);
        }

        [Fact]
        public void UnexpectedFailureIsMailedAndTheFileFailed()
        {
            Company();
            // Only the last line's Number becomes 'x'; the test expects an unexpected-error mail
            // with the file attached, not a validation report.
            Drop("broken", Good.Replace(",4242,", ",x,"));
            Run();
            Assert.True(In("Failed", "broken"));
            var mail = Mails().Single();
            Assert.Contains("error processing File", mail);
            Assert.Contains("attachment; filename=broken.csv", mail);

            var settings = (ApplicationSettingsBase)typeof(Error).Assembly.GetType("LanviTia.HaulSist.Scheduler.Properties.Settings").GetProperty("Default").GetValue(null);
            // Appends a port to the server name so that the connection fails before any company is
            // read, and the error mail goes to the support address.
            settings["ServerName"] = "localhost;Port=1";
            try
            {
                Run();
            }
            finally
            {
                // Restored in finally because Settings.Default is shared with every later test.
                settings["ServerName"] = "localhost";
            }
            Assert.Contains(Mails(), m => m.Contains("To: support@localhost"));
        }
    }
}
