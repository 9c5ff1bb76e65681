-- Tables and views of the hosting server's database that the jobs read and write: only the
-- columns the code uses, in plain SQL Server form. Agent ids are numeric(26,0).
-- Columns the code adds itself when missing (offsiteContents.backupClientAgentGuid and fileType,
-- offsiteSyntheticFullQueue.retryCount, offsiteSrvr.retrySyntheticFull) are already here.

-- Backup
CREATE TABLE backupParams (
	backupParamsId int IDENTITY(1,1) NOT NULL,
	agentGuid numeric(26,0) NOT NULL,
	incDiff int NULL,
	incDiffFldr int NULL,
	autoVerifyVol int NULL,
	autoVerifyFldr int NULL,
	imageLoc nvarchar(260) NULL,
	ftpPath nvarchar(260) NULL,
	afterVolScriptId int NULL,
	postCondition int NULL,
	diffCleanId int NULL,
	diffFldrId int NULL,
	backupPass nvarchar(100) NULL,
	shouldStitchVolume tinyint NULL,
	shouldStitchFolder tinyint NULL,
	fullBackupCnt int NULL,
	fullFldrCnt int NULL
);
CREATE TABLE backupStatus (
	backupParamsId int NOT NULL,
	statusType int NULL,
	startTime datetime NULL,
	completeTime datetime NULL,
	backupType nvarchar(3) NULL,
	archiveIndex int NULL,
	backupIndex int NULL,
	fullBakIndex int NULL,
	result int NULL,
	verifyResult int NULL,
	imageSize bigint NULL,
	logFile nvarchar(4000) NULL
);
CREATE TABLE backupVol (
	agentGuid numeric(26,0) NOT NULL,
	bakType int NULL,
	fullBakIndex int NULL,
	volFldrName nvarchar(260) NULL
);
CREATE TABLE backupLog (
	agentGuid numeric(26,0) NOT NULL,
	eventTime datetime NULL,
	description nvarchar(1000) NULL,
	durationSec float NULL,
	statusType int NULL,
	result int NULL,
	imageSize bigint NULL
);
CREATE TABLE backupSyntheticOptions (
	agentGuid numeric(26,0) NOT NULL,
	bakType int NULL,
	pathToBackups nvarchar(260) NULL,
	oldSetName nvarchar(260) NULL,
	oldTibName nvarchar(260) NULL,
	newSetName nvarchar(260) NULL,
	newTibName nvarchar(260) NULL,
	pitsToInclude int NULL
);
CREATE TABLE backupPassLog (
	agentGuidProtected numeric(26,0) NOT NULL,
	backupPass nvarchar(100) NULL,
	eventTime datetime NULL
);
CREATE TABLE lastReboot (
	agentGuid numeric(26,0) NOT NULL,
	rebootTime datetime NULL
);
CREATE TABLE ntEventLog (
	agentGuid numeric(26,0) NOT NULL,
	eventTime datetime NULL,
	EventSource nvarchar(260) NULL,
	EventMessage nvarchar(4000) NULL
);
CREATE VIEW vNtEventLog AS
	SELECT agentGuid, eventTime, EventSource, EventMessage FROM ntEventLog;
CREATE TABLE alertBackup (
	agentGuid numeric(26,0) NOT NULL,
	offsiteFailed int NULL,
	backupFailed int NULL,
	offsiteSuspend int NULL,
	imageLocFreeSpaceBelow bigint NULL
);

