-- The example site's data: what the hosting server would hold for a small installation.
INSERT INTO siteParams (serverName, VSAVersion, sessionPeriod, webServerAddr) VALUES ('EXAMPLE', 9050312, 1800, '127.0.0.1');
INSERT INTO serverInfo (serverName, userProfiles, serverIp) VALUES ('EXAMPLE', 'example/App_Data/UserProfiles', '127.0.0.1');
INSERT INTO administrators (adminName, adminType, firstName, lastName) VALUES ('master', 2, 'Master', 'Admin');
INSERT INTO administrators (adminName, adminType, firstName, lastName) VALUES ('operator', 1, 'Standard', 'Admin');
INSERT INTO adminIdTab (adminId, adminName) VALUES (1001, 'master');
INSERT INTO adminIdTab (adminId, adminName) VALUES (1002, 'operator');
