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