-- Offsite replication
CREATE TABLE offsiteSrvr (
	agentGuid numeric(26,0) NOT NULL,
	acronisVersion nvarchar(50) NULL,
	dirPath nvarchar(260) NULL,
	retrySyntheticFull int NULL
);
CREATE TABLE offsiteClient (
	agentGuid numeric(26,0) NOT NULL,
	offsiteMachGuid numeric(26,0) NULL,
	dirPath nvarchar(260) NULL,
	bytesRemaining bigint NULL,
	lastRemainingCheck datetime NULL,
	sunStartMin int NULL, monStartMin int NULL, tueStartMin int NULL, wedStartMin int NULL,
	thuStartMin int NULL, friStartMin int NULL, satStartMin int NULL,
	sunEndMin int NULL, monEndMin int NULL, tueEndMin int NULL, wedEndMin int NULL,
	thuEndMin int NULL, friEndMin int NULL, satEndMin int NULL
);
CREATE TABLE offsiteContents (
	serverAgentGuid numeric(26,0) NULL,
	clientAgentGuid numeric(26,0) NULL,
	backupClientAgentGuid numeric(26,0) NULL,
	fileName nvarchar(260) NULL,
	bytesRemainingToUpload bigint NULL,
	fileType nvarchar(5) NULL
);
CREATE TABLE invalidatedOffsiteContents (
	serverAgentGuid numeric(26,0) NULL,
	clientAgentGuid numeric(26,0) NULL,
	fileName nvarchar(260) NULL
);
CREATE TABLE offsiteSyntheticFullQueue (
	serverAgentGuid numeric(26,0) NULL,
	clientAgentGuid numeric(26,0) NULL,
	backupClientAgentGuid numeric(26,0) NULL,
	relativePathToBackups nvarchar(260) NULL,
	oldSetName nvarchar(260) NULL,
	oldBackupTibName nvarchar(260) NULL,
	oldBackupTibIndex int NULL,
	oldBackupSetPassword nvarchar(100) NULL,
	newSetName nvarchar(260) NULL,
	newBackupTibBaseName nvarchar(260) NULL,
	tibIdPath nvarchar(260) NULL,
	inProcess bit NOT NULL DEFAULT 0,
	readyToGo bit NOT NULL DEFAULT 0,
	needsFull bit NOT NULL DEFAULT 0,
	dateQueuedUp datetime NOT NULL DEFAULT GETDATE(),
	retryCount int NULL
);

-- Agent procedures and scheduling
CREATE TABLE scriptAssignment (
	id int IDENTITY(1,1) NOT NULL,
	scriptName nvarchar(260) NULL,
	scriptId int NOT NULL,
	agentGuid numeric(26,0) NOT NULL,
	execScriptTime datetime NULL,
	runCount int NULL,
	logLevel int NULL,
	execPeriod int NULL,
	actionAdmin nvarchar(100) NULL,
	scriptPriority int NULL
);
CREATE TABLE scriptStatus (
	agentGuid numeric(26,0) NOT NULL,
	scriptId int NOT NULL,
	lastExecTime datetime NULL,
	lastExecStatus nvarchar(1000) NULL
);
CREATE TABLE scriptIdTab (
	scriptId int NOT NULL,
	scriptName nvarchar(260) NULL
);
CREATE TABLE scriptIf (
	scriptId int NOT NULL,
	stepNumber int NULL
);
CREATE TABLE scriptThenElse (
	scriptName nvarchar(260) NULL,
	scriptId int NOT NULL,
	teType nvarchar(1) NULL,
	stepNumber int NULL,
	teFunc int NULL,
	teFuncParam1 nvarchar(1000) NULL,
	teFuncParam2 nvarchar(4000) NULL,
	teFuncParam3 nvarchar(1000) NULL,
	teOsType int NULL,
	contOnFail nvarchar(1) NULL
);
CREATE TABLE scriptDoneAction (
	scriptId int NOT NULL,
	execCondition int NULL,
	localWebPage nvarchar(1000) NULL
);
CREATE TABLE scriptPromptVars (
	scriptAssignmentId bigint NOT NULL,
	varName nvarchar(100) NULL,
	varValue nvarchar(1000) NULL
);
CREATE TABLE orgCalendarSchedule (
	id int IDENTITY(1,1) NOT NULL,
	scriptId int NULL,
	agentGuid numeric(26,0) NULL,
	rowDesc nvarchar(260) NULL,
	adminId int NULL,
	scheduleData nvarchar(max) NULL
);
CREATE TABLE Hermes.Event (
	orgCalendarScheduleId int NOT NULL,
	EventEndPoint nvarchar(260) NULL,
	data nvarchar(max) NULL
);
CREATE TABLE Hermes.EventInstance (
	orgCalendarScheduleId int NOT NULL,
	instanceTime datetime NULL
);
CREATE TABLE Hermes.EventInstanceHistory (
	orgCalendarScheduleId int NOT NULL,
	instanceTime datetime NULL
);

