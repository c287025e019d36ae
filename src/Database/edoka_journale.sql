-- edoka_journale: the log tables written by the NLog database targets of NLog.config.
create table dbo.OnDocLog (logdate varchar(30), loglevel varchar(10), message text, herkunft varchar(200), zusatz text);
create table dbo.DocLog (logdate varchar(30), loglevel varchar(10), message text, herkunft varchar(200), dokumentid varchar(50), partnernr varchar(50), aktion varchar(200));
create table dbo.VersandstrasseLog (logdate varchar(30), loglevel varchar(10), message text, herkunft varchar(200), paketid varchar(50), partnernr varchar(50), aktion varchar(200));
