-- Schema of the updater's database (MariaDB/MySQL): load it into the database that the registry's
-- "Database" value names, e.g.  mysql -uroot n1 < N1User_ExcelGet3.sql
CREATE TABLE N1User
( UserName VARCHAR(64) NOT NULL PRIMARY KEY
, SwRev DOUBLE NOT NULL
);

CREATE TABLE N1File
( SwRev DOUBLE NOT NULL
, DestFolder VARCHAR(255) NOT NULL
, FileName VARCHAR(255) NOT NULL
, FileSize INT NOT NULL
, FileDateTime DATETIME NOT NULL
);

DELIMITER //
-- First result: the SwRev of the user whose name _Status holds (Base64 of UTF-8), no row for an unknown name.
-- Second result: every file of the product.
CREATE PROCEDURE N1User_ExcelGet3
( IN _UserName TEXT
, IN _Password TEXT
, IN _Database TEXT
, IN _Status TEXT
, IN _RegistrationKey TEXT
, IN _UserIsAdminTF BIT
, IN _UserExpirationDate DATE
, IN _CurrentSoftwareRev DOUBLE
)
BEGIN
    SELECT SwRev FROM N1User WHERE UserName = CONVERT(FROM_BASE64(_Status) USING utf8mb4);
    SELECT SwRev, DestFolder, FileName, FileSize, FileDateTime FROM N1File;
END //
DELIMITER ;
