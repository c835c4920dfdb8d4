-- The HaulSist database, its user and the tables that the scheduler reads and writes.
CREATE DATABASE IF NOT EXISTS HaulSist;
CREATE USER IF NOT EXISTS 'haulsist'@'localhost' IDENTIFIED BY 'haulsist';
GRANT ALL ON HaulSist.* TO 'haulsist'@'localhost';
USE HaulSist;

CREATE TABLE IF NOT EXISTS Company (
  CompanyID INT AUTO_INCREMENT PRIMARY KEY,
  EmailVerified BOOL NOT NULL DEFAULT 0,
  WebAddressVerified BOOL NOT NULL DEFAULT 0,
  ImportFileLocate VARCHAR(260),
  DeleteHistoryDays INT NOT NULL DEFAULT 0,
  SmtpServer VARCHAR(100),
  SmtpPort INT NOT NULL DEFAULT 25,
  EmailFrom VARCHAR(100),
  EmailTo VARCHAR(100));

CREATE TABLE IF NOT EXISTS ErrorCode (
  ErrorCodeID INT AUTO_INCREMENT PRIMARY KEY,
  ErrorNumber INT NOT NULL,
  ErrorCodeDescription VARCHAR(50) NOT NULL);

CREATE TABLE IF NOT EXISTS Truck (
  TruckID INT AUTO_INCREMENT PRIMARY KEY,
  RegNumber VARCHAR(20) NOT NULL,
  TankerIdNumber INT NOT NULL);

CREATE TABLE IF NOT EXISTS Vessel (
  VesselID INT AUTO_INCREMENT PRIMARY KEY,
  VesselName VARCHAR(50) NOT NULL,
  TransshipTankerId INT NOT NULL);

CREATE TABLE IF NOT EXISTS Depot (
  DepotID INT AUTO_INCREMENT PRIMARY KEY,
  Number INT NOT NULL);

CREATE TABLE IF NOT EXISTS TourRequest (
  TourRequestID INT AUTO_INCREMENT PRIMARY KEY,
  CSVFilename VARCHAR(260) NOT NULL,
  HaulierNumber VARCHAR(10),
  QualfHaulier VARCHAR(3),
  OrganisationNumber VARCHAR(4),
  QualfOrganisation VARCHAR(3),
  BillingDate DATE,
  RegNumber VARCHAR(20),
  TankerIdNumber VARCHAR(10),
  DepotID INT NOT NULL REFERENCES Depot (DepotID),
  ProcessStatus INT NOT NULL);

CREATE TABLE IF NOT EXISTS Driver (
  DriverID INT AUTO_INCREMENT PRIMARY KEY,
  TourRequestID INT NOT NULL REFERENCES TourRequest (TourRequestID),
  DrDriverId INT,
  DrDriverName VARCHAR(50),
  QuaIfDriver VARCHAR(3),
  DrLoginDateTime DATETIME,
  DrLogoutDateTime DATETIME);

CREATE TABLE IF NOT EXISTS Vendor (
  VendorID INT AUTO_INCREMENT PRIMARY KEY,
  TourRequestID INT NOT NULL REFERENCES TourRequest (TourRequestID),
  LoadNumber SMALLINT,
  LoadStartDate DATETIME,
  PickupDateTime DATETIME,
  VendorNumber VARCHAR(20),
  CollectedLitres DECIMAL(12,2),
  MeanTemp DECIMAL(6,2),
  ProductNo VARCHAR(10),
  QualfProduct VARCHAR(3),
  Compartment VARCHAR(3),
  SampleNo VARCHAR(20),
  PickupFlags SMALLINT);

CREATE TABLE IF NOT EXISTS Route (
  RouteID INT AUTO_INCREMENT PRIMARY KEY,
  TourRequestID INT NOT NULL REFERENCES TourRequest (TourRequestID),
  LoadNumber SMALLINT,
  LoadStartDate DATETIME,
  TripNo INT,
  QualfTrip VARCHAR(3),
  RouteNumber INT,
  QualfRoute VARCHAR(3),
  ProductNo VARCHAR(10),
  QualfProduct VARCHAR(3));

CREATE TABLE IF NOT EXISTS Unload (
  UnloadID INT AUTO_INCREMENT PRIMARY KEY,
  TourRequestID INT NOT NULL REFERENCES TourRequest (TourRequestID),
  LoadNumber SMALLINT,
  LoadStartDate DATETIME,
  UnloadStartDate DATETIME,
  UnloadFinishDate DATETIME,
  Route INT,
  ReceiverIsExternal BOOL,
  RecievingCustNo INT,
  TransshipVesselId VARCHAR(10),
  QualfTransshipVesselId VARCHAR(10),
  VesselID INT,
  TransshipVesselRegNo VARCHAR(20),
  TransshipSiteNo INT,
  QualfTransShip VARCHAR(3),
  UnloadTemp DECIMAL(6,2),
  UnloadLitres DECIMAL(12,2),
  PartOrFullUnload VARCHAR(5),
  WeighbridgeLitres DECIMAL(12,2),
  ProductNo VARCHAR(10),
  QualfProduct VARCHAR(3),
  UnloadFlags SMALLINT,
  UpdateRecord BOOL);

CREATE TABLE IF NOT EXISTS HaulSistCSV (
  HaulSistCSVID INT AUTO_INCREMENT PRIMARY KEY,
  TourRequestID INT NOT NULL REFERENCES TourRequest (TourRequestID),
  LineNumber SMALLINT,
  LoadNumber SMALLINT,
  RealDateTime DATETIME,
  RegNumber VARCHAR(20),
  DepotNumber INT,
  `Date` VARCHAR(10),
  `Time` VARCHAR(8),
  Route INT,
  Trip_nr INT,
  Driver_nr INT,
  DriverName VARCHAR(50),
  Number VARCHAR(20),
  Volume DECIMAL(12,2),
  Total DECIMAL(12,2),
  AV_temp DECIMAL(6,2),
  MilkType INT,
  Sample_Nr VARCHAR(20),
  TransActionType SMALLINT,
  TransShip_Site_Number INT,
  TransShip_Vessel_Number INT,
  WeighBridgeVol DECIMAL(12,2),
  LastCIPMaxTemp DECIMAL(6,2),
  Error3 VARCHAR(20),
  SpareError VARCHAR(20));
