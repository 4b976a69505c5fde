-- Sample ERP database for the SQL Server stand-in (MariaDB SQL): every table and column that
-- SolviLix's GenerateData reads, with a few rows in the month before the one it is loaded in,
-- and the login that src/App.config names.
DROP DATABASE IF EXISTS VeltedexERP;
DROP DATABASE IF EXISTS VeltedexSync;
CREATE DATABASE VeltedexERP;
USE VeltedexERP;
CREATE USER IF NOT EXISTS 'solvilix'@'127.0.0.1' IDENTIFIED BY 'Solvilix#1';
CREATE USER IF NOT EXISTS 'solvilix'@'localhost' IDENTIFIED BY 'Solvilix#1';
GRANT ALL PRIVILEGES ON *.* TO 'solvilix'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO 'solvilix'@'localhost';

SET @m = DATE_FORMAT(CURDATE() - INTERVAL 1 MONTH, '%Y-%m-01');

CREATE TABLE control (VeltedexCode int);
INSERT INTO control VALUES (4711);

CREATE TABLE modulename (mcaption nvarchar(50));
INSERT INTO modulename VALUES ('APOLLOTRADE');

CREATE TABLE SalePurchase2 (trntype nvarchar(3), vtype nvarchar(3), vno int, vdt datetime, slcd nvarchar(3), acno int, itemc int,
    qty decimal(18,2), Fqty decimal(18,2), ftrate decimal(18,2), netamt decimal(18,2), taxamt decimal(18,2), Disamt decimal(18,2),
    ScmperAmt decimal(18,2), Hsamt decimal(18,2), Dis decimal(18,2), scmper decimal(18,2), unit nvarchar(10), POrderno int, PSrlno int);
INSERT INTO SalePurchase2 VALUES
    ('SB', 'SB', 1, @m + INTERVAL 2 DAY, 'CL', 101, 1, 10, 2, 5, 55, 5, 2, 1, 0.5, 4, 2, 'STR', 501, 9001),
    ('SB', 'SB', 1, @m + INTERVAL 2 DAY, 'CL', 101, 2, 4, 0, 20, 84, 4, 0, 0, 0, 0, 0, 'BTL', 0, 9002),
    ('SB', 'SB', 2, @m + INTERVAL 9 DAY, 'CL', 101, 1, 6, 0, 5, 31.5, 1.5, 0, 0, 0, 0, 0, 'STR', 0, 9003),
    ('SB', 'SB', 3, @m + INTERVAL 11 DAY, 'SL', 102, 3, 8, 1, 12.5, 105, 5, 3, 2, 0, 3, 2, 'BOX', 0, 9004),
    ('SR', 'SR', 4, @m + INTERVAL 14 DAY, 'SL', 102, 3, 2, 0, 12.5, 25, 1, 0, 0, 0, 0, 0, 'BOX', 0, 9005),
    ('PB', 'PB', 7, @m + INTERVAL 5 DAY, 'PL', 201, 1, 50, 0, 3, 150, 0, 0, 0, 0, 0, 0, 'STR', 0, 9006);

CREATE TABLE Salepurchase1 (trntype nvarchar(3), vno int, vdt datetime, acno int, Status nvarchar(1));
INSERT INTO Salepurchase1 VALUES
    ('SB', 1, @m + INTERVAL 2 DAY, 101, ''), ('SB', 2, @m + INTERVAL 9 DAY, 101, ''),
    ('SB', 3, @m + INTERVAL 11 DAY, 102, ''), ('SB', 5, @m + INTERVAL 12 DAY, 102, 'C');

CREATE TABLE FifoManual (psrlno int, Cost decimal(18,3));
INSERT INTO FifoManual VALUES (9001, 3), (9002, 15), (9003, 3.5);

CREATE TABLE PorderCountUPD (Ordtype nvarchar(10));
INSERT INTO PorderCountUPD VALUES ('WEB'), ('APP'), ('WEB');

CREATE TABLE PorderUpd (ordno int, Odt datetime, acno int, itemc int, Qty decimal(18,2), srate decimal(18,2), uid nvarchar(10));
INSERT INTO PorderUpd VALUES (501, @m, 101, 1, 120, 5, 'WEB'), (502, @m + INTERVAL 1 DAY, 102, 3, 50, 12.5, 'APP');

CREATE TABLE FtpDataUpd (vtype nvarchar(3), vdt datetime, vno int, acno int, itemc int, qtyOrdered decimal(18,2),
    RefVtype nvarchar(3), refvdt datetime, refvno int);
INSERT INTO FtpDataUpd VALUES ('SB', @m + INTERVAL 11 DAY, 3, 102, 3, 45, 'SB', @m + INTERVAL 11 DAY, 3);

CREATE TABLE item (code int, name nvarchar(255), pack int, RopCode nvarchar(50), itemcat int, Compcode int, miscSettings nvarchar(255),
    opqty decimal(18,3), Costrate decimal(18,3), srate decimal(18,3), mrp decimal(18,3));
INSERT INTO item VALUES
    (1, 'Paracetamol 500', 10, 'R-1', 21, 7, 'Tablet', 10, 3, 5, 6.5),
    (2, 'Cough Syrup 100ml', 0, 'R-2', 22, 8, 'Syrup', 5, 15, 21, 25),
    (3, 'Vitamin C 250', 5, 'R-3', 21, 7, 'Tablet', 0, 8, 12.5, 14);

CREATE TABLE Company (Code int, Name nvarchar(255));
INSERT INTO Company VALUES (7, 'Sunrise Pharma'), (8, 'Medico Labs');

CREATE TABLE Acm (Code int, name nvarchar(255), Altercode nvarchar(20), slcd nvarchar(3), panel nvarchar(1), status nvarchar(10), WR nvarchar(1), Sman int);
INSERT INTO Acm VALUES (101, 'City Care Hospital', 'A101', 'CL', 'A', 'ROP', '', 31), (102, 'Green Cross Store', 'A102', 'SL', '', '', 'I', 31);

CREATE TABLE AcmExtra (Code int, pin int, custcat int);
INSERT INTO AcmExtra VALUES (101, 560001, 1), (102, 560002, 2);

CREATE TABLE Master (Code int, name nvarchar(100), altercode nvarchar(20), Slcd nvarchar(3));
INSERT INTO Master VALUES (21, 'Tablets', 'TAB', 'IC'), (22, 'Syrups', 'SYR', 'IC'), (31, 'Ravi Kumar', 'S31', 'SM');

CREATE TABLE Stockmst (vdt datetime, itemc int, qty decimal(18,3));
INSERT INTO Stockmst VALUES (@m, 1, 100), (@m + INTERVAL 19 DAY, 1, -16), (@m + INTERVAL 4 DAY, 3, 40), (@m + INTERVAL 40 DAY, 2, 7);
