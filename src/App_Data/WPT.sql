-- The WPT database: the tables a site's upload fills and the two procedures the services call.
-- An upload's tables carry their destination table's columns in this order.
CREATE TABLE WPT_SiteSettings (ID int NOT NULL PRIMARY KEY, Name nvarchar(100) NULL, LastUploadedTime datetime NULL)
CREATE TABLE WPT_Nodes (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, NodeName nvarchar(100) NULL, PRIMARY KEY (SiteID, NodeID))
CREATE TABLE WPT_FwdChannelData (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, SetTemp float NULL, AmbientTemp float NULL, Pressure float NULL, BatteryStatus int NULL, OverrideFlag bit NULL, Occupancy bit NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_BwdChannelData (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, SetTemp float NULL, OverrideFlag bit NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_NodeCurrentSetPoint (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, CoolAbove float NULL, HeatBelow float NULL, IsDeadband bit NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_NodeMonitor (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, Status int NULL, LastSeenTime datetime NULL, PRIMARY KEY (SiteID, NodeID))
CREATE TABLE WPT_FwdChannelRawdata (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, RawData nvarchar(500) NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_Repeaters (ID int NOT NULL, SiteID int NOT NULL, RepeaterID int NOT NULL, RepeaterName nvarchar(100) NULL, PRIMARY KEY (SiteID, RepeaterID))
CREATE TABLE WPT_FCDNetworkStatus (ID int NOT NULL, SiteID int NOT NULL, Status int NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_Nodes2 (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, NodeName nvarchar(100) NULL, PRIMARY KEY (SiteID, NodeID))
CREATE TABLE WPT_FwdChannelData2 (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, SetTemp float NULL, AmbientTemp float NULL, Pressure float NULL, BatteryStatus int NULL, OverrideFlag bit NULL, Occupancy bit NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_BwdChannelData2 (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, SetTemp float NULL, OverrideFlag bit NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_NodeCurrentSetPoint2 (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, CoolAbove float NULL, HeatBelow float NULL, IsDeadband bit NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_NodeMonitor2 (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, Status int NULL, LastSeenTime datetime NULL, PRIMARY KEY (SiteID, NodeID))
CREATE TABLE WPT_FwdChannelRawdata2 (ID int NOT NULL, SiteID int NOT NULL, NodeID int NOT NULL, RawData nvarchar(500) NULL, CreatedTime datetime NOT NULL)
CREATE TABLE WPT_Repeaters2 (ID int NOT NULL, SiteID int NOT NULL, RepeaterID int NOT NULL, RepeaterName nvarchar(100) NULL, PRIMARY KEY (SiteID, RepeaterID))
CREATE TABLE WPT_FCDNetworkStatus2 (ID int NOT NULL, SiteID int NOT NULL, Status int NULL, CreatedTime datetime NOT NULL)
GO
-- Each node's current state: its latest forward-channel reading and its latest set point.
CREATE PROCEDURE usp_GetGridViewData
AS
SELECT n.SiteID, n.NodeID, n.NodeName, f.SetTemp, f.AmbientTemp, f.Pressure, f.BatteryStatus, f.OverrideFlag, f.CreatedTime,
    s.CoolAbove, s.HeatBelow, s.IsDeadband
FROM WPT_Nodes n
LEFT JOIN WPT_FwdChannelData f ON f.SiteID = n.SiteID AND f.NodeID = n.NodeID
    AND f.CreatedTime = (SELECT MAX(CreatedTime) FROM WPT_FwdChannelData WHERE SiteID = n.SiteID AND NodeID = n.NodeID)
LEFT JOIN WPT_NodeCurrentSetPoint s ON s.SiteID = n.SiteID AND s.NodeID = n.NodeID
    AND s.CreatedTime = (SELECT MAX(CreatedTime) FROM WPT_NodeCurrentSetPoint WHERE SiteID = n.SiteID AND NodeID = n.NodeID)
ORDER BY n.SiteID, n.NodeID
GO
-- A node's readings between two dates, each with the node's latest set point.
CREATE PROCEDURE usp_DailyPerformanceReport_Node @p_NodeID int, @p_FromDate datetime, @p_ToDate datetime
AS
SELECT f.NodeID, n.NodeName, f.SetTemp, f.AmbientTemp, f.Pressure, f.BatteryStatus, f.Occupancy, f.CreatedTime AS ct,
    s.CoolAbove, s.HeatBelow, s.IsDeadband
FROM WPT_FwdChannelData f
LEFT JOIN WPT_Nodes n ON n.SiteID = f.SiteID AND n.NodeID = f.NodeID
LEFT JOIN WPT_NodeCurrentSetPoint s ON s.SiteID = f.SiteID AND s.NodeID = f.NodeID
    AND s.CreatedTime = (SELECT MAX(CreatedTime) FROM WPT_NodeCurrentSetPoint WHERE SiteID = f.SiteID AND NodeID = f.NodeID)
WHERE f.NodeID = @p_NodeID AND f.CreatedTime BETWEEN @p_FromDate AND @p_ToDate
ORDER BY f.CreatedTime
GO
