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
