CREATE TABLE IF NOT EXISTS im1tpp (clinsysid integer NOT NULL, configured timestamp NOT NULL DEFAULT now());
INSERT INTO im1tpp (clinsysid) VALUES (@ClinSysID);
