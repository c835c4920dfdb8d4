/*
 * Plain data classes for the haulage import. Company carries the mail and import-folder settings,
 * Truck, Depot, Vessel and ErrorCode are lookup rows, and a TourRequest holds lists of Driver,
 * Vendor, Route, Unload and raw HaulSistCSV lines. The MySQLConnection helpers map each class to
 * the table of the same name and match columns to properties by name, so a renamed property is no
 * longer read or saved. HaulSistCSV is the one class with logic: its constructor fills itself from
 * one CSV line by reflection, then derives RealDateTime from the Date and Time text.
 */
namespace LanviTia.HaulSist.Business.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Stored as its int value in TourRequest.ProcessStatus, so Complete is 0 and Error is 1;
    /// reordering the members changes what saved rows mean.
    /// </summary>
    public enum ProcessStatus
    {
        Complete,
        Error
    }

    public enum TransactionTypes : short
    {
        Load = 1
    }

    public class Company
    {
        public bool EmailVerified { get; set; }
        public bool WebAddressVerified { get; set; }
        public string ImportFileLocate { get; set; }
        public int DeleteHistoryDays { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string EmailFrom { get; set; }
        public string EmailTo { get; set; }
    }

    public class Truck
    {
        public string RegNumber { get; set; }
        public int TankerIdNumber { get; set; }
    }

    public class Vessel
    {
        public int VesselID { get; set; }
        public string VesselName { get; set; }
        /// <summary>
        /// VesselService.GetNextTransshipTankerId returns one above the highest value stored here,
        /// or 1 when the table is empty.
        /// </summary>
        public int TransshipTankerId { get; set; }
        public bool HasChanges { get; set; }
    }

    public class Depot
    {
        public int DepotID { get; set; }
        public int Number { get; set; }
    }

    public class ErrorCode
    {
        public int ErrorNumber { get; set; }
        public string ErrorCodeDescription { get; set; }
    }

    public class Cip
    {
        public DateTime CipStartDate { get; set; }
        public DateTime CipFinishDate { get; set; }
        public decimal CipLitres { get; set; }
        public decimal MaximumTemp { get; set; }
        public int CIPSiteNumber { get; set; }
    }

    public class TourRequest
    {
        public int TourRequestID { get; set; }
        public string CSVFilename { get; set; }
        public string HaulierNumber { get; set; }
        public string QualfHaulier { get; set; }
        public string OrganisationNumber { get; set; }
        public string QualfOrganisation { get; set; }
        public DateTime BillingDate { get; set; }
        public string RegNumber { get; set; }
        public string TankerIdNumber { get; set; }
        public int DepotID { get; set; }
        /// <summary>
        /// Holds a ProcessStatus value as an int; TourRequestService.Save sets it to Error when a
        /// file is reported or its save fails.
        /// </summary>
        public int ProcessStatus { get; set; }
        /// <summary>
        /// TourRequestService.Save inserts each non-null child list with this request's
        /// TourRequestID and skips any list that is null.
        /// </summary>
        public List<Driver> Drivers { get; set; }
        public List<Vendor> Vendors { get; set; }
        public List<Route> Routes { get; set; }
        public List<Unload> Unloads { get; set; }
        public List<HaulSistCSV> HaulSistCSVs { get; set; }
    }

    /// <summary>
    /// Driver has no DriverID property, so Insert returns the new key but has nowhere to write it
    /// back on the object.
    /// </summary>
    public class Driver
    {
        public int DrDriverId { get; set; }
        public string DrDriverName { get; set; }
        public string QuaIfDriver { get; set; }
        public DateTime DrLoginDateTime { get; set; }
        public DateTime DrLogoutDateTime { get; set; }
    }

    public class Vendor
    {
        public short LoadNumber { get; set; }
        public DateTime LoadStartDate { get; set; }
        public DateTime PickupDateTime { get; set; }
        public string VendorNumber { get; set; }
        public decimal CollectedLitres { get; set; }
        public decimal MeanTemp { get; set; }
        public string ProductNo { get; set; }
        public string QualfProduct { get; set; }
        public string Compartment { get; set; }
        public string SampleNo { get; set; }
        public short PickupFlags { get; set; }
    }

    public class Route
    {
        public short LoadNumber { get; set; }
        public DateTime LoadStartDate { get; set; }
        public int TripNo { get; set; }
        public string QualfTrip { get; set; }
        public int RouteNumber { get; set; }
        public string QualfRoute { get; set; }
        public string ProductNo { get; set; }
        public string QualfProduct { get; set; }
    }

    public class Unload
    {
        /// <summary>
        /// MySQLConnection.Insert sets this from the inserted row's key because its name is the
        /// type name plus ID; it stays 0 until the row is saved.
        /// </summary>
        public int UnloadID { get; set; }
        public short LoadNumber { get; set; }
        public DateTime LoadStartDate { get; set; }
        public DateTime UnloadStartDate { get; set; }
        public DateTime UnloadFinishDate { get; set; }
        public int Route { get; set; }
        public bool ReceiverIsExternal { get; set; }
        public int RecievingCustNo { get; set; }
        public string TransshipVesselId { get; set; }
        public string QualfTransshipVesselId { get; set; }
        public int VesselID { get; set; }
        public string TransshipVesselRegNo { get; set; }
        public int TransshipSiteNo { get; set; }
        public string QualfTransShip { get; set; }
        public decimal UnloadTemp { get; set; }
        public decimal UnloadLitres { get; set; }
        public string PartOrFullUnload { get; set; }
        public decimal WeighbridgeLitres { get; set; }
        public string ProductNo { get; set; }
        public string QualfProduct { get; set; }
        public short UnloadFlags { get; set; }
        public bool UpdateRecord { get; set; }
    }

    /// <summary>
    /// One line of an on-board unit's CSV file. Each header name is the property its column fills.
    /// </summary>
    public class HaulSistCSV
    {
        public string RegNumber { get; set; }
        public int DepotNumber { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public int Route { get; set; }
        public int Trip_nr { get; set; }
        public int Driver_nr { get; set; }
        public string DriverName { get; set; }
        public string Number { get; set; }
        public decimal Volume { get; set; }
        public decimal Total { get; set; }
        public decimal AV_temp { get; set; }
        public int MilkType { get; set; }
        public string Sample_Nr { get; set; }
        public short TransActionType { get; set; }
        public int TransShip_Site_Number { get; set; }
        public int TransShip_Vessel_Number { get; set; }
        public decimal WeighBridgeVol { get; set; }
        public decimal LastCIPMaxTemp { get; set; }
        public string Error3 { get; set; }
        public string SpareError { get; set; }
        public short LineNumber { get; set; }
        public short LoadNumber { get; set; }
        public DateTime RealDateTime { get; set; }

        /// <summary>
        /// Values are read with the invariant culture; an empty value keeps the default and values
        /// past the last column are ignored. A column or value that can't be read throws
        /// NotImplementedException, whose message names the line and the column.
        /// </summary>
        public HaulSistCSV(string fileName, string[] cols, string[] values, short lineNumber)
        {
            LineNumber = lineNumber;
            string col = null;
            try
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    col = cols[i];
                    // Properties are found by exact, case-sensitive name after trimming, so a
                    // header of ' Volume' matches but 'volume' does not, and an unknown column
                    // fails the whole line.
                    var p = GetType().GetProperty(col.Trim());
                    if (p == null)
                        throw new ArgumentException(col);
                    // Missing trailing values and empty values leave the property at its default,
                    // e.g. an empty Sample_Nr stays null and an empty WeighBridgeVol stays 0.
                    if (i < values.Length && values[i] != string.Empty)
                        p.SetValue(this, Convert.ChangeType(values[i], p.PropertyType, CultureInfo.InvariantCulture));
                }
                // Switched before the date step so a failure there, including a null Date left by
                // an empty value, is reported as the Date column.
                col = "Date";
                // Date uses colons as separators, so 'yyyy:MM:dd' becomes 'yyyy/MM/dd' before it
                // is joined with Time; DateTime.Parse here uses the current culture, and a month
                // of 13 throws.
                RealDateTime = DateTime.Parse(Date.Replace(":", "/") + " " + Time);
            }
            catch (Exception)
            {
                // Every failure, including the ArgumentException for an unknown column, becomes
                // this one exception type, and the message gives the file's name without its
                // folder.
                throw new NotImplementedException(string.Format("File '{0}' line {1}: column '{2}' cannot be read.", Path.GetFileName(fileName), lineNumber, col));
            }
        }
    }
}
