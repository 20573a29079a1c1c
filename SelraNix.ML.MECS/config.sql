-- Schema of the configuration database (the tables and columns that the SQL of Configuration.CS
-- names), with the single rows that its updates expect. Column types are Jet's type names.
CREATE TABLE tb_general (id TEXT PRIMARY KEY, pickupdirectorypath TEXT, replaydirectorypath TEXT);
INSERT INTO tb_general (id, pickupdirectorypath, replaydirectorypath) VALUES ('<General>', '', '');

CREATE TABLE tb_exchenv (id TEXT PRIMARY KEY, modexch INTEGER, modrole INTEGER, ismailboxserver BIT, ishubtransportserver BIT, isedgeserver BIT, isunifiedmessagingserver BIT, isclientaccessserver BIT);
INSERT INTO tb_exchenv VALUES ('exchenv', 0, 0, 0, 0, 0, 0, 0);

CREATE TABLE registration (serial_number TEXT);

CREATE TABLE dledb (id INTEGER PRIMARY KEY, dbbackend INTEGER, dbtype INTEGER, dbpath TEXT, dbserver TEXT, dbdatabase TEXT, dbuser TEXT, dbpass TEXT, enableretention INTEGER, retentionperiod INTEGER);
INSERT INTO dledb VALUES (1, 0, 0, '', '', '', '', '', 0, 0);
INSERT INTO dledb VALUES (2, 0, 0, '', '', '', '', '', 0, 0);
INSERT INTO dledb VALUES (3, 0, 0, '', '', '', '', '', 0, 0);

CREATE TABLE administrator (object_id TEXT);

-- One row; the columns in the order of the AdminDigest and UserDigest values.
CREATE TABLE digest (admin_enable BYTE, admin_schedule BYTE, admin_beginat BYTE, admin_date BYTE, admin_sendtotal BYTE, admin_sendspamtableb BYTE,
	user_enable BYTE, user_schedule BYTE, user_beginat BYTE, user_date BYTE, user_sendtotal BYTE, user_sendspamtableb BYTE, user_includeusers BYTE);
INSERT INTO digest VALUES (0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);

CREATE TABLE digest_recipients (id INTEGER PRIMARY KEY, email TEXT);

CREATE TABLE log_settings (EnableLogRot INTEGER, LogRotCriteria INTEGER, LogRotTimePeriod INTEGER, LogRotSizeAmount INTEGER);
INSERT INTO log_settings VALUES (0, 0, 0, 0);

CREATE TABLE quarantine (dbpath TEXT, maintenancedays INTEGER, userquarenabled INTEGER, userquarpreview INTEGER,
	userquarschedmon TEXT, userquarschedtue TEXT, userquarschedwed TEXT, userquarschedthu TEXT, userquarschedfri TEXT, userquarschedsat TEXT, userquarschedsun TEXT,
	userquaruseusersinlist INTEGER, siteid INTEGER, virtualdirname TEXT, lastsentdigest DATETIME, quarurl TEXT);
INSERT INTO quarantine (dbpath, maintenancedays, userquarenabled, userquarpreview, userquaruseusersinlist, siteid, virtualdirname, quarurl) VALUES ('', 0, 0, 0, 0, 1, '', '');

CREATE TABLE quarantineuserlist (id INTEGER PRIMARY KEY, email TEXT);
CREATE TABLE quarantineadmins (id INTEGER PRIMARY KEY, email TEXT);

CREATE TABLE dns_server (id INTEGER PRIMARY KEY, name TEXT, use_default INTEGER);

CREATE TABLE proxy_settings (id INTEGER PRIMARY KEY, proxy_enabled INTEGER, proxy_address TEXT, proxy_port INTEGER, use_credentials INTEGER, proxy_username TEXT, proxy_password TEXT, proxytype INTEGER);
INSERT INTO proxy_settings VALUES (1, 0, '', 0, 0, '', '', 0);

CREATE TABLE edt (id INTEGER PRIMARY KEY, notperimetersmtp INTEGER, usemaxperimeters INTEGER);
INSERT INTO edt VALUES (1, 0, 0);

CREATE TABLE perimetersmtpservers (id INTEGER PRIMARY KEY, ip TEXT, description TEXT);

CREATE TABLE domain_list (id INTEGER PRIMARY KEY, entry TEXT, description TEXT);

CREATE TABLE antispam2_whitelist (id INTEGER PRIMARY KEY, entry TEXT COLLATE NOCASE, type INTEGER, description TEXT);

CREATE TABLE move_to_exchange (id INTEGER PRIMARY KEY, Username TEXT, Password TEXT);
INSERT INTO move_to_exchange VALUES (1, '', '');

CREATE TABLE actions (id INTEGER PRIMARY KEY, stringid TEXT COLLATE NOCASE, actionsflag INTEGER, forwardtoemail TEXT, movetofolder TEXT);

CREATE TABLE ls_settings (id INTEGER PRIMARY KEY, listname TEXT, [domain] TEXT);

CREATE TABLE plugingroups (id INTEGER PRIMARY KEY, enabled INTEGER);
CREATE TABLE plugingroupmembership (pluginid INTEGER, plugingroupid INTEGER);

-- Public folder training (SelraNix.ML.AST.WdPFolders' ConfigDB.cs): the WebDAV server and account (the password in the stored-password
-- encoding), the training switch (on when enabled and select_pf 3), the token files and the antispam lists.
CREATE TABLE webdav_settings (url TEXT, username TEXT, [password] TEXT, [domain] TEXT);
INSERT INTO webdav_settings VALUES ('http://127.0.0.1:8086/public/', '', '', '');
CREATE TABLE pf_config (enabled INTEGER, timeout INTEGER, select_pf INTEGER);
INSERT INTO pf_config VALUES (0, 30, 0);
CREATE TABLE antispam2_spamfilter (ham_tok_file TEXT, spam_tok_file TEXT);
INSERT INTO antispam2_spamfilter VALUES ('hamtokens.dat', 'spamtokens.dat');
CREATE TABLE antispam2_blacklist (id INTEGER PRIMARY KEY, entry TEXT COLLATE NOCASE, type INTEGER, description TEXT);
