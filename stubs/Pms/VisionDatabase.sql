-- The stand-in database's tables (stubs/ADODB.cs and stubs/Appcom.cs): only the columns that the
-- service's code reads or writes. The data is the user's.
CREATE TABLE practice (prac_id INTEGER PRIMARY KEY, name TEXT, practnum TEXT, auditflag INTEGER);
CREATE TABLE owners (id TEXT PRIMARY KEY, auditflag INTEGER, active INTEGER, person INTEGER);
CREATE TABLE staff (identity INTEGER PRIMARY KEY, mnemonic TEXT, title TEXT, forename1 TEXT, surname TEXT, prac_id INTEGER, inactive INTEGER, auditflag INTEGER);
CREATE TABLE patient (entity_id INTEGER PRIMARY KEY, title TEXT, forename1 TEXT, forename2 TEXT, surname TEXT, soundname TEXT, postcode TEXT, sex TEXT, nhs_no TEXT, dob DATETIME);
CREATE TABLE sessions (id INTEGER PRIMARY KEY, entity_id INTEGER, owner_id TEXT, description TEXT, auditflag INTEGER);
CREATE TABLE slotapp (global_seq INTEGER PRIMARY KEY, session_id INTEGER, slot_dt DATETIME, duration INTEGER, patient_id INTEGER, slot_type INTEGER, arrived_dt DATETIME, in_dt DATETIME, out_dt DATETIME);
