-- Findings of the Exchange on-the-fly classification: one row per pattern match.
-- Written by DataAccessLayer.SQLInsertion from the *.exch records (times as written there).
CREATE TABLE ExchangeFindings
(
    Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Component NVARCHAR(50) NOT NULL,
    ProfileID INT NOT NULL,
    ProfileName NVARCHAR(256) NOT NULL,
    MailboxName NVARCHAR(512) NULL,
    FolderPath NVARCHAR(MAX) NULL,
    Subject NVARCHAR(MAX) NULL,
    ItemGuid NVARCHAR(512) NULL,
    Server NVARCHAR(256) NULL,
    ReportedTime NVARCHAR(64) NULL,
    ReceivedTime NVARCHAR(64) NULL,
    PatternName NVARCHAR(256) NOT NULL,
    MatchedValue NVARCHAR(MAX) NOT NULL,
    InsertedAt DATETIME NOT NULL DEFAULT GETDATE()
);

-- Alert e-mails sent (or tried) for items with findings: one row per attempt.
-- Written by DDCExchangeOTF.InsertSendAlertInformationInDB.
CREATE TABLE ExchangeAlertInfo
(
    Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AlertTime DATETIME NOT NULL,
    Subject NVARCHAR(MAX) NULL,
    EmailBody NVARCHAR(MAX) NULL,
    Status INT NOT NULL,
    FailedMessage NVARCHAR(MAX) NULL,
    FromAddress NVARCHAR(512) NULL,
    ToAddress NVARCHAR(MAX) NULL,
    AlertType NVARCHAR(256) NULL,
    AlertAction NVARCHAR(256) NULL
);
