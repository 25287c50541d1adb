-- Sample rows for the ProductAnalyse stand-in database (SQLite behind the TDS stand-in, made from 001's
-- src/Resources/ProductAnalyseDatabase.sql). MAT-A has a name here; MAT-B is named only in MES.
INSERT INTO Material VALUES ('MAT-A', 'Control board, rev. 2');
INSERT INTO Users VALUES (1, 'Anna Smith'), (2, 'Ben Jones');
INSERT INTO FaultRecord VALUES (1, 'U100', 1, '2026-01-08 10:05:00', 'ST-20', 'Idle current too high', 'OPEN', 2, '2026-01-09 08:30:00', 'DONE', 'ANALYZED', 'Replaced C12'),
    (2, 'U100', 1, '2026-01-08 12:00:00', 'ST-20', 'Retest', 'OPEN', NULL, NULL, NULL, 'NEW', NULL);
