-- The example site's data: what the hosting server would hold for a small installation.
INSERT INTO siteParams (serverName, VSAVersion, sessionPeriod, webServerAddr) VALUES ('EXAMPLE', 9050312, 1800, '127.0.0.1');
INSERT INTO serverInfo (serverName, userProfiles, serverIp) VALUES ('EXAMPLE', 'example/App_Data/UserProfiles', '127.0.0.1');
INSERT INTO administrators (adminName, adminType, firstName, lastName) VALUES ('master', 2, 'Master', 'Admin');
INSERT INTO administrators (adminName, adminType, firstName, lastName) VALUES ('operator', 1, 'Standard', 'Admin');
INSERT INTO adminIdTab (adminId, adminName) VALUES (1001, 'master');
INSERT INTO adminIdTab (adminId, adminName) VALUES (1002, 'operator');
-- Administrator groups: funcAccess rows deny a function to a group (Live Connect remote control, 170100, to group 2).
INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (1001, 1);
INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (1002, 2);
INSERT INTO funcAccess (id, adminGroupId) VALUES (170100, 2);
-- One machine with the KUSM client installed and one KUSM action scheduled.
INSERT INTO kusmParams (agentGuid, migrationInstall, policyInstall) VALUES (123456789012345678, 0, 1);
INSERT INTO kusmScriptAssignment (agentGuid, scriptId) VALUES (123456789012345678, 1);
-- Two agents: one online with its address, credential and check-in servers, one offline with no address row.
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (555000000000000001, '555000000000000001', 'desk01.office', 'office');
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (555000000000000002, '555000000000000002', 'laptop02.office', 'office');
INSERT INTO users (agentGuid, agentFlags, remoteControl, suspendAgent, adminContact) VALUES (555000000000000001, 1, 5, 0, 'help@office.example');
INSERT INTO users (agentGuid, agentFlags, remoteControl, suspendAgent, adminContact) VALUES (555000000000000002, 0, 1, 1, NULL);
INSERT INTO agentState (agentGuid, online, checkinIpAddress, primaryKServer, secondaryKServer) VALUES (555000000000000001, 1, '127.0.0.1', '127.0.0.1', '127.0.0.2');
INSERT INTO agentState (agentGuid, online) VALUES (555000000000000002, 0);
INSERT INTO userIpInfo (agentGuid, osType, ipAddress, macAddr, subnetMask, defaultGateway) VALUES (555000000000000001, 'XP', '127.0.0.11', '00-11-22-33-44-55', '255.0.0.0', '127.0.0.1');
INSERT INTO credential (agentGuid, userName) VALUES (555000000000000001, 'OFFICE\backup');
-- The administrators' preferences, a capability by name (denied to group 2) and a server parameter.
INSERT INTO adminDefaults (adminName, tzMinOffset, tzClientMinOffset, adminTimePref, vncFlags, kVncFlags) VALUES ('master', 60, -60, 1, 1, 1);
INSERT INTO funcList (id, label) VALUES (170100, 'Remote Control');
INSERT INTO partnerPref (partitionId, colorPalate) VALUES (1, '6');
INSERT INTO kserverParams (paramName, paramValue) VALUES ('vncPort', '5900');
-- One object shared per object: master (1001) has chosen to share it with the operator (1002) and group 1.
INSERT INTO sharedObject (ID, name, ShareAll, ReadWrite) VALUES (1, 'Nightly backup report', 0, 0);
INSERT INTO sharedObjectSecurityTemp (ID, AdminID, ObjectType, ShareAll, ReadWrite, TempRowIsShareValues) VALUES (1001, 0, 7, 0, 1, 1);
INSERT INTO sharedObjectSecurityTemp (ID, AdminID, ObjectType, ShareAll, ReadWrite, TempRowIsShareValues) VALUES (1001, 1002, 7, 0, 0, 0);
INSERT INTO sharedObjectSecurityTemp (ID, AdminID, ObjectType, ShareAll, ReadWrite, TempRowIsShareValues) VALUES (1001, 1, 7, 0, 0, 0);
-- Machines in two groups; the master's groups (and scope Master) are all ('*'), the operator's (scope Office) only example.office.
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (100000000000000001, '100000000000000001', 'pc1.office', 'example.office');
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (100000000000000002, '100000000000000002', 'pc2.office', 'example.office');
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (100000000000000003, '100000000000000003', 'pc3.office', 'example.office');
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (100000000000000004, '100000000000000004', 'srv1.servers', 'example.servers');
INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (100000000000000005, '100000000000000005', 'srv2.servers', 'example.servers');
INSERT INTO users (agentGuid) SELECT agentGuid FROM machNameTab WHERE groupName LIKE 'example.%';
INSERT INTO agentState (agentGuid, online) SELECT agentGuid, 1 FROM machNameTab WHERE groupName LIKE 'example.%';
INSERT INTO machGroup (groupName, partitionId) VALUES ('office', 1);
INSERT INTO machGroup (groupName, partitionId) VALUES ('example.office', 1);
INSERT INTO machGroup (groupName, partitionId) VALUES ('example.servers', 1);
UPDATE administrators SET lastAdminScopeStr = 'Master' WHERE adminName = 'master';
UPDATE administrators SET lastAdminScopeStr = 'Office' WHERE adminName = 'operator';
INSERT INTO groupIdMap (groupId, adminName, adminScopeFK) VALUES ('*', 'master', 'Master');
INSERT INTO groupIdMap (groupId, adminName, adminScopeFK) VALUES ('example.office', 'operator', 'Office');
-- Backup: desk01 has backup installed; its newest backup is a full that started and is waiting for its log
-- (job=backupDone, then job=verifyDone, read the files in example/App_Data/UserProfiles/555000000000000001/Audit).
INSERT INTO backupParams (agentGuid, imageLoc, autoVerifyVol, fullBackupCnt, postCondition) VALUES (555000000000000001, '\\nas\images', 1, 0, 1);
INSERT INTO backupStatus (backupParamsId, statusType, backupType, startTime, completeTime, fullBakIndex) VALUES (1, 0, 'ful', '2024-01-01 01:00:00.000', '2024-01-01 01:30:00.000', 1);
-- Offsite: srv1.servers is an offsite server; srv2.servers is its client (a local server) uploading its status from 127.0.0.1.
INSERT INTO offsiteSrvr (agentGuid, dirPath) VALUES (100000000000000004, 'E:\Offsite');
-- Its replication window is the whole day, every day (minute 0 to 1440), and nothing is left to upload until its first status.
INSERT INTO offsiteClient (agentGuid, offsiteMachGuid, dirPath, bytesRemaining,
	sunStartMin, monStartMin, tueStartMin, wedStartMin, thuStartMin, friStartMin, satStartMin,
	sunEndMin, monEndMin, tueEndMin, wedEndMin, thuEndMin, friEndMin, satEndMin)
	VALUES (100000000000000005, 100000000000000004, 'D:\LocalServer', 0, 0, 0, 0, 0, 0, 0, 0, 1440, 1440, 1440, 1440, 1440, 1440, 1440);
INSERT INTO userIpInfo (agentGuid, ipAddress) VALUES (100000000000000005, '127.0.0.1');
-- Backup passwords: two logged for desk01 (job=backupFacts answers the newer).
INSERT INTO backupPassLog (agentGuidProtected, backupPass, eventTime) VALUES (555000000000000001, 'first-pass', '2024-01-01');
INSERT INTO backupPassLog (agentGuidProtected, backupPass, eventTime) VALUES (555000000000000001, 'second-pass', '2024-06-01');
-- Countries: one address range (192.0.2.0-192.0.2.255), and the site's own country for addresses outside it.
INSERT INTO dlMaint (lowIp, highIp, fullN) VALUES (3221225984, 3221226239, 'United Kingdom');
UPDATE siteParams SET vsaCountry = 'United States';
-- The example's event type: AgentLogEventHandler writes each event of it to its agent's log (errorLog).
INSERT INTO applicationEventHandlers (eventType, handlerType) VALUES ('5d3c7f0e-8a41-4b6e-9c2d-1f0a7b3e6d54', 'Example.AgentLogEventHandler, Example');
