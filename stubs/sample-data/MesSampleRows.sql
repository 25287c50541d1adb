-- Sample rows for the MES stand-in database (SQLite, made from 001's src/Resources/MesDatabase.sql).
-- U100 is in WIP only, U200 in MAMA only, U300 in both, U400 in WIP history only; JOB-1 has three steps.
INSERT INTO UNIT_ID_MAP VALUES ('U099', 'U100', '2026-01-05 08:00:00'), ('U100', 'U101', '2026-01-09 08:00:00');
INSERT INTO STATION VALUES ('ST-10', 'Assembly'), ('ST-20', 'Final test');
INSERT INTO MATERIAL VALUES ('MAT-A', 'Control board', 'FERT', 'BOARDS'), ('MAT-B', 'Housing', 'HALB', 'MECH'), ('MAT-C', 'Screw', 'ROH', 'MECH');
INSERT INTO WIPLOCK VALUES (12, 'QA hold', 'JOB-1', 'op1', 'Check solder joints', 'U300', '2026-01-07 10:00:00', NULL, NULL, NULL),
    (13, 'Order hold', 'JOB-1', 'op2', 'Waiting for parts', NULL, '2026-01-02 09:00:00', '2026-01-03 09:00:00', 'op3', 'Parts arrived');
INSERT INTO JOB VALUES ('JOB-1', 'PROD', 'ORD-4711', 'MAT-A', '02', 'PP-A', '5', '2025-12-01 00:00:00', 'Y', NULL, NULL, 'LINE-1', '2',
    'Rush order', '2025-12-20 12:00:00', '2026-01-02 06:00:00', '2026-01-20 18:00:00', '2026-01-02 07:00:00', NULL,
    100, 40, 35, 2, 0, 0, 35, 98, 'USR-1', 13, '2025-12-20 12:00:00', '2026-01-08 12:00:00');
INSERT INTO WIP VALUES ('U100', 'SERIAL', 'JOB-1', 0, 'S1', 'MAT-A', 'TEST', 'EQ-7', 'ST-20', 0, 0, 1, 0, '2026-01-05 08:00:00', '2026-01-08 11:00:00'),
    ('U300', 'SERIAL', 'JOB-1', 12, 'S1', 'MAT-A', 'ASSY', 'EQ-3', 'ST-10', 1, 0, 0, 0, '2026-01-06 08:00:00', '2026-01-07 10:00:00');
INSERT INTO WIP_HISTORY VALUES ('U100', 'SERIAL', 'JOB-1', 0, 'S1', 'MAT-A', 'ASSY', 'EQ-3', 'ST-10', 0, 0, 1, 0, '2026-01-05 08:00:00', '2026-01-06 09:00:00'),
    ('U400', 'SERIAL', 'JOB-1', 0, 'S1', 'MAT-A', 'TEST', 'EQ-7', 'ST-20', 0, 0, 1, 0, '2025-11-05 08:00:00', '2025-11-06 09:00:00');
INSERT INTO MAMA VALUES ('U200', 'MAMA_ID', 'MAT-B', 21, 'Returned by customer'), ('U300', 'MAMA_ID', 'MAT-B', 22, 'Rework');
INSERT INTO EVA_RUN VALUES ('U100', 1001, 1, '2026-01-08 09:00:00', 'SERIAL', 'MAT-A', 'PASS', 'TP-FT', '3', 'ST-20', 'TSW', '4.1', 'ATE', 'JOB-1'),
    ('U100', 1002, 1, '2026-01-08 10:00:00', 'SERIAL', 'MAT-A', 'FAIL', 'TP-FT', '3', 'ST-20', 'TSW', '4.1', 'ATE', 'JOB-1');
INSERT INTO EVA_RUN_HISTORY VALUES ('U100', 900, 1, '2025-12-30 09:00:00', 'SERIAL', 'MAT-A', 'P', 'TP-FT', '2', 'ST-20', 'TSW', '4.0', 'ATE', 'JOB-1');
INSERT INTO EVA_TEST VALUES ('U100', 1002, 1, 1, 0, 'T-VCC', 'Supply voltage', 5.02, 4.9, 5.1, 'P', 'FLOAT', 'V', NULL),
    ('U100', 1002, 1, 2, 0, 'T-CUR', 'Idle current', 0.31, 0.1, 0.25, 'F', 'FLOAT', 'A', 'over limit');
INSERT INTO EVA_TEXT VALUES ('U100', 1002, 1, 'Operator: op1; fixture F-2');
INSERT INTO BUILD VALUES ('U100', 'PART', 'P-1', 'SERIAL', 'MAT-C', '2026-01-05 09:00:00', NULL, '2026-01-05 09:00:00'),
    ('U100', 'SEMI', 'U200', 'MAMA_ID', 'MAT-B', '2026-01-05 10:00:00', '2026-01-06 10:00:00', '2026-01-06 10:00:00');
INSERT INTO CARRIER VALUES ('CAR-1', 'MAG', 'MAGAZINE-20', 12, 20, 1, 'Magazine 1', 'Board magazine, line 1', 'LINE-1', 'ACTIVE', 'SUP-9', 57, '2025-06-01 00:00:00');
INSERT INTO CARRIER_UNIT VALUES ('CAR-1', 'U100', 'SERIAL', '1', '2026-01-08 11:00:00', NULL), ('CAR-1', 'U098', 'SERIAL', '2', '2026-01-04 11:00:00', '2026-01-05 11:00:00');
INSERT INTO JOB_STEP VALUES ('JOB-1', 10, 'PP-A', 'G1', 'Assembly', 'OP-ASSY', 'Assemble board', 0, 1, 'Y', 'EQ-3', '2026-01-02 07:00:00', NULL, 38, 40, 40, 38, 2, 0, 40, 38, 'USR-1', 0, 'ATT-1', '2025-12-20 12:00:00', NULL),
    ('JOB-1', 20, 'PP-A', 'G1', 'Final test', 'OP-TEST', 'Functional test', 0, 1, 'Y', 'EQ-7', '2026-01-03 07:00:00', NULL, 35, 38, 38, 36, 0, 1, 38, 35, 'USR-1', 0, NULL, '2025-12-20 12:00:00', NULL),
    ('JOB-1', 30, 'PP-A', 'G2', 'Repair', 'OP-REP', 'Repair station', 0, 1, 'N', 'EQ-9', NULL, NULL, 0, 1, 0, 0, 0, 0, 0, 0, NULL, 0, NULL, '2025-12-20 12:00:00', NULL);
INSERT INTO JOB_STEP_MAP VALUES ('JOB-1', 10, 20, 'YIELD'), ('JOB-1', 20, 30, 'FAIL'), ('JOB-1', 30, 20, 'YIELD'), ('JOB-1', 10, 30, 'YieldAndFail');