-- Administrators, sessions, access
CREATE TABLE administrators (
	adminName nvarchar(100) NOT NULL,
	adminType int NULL,
	firstName nvarchar(100) NULL,
	lastName nvarchar(100) NULL,
	lastAdminScopeStr nvarchar(100) NULL,
	partitionStr nvarchar(100) NULL
);
CREATE TABLE adminIdTab (
	adminId int NOT NULL,
	adminName nvarchar(100) NOT NULL,
	sessionId int NULL
);
CREATE TABLE appSession (
	appSessionId int NOT NULL,
	adminId int NULL,
	adminGroupId int NULL,
	partitionStr nvarchar(100) NULL,
	machineIdFil nvarchar(260) NULL,
	groupIdFil nvarchar(260) NULL,
	adminScopeStr nvarchar(100) NULL,
	rowPerPage int NULL,
	startRow int NULL,
	activeViewId int NULL,
	sessionexpiration datetime NULL
);
CREATE TABLE adminDefaults (
	adminName nvarchar(100) NOT NULL,
	tzMinOffset int NOT NULL DEFAULT 0,
	tzClientMinOffset int NULL,
	adminTimePref int NULL,
	vncFlags int NULL,
	kVncFlags int NULL
);
CREATE TABLE adminMachFil (
	adminId int NOT NULL,
	groupIdFil nvarchar(260) NULL
);
CREATE TABLE groupIdMap (
	groupId nvarchar(260) NOT NULL,
	adminName nvarchar(100) NULL,
	adminScopeFK nvarchar(100) NULL
);
CREATE TABLE machGroup (
	groupName nvarchar(260) NOT NULL,
	partitionId numeric(26,0) NULL
);
CREATE TABLE adminGroupAcl (
	adminId int NOT NULL,
	adminGroupId int NOT NULL
);
CREATE TABLE funcAccess (
	id int NOT NULL,
	adminGroupId int NOT NULL
);
CREATE TABLE funcList (
	id int NOT NULL,
	label nvarchar(260) NULL
);
-- One object with per-object access (the caller names its three tables): the object, its access
-- rows (an admin or admin group id) and the rows being edited, keyed by the editing admin's id.
CREATE TABLE sharedObject (
	ID int NOT NULL,
	name nvarchar(260) NULL,
	ShareAll bit NULL,
	ReadWrite int NULL
);
CREATE TABLE sharedObjectSecurity (
	ID int NOT NULL,
	AdminID int NOT NULL,
	ObjectType int NOT NULL
);
CREATE TABLE sharedObjectSecurityTemp (
	ID int NOT NULL,
	AdminID int NOT NULL,
	ObjectType int NOT NULL,
	ShareAll bit NULL,
	ReadWrite int NULL,
	TempRowIsShareValues bit NOT NULL
);
CREATE TABLE userLogon (
	agentGuid numeric(26,0) NOT NULL,
	loginName nvarchar(100) NULL,
	logonId nvarchar(100) NULL,
	tzMinOffset int NULL,
	sessionId int NULL
);
CREATE TABLE credential (
	agentGuid numeric(26,0) NOT NULL,
	userName nvarchar(100) NULL
);

-- Agents and machine lists
CREATE TABLE users (
	agentGuid numeric(26,0) NOT NULL,
	agentFlags int NULL,
	remoteControl int NULL,
	suspendAgent int NULL,
	adminContact nvarchar(260) NULL,
	timezoneOffset int NULL,
	showToolTip int NULL,
	toolTipNotes nvarchar(1000) NULL
);
CREATE TABLE userIpInfo (
	agentGuid numeric(26,0) NOT NULL,
	osType nvarchar(50) NULL,
	osInfo nvarchar(260) NULL,
	ipAddress nvarchar(50) NULL,
	connectionGatewayIp nvarchar(50) NULL,
	macAddr nvarchar(50) NULL,
	subnetMask nvarchar(50) NULL,
	defaultGateway nvarchar(50) NULL
);
CREATE TABLE agentState (
	agentGuid numeric(26,0) NOT NULL,
	online int NULL,
	transitionTime datetime NULL,
	checkinIpAddress nvarchar(50) NULL,
	primaryKServer nvarchar(260) NULL,
	secondaryKServer nvarchar(260) NULL
);
CREATE TABLE machNameTab (
	agentGuid numeric(26,0) NOT NULL,
	agentGuidStr nvarchar(26) NULL,
	displayName nvarchar(260) NULL,
	groupName nvarchar(260) NULL
);
CREATE TABLE machChecks (
	sessionAdminId int NOT NULL,
	agentGuid numeric(26,0) NOT NULL
);
CREATE VIEW vAgentLabel AS
	SELECT m.agentGuid, m.agentGuidStr, m.displayName, m.groupName, u.timezoneOffset, u.showToolTip, u.toolTipNotes,
		s.online, s.transitionTime,
		(SELECT TOP 1 l.loginName FROM userLogon l WHERE l.agentGuid = m.agentGuid) AS currentLogin
	FROM machNameTab m
	LEFT OUTER JOIN users u ON u.agentGuid = m.agentGuid
	LEFT OUTER JOIN agentState s ON s.agentGuid = m.agentGuid;

