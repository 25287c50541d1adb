-- ProductAnalyse database (SQL Server): the tables that the PaMaterialName and ProductAnalyseInfo blocks read.
CREATE TABLE Material (MaterialNumber NVARCHAR(40) PRIMARY KEY, MaterialName NVARCHAR(200));
CREATE TABLE Users (Id INT PRIMARY KEY, FullName NVARCHAR(100));
CREATE TABLE FaultRecord (Id INT PRIMARY KEY, UnitId NVARCHAR(40), DetectionUserId INT, DetectionDate DATETIME, DetectionStation NVARCHAR(40),
    DetectedFault NVARCHAR(200), Status NVARCHAR(20), AnalyzeUserId INT, AnalyzeDate DATETIME, AnalyzeStatus NVARCHAR(20),
    AnalyzeState NVARCHAR(20), Message NVARCHAR(400));
