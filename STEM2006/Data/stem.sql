CREATE TABLE logs (username TEXT, loginfo TEXT, [datetime] DATETIME DEFAULT (datetime('now', 'localtime')));
CREATE TABLE users (username TEXT, [password] TEXT, userlevel TEXT, usercode TEXT, utcode TEXT, utname TEXT);
CREATE TABLE role (rname TEXT, notes TEXT);
CREATE TABLE encrypt (code TEXT, info TEXT);
