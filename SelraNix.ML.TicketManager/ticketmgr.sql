-- Schema of the ticket database (data\ticketmgr.mdb under ProductPath): the tables and columns
-- that the SQL of TMOleDB.cs and DalOleDBCore.cs names. Column types are Jet's type names.
-- tick_instime is the tmclock hour at which the ticket was added, tick_ttl its lifetime in hours.
CREATE TABLE ticketstore (tick_id TEXT PRIMARY KEY, tick_itemid TEXT, tick_key TEXT, tick_instime INTEGER, tick_ttl INTEGER);

-- The ticket manager's clock: one row, raised by one every hour.
CREATE TABLE tmclock (tmtime INTEGER);
INSERT INTO tmclock (tmtime) VALUES (0);
