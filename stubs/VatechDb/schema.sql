-- Stand-in for the Vatech imaging database (PostgreSQL; the real one belongs to the Vatech program): only the tables
-- and columns that 006's count.sql and dose.sql read, with rows for the tries and tests of the DSP-IR report.
-- kerma: air kerma in mGy for the intraoral sensor (IOSensor), kerma-area product in Gy x cm2 for the others.
CREATE TABLE patient (pat_id integer PRIMARY KEY, pat_gender char(1) NOT NULL, pat_birth_date date NOT NULL);
CREATE TABLE exposure (exp_id serial PRIMARY KEY, pat_id integer NOT NULL REFERENCES patient,
  modality varchar(16) NOT NULL, exp_date timestamp NOT NULL, kerma numeric(12,4));

-- Rows for the last completed quarter (q = first day of this quarter), seen from the day this file is loaded.
-- Report of that quarter: patients IOSensor M >15: 1, F 1-5: 1, F >15: 1; Panoramic M 10-15: 1, M >15: 2,
-- F 5-10: 1; CBCT M >15: 1, F >15: 1. Dose IOSensor 1-5: 0.75, >15: 4.75; Panoramic 5-15: 0.13, >15: 0.22;
-- CBCT >15: 1.2. One exposure (kerma 9) falls in the quarter before and counts nowhere.
INSERT INTO patient SELECT p, g, q - a::interval
FROM (SELECT date_trunc('quarter', localtimestamp) AS q) t,
  (VALUES (1, 'M', '30 years 6 months'), (2, 'F', '40 years 6 months'), (3, 'F', '8 years 6 months'),
          (4, 'M', '12 years 6 months'), (5, 'F', '3 years 6 months'), (6, 'M', '50 years 6 months')) v(p, g, a);
INSERT INTO exposure (pat_id, modality, exp_date, kerma) SELECT p, m, q - d::interval, k
FROM (SELECT date_trunc('quarter', localtimestamp) AS q) t,
  (VALUES (1, 'IOSensor', '40 days 14 hours', 1.5), (1, 'IOSensor', '39 days 14 hours', 2.0),
          (1, 'Panoramic', '40 days 13 hours', 0.1), (1, 'IOSensor', '4 months', 9.0),
          (2, 'IOSensor', '30 days 14 hours', 1.25), (2, 'CBCT', '30 days 13 hours', 0.5),
          (3, 'Panoramic', '20 days 14 hours', 0.05), (4, 'Panoramic', '60 days 14 hours', 0.08),
          (5, 'IOSensor', '50 days 14 hours', 0.75), (6, 'CBCT', '80 days 14 hours', 0.7),
          (6, 'Panoramic', '9 hours', 0.12)) v(p, m, d, k);
