-- Reporting log database read by the dashboard statistics (MSAccessConnection, MSSqlConnection):
-- the tables and columns their SQL names.
CREATE TABLE log_in (date DATETIME);
CREATE TABLE log_out (date DATETIME);
CREATE TABLE log_as (date DATETIME, module_id INTEGER, action_id INTEGER);
