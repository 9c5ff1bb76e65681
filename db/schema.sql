CREATE TABLE tempData (
	tempName nvarchar(100) NOT NULL PRIMARY KEY,
	tempValue nvarchar(4000) NULL,
	expireTemp datetime NULL
);
CREATE TABLE offsiteContents (
	serverAgentGuid numeric(26,0) NULL,
	clientAgentGuid numeric(26,0) NULL,
	fileName nvarchar(260) NULL,
	bytesRemainingToUpload bigint NULL
);
CREATE TABLE alertAction (
	id int IDENTITY(1,1) NOT NULL,
	alertType int NULL,
	alertTime datetime NULL
)
CREATE TABLE applicationEvents (
	eventId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	eventType uniqueidentifier NOT NULL,
	eventDate datetime NOT NULL,
	eventSummary nvarchar(max) NULL,
	agentGuid numeric(26,0) NOT NULL,
	sourceVersion nvarchar(100) NULL
)
CREATE TABLE applicationEventAttributes (
	eventId int NOT NULL,
	attributeName nvarchar(256) NOT NULL,
	attributeValue nvarchar(max) NULL
)
CREATE TABLE applicationEventHandlers (
	eventType uniqueidentifier NOT NULL,
	handlerType nvarchar(400) NOT NULL
)