-- Site and server settings
CREATE TABLE siteParams (
	serverName nvarchar(100) NULL,
	VSAVersion int NULL,
	vsaCountry nvarchar(50) NULL,
	sessionPeriod int NULL,
	webServerAddr nvarchar(260) NULL
);
CREATE TABLE serverInfo (
	serverName nvarchar(100) NULL,
	userProfiles nvarchar(260) NULL,
	licenseCode nvarchar(100) NULL,
	serverIp nvarchar(50) NULL
);
CREATE TABLE partnerPref (
	partitionId numeric(26,0) NOT NULL,
	colorPalate nvarchar(50) NULL
);
CREATE TABLE kserverParams (
	paramName nvarchar(100) NOT NULL,
	paramValue nvarchar(4000) NULL
);
CREATE TABLE dlMaint (
	lowIp bigint NULL,
	highIp bigint NULL,
	fullN nvarchar(260) NULL
);
CREATE TABLE tempData (
	tempName nvarchar(260) NOT NULL,
	tempValue nvarchar(4000) NULL,
	expireTemp datetime NULL
);

-- Logs, alerts, events
CREATE TABLE adminLog (
	adminName nvarchar(100) NULL,
	eventTime datetime NULL,
	description nvarchar(1000) NULL
);
CREATE TABLE configLog (
	agentGuid numeric(26,0) NULL,
	eventTime datetime NULL,
	description nvarchar(1000) NULL
);
CREATE TABLE scriptlog (
	agentGuid numeric(26,0) NULL,
	eventTime datetime NULL,
	description nvarchar(1000) NULL,
	scriptName nvarchar(260) NULL,
	actionAdmin nvarchar(100) NULL,
	scriptId int NULL
);
CREATE TABLE errorLog (
	agentGuid numeric(26,0) NULL,
	eventTime datetime NULL,
	description nvarchar(1000) NULL
);
CREATE TABLE adminHistory (
	adminName nvarchar(100) NULL,
	tabName nvarchar(100) NULL,
	functionName nvarchar(100) NULL,
	functionId bigint NULL,
	eventTime datetime NULL
);
CREATE TABLE alertAction (
	id int IDENTITY(1,1) NOT NULL,
	alertType int NULL,
	alertTime datetime NULL
);
CREATE TABLE alertTuple (
	id int NOT NULL,
	tupleName nvarchar(100) NULL,
	tupleValue nvarchar(3000) NULL
);
CREATE TABLE applicationEvents (
	eventId int IDENTITY(1,1) NOT NULL,
	eventType uniqueidentifier NULL,
	eventDate datetime NULL,
	eventSummary nvarchar(1000) NULL,
	agentGuid numeric(26,0) NULL,
	sourceVersion nvarchar(50) NULL
);
CREATE TABLE applicationEventAttributes (
	eventId int NOT NULL,
	attributeName nvarchar(100) NULL,
	attributeValue nvarchar(4000) NULL
);
-- The event handler types the hosting server registers for each event type (EventHandlerDatabaseReader).
CREATE TABLE applicationEventHandlers (
	eventType uniqueidentifier NOT NULL,
	handlerType nvarchar(400) NOT NULL
);

-- KUSM module
CREATE TABLE kusmScriptAssignment (
	agentGuid numeric(26,0) NULL,
	scriptId int NULL
);
CREATE TABLE kusmParams (
	agentGuid numeric(26,0) NULL,
	migrationInstall int NULL,
	policyInstall int NULL
);
