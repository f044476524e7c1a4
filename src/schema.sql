CREATE TABLE user_logged (token NVARCHAR(16) PRIMARY KEY, memberid NVARCHAR(50), administrator BIT NOT NULL DEFAULT 0);
CREATE TABLE messages (id INTEGER PRIMARY KEY, memberid NVARCHAR(50), membername NVARCHAR(100), message NVARCHAR(4000), readstatus BIT NOT NULL DEFAULT 0, msg_view BIT NOT NULL DEFAULT 0);
CREATE VIEW vwmessages AS SELECT id, memberid, membername, message, msg_view FROM messages;
