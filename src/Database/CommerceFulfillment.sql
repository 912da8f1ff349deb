-- CommerceFulfillment database for MariaDB: the point bank settings the adapter reads.
-- Re-runnable: mysql -uroot < src/Database/CommerceFulfillment.sql
CREATE DATABASE IF NOT EXISTS CommerceFulfillment;

-- The login of the App.config connection strings (TCP needs a password login).
CREATE USER IF NOT EXISTS 'pointbank'@'localhost' IDENTIFIED BY 'pointbank';
CREATE USER IF NOT EXISTS 'pointbank'@'127.0.0.1' IDENTIFIED BY 'pointbank';
GRANT ALL PRIVILEGES ON CommerceFulfillment.* TO 'pointbank'@'localhost';
GRANT ALL PRIVILEGES ON CommerceFulfillment.* TO 'pointbank'@'127.0.0.1';

USE CommerceFulfillment;

CREATE TABLE IF NOT EXISTS DIYPointBank (
    DIYPointBankId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PointBankName VARCHAR(100) NOT NULL UNIQUE,
    PointBankAddress VARCHAR(500) NOT NULL,
    AuthenticationRequired BOOLEAN NOT NULL DEFAULT FALSE,
    CertificateRequired BOOLEAN NOT NULL DEFAULT FALSE
);

-- A name may repeat (RequestHeader); rows are read in the order they were stored.
CREATE TABLE IF NOT EXISTS DIYPointBankAttributes (
    DIYPointBankAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DIYPointBankId INT NOT NULL,
    AttributeName VARCHAR(100) NOT NULL,
    AttributeCode VARCHAR(100) NULL,
    Value VARCHAR(2000) NULL,
    FOREIGN KEY (DIYPointBankId) REFERENCES DIYPointBank (DIYPointBankId) ON DELETE CASCADE
);

DELIMITER //

CREATE OR REPLACE PROCEDURE DIYPointBank_List(IN PointBankName VARCHAR(100))
BEGIN
    SELECT b.DIYPointBankId, b.PointBankName, b.PointBankAddress, b.AuthenticationRequired, b.CertificateRequired
    FROM DIYPointBank b
    WHERE b.PointBankName = PointBankName;
END //

CREATE OR REPLACE PROCEDURE DIYPointBankAttributes_List(IN DIYPointBankId INT)
BEGIN
    SELECT a.DIYPointBankId, a.AttributeName, a.AttributeCode, a.Value
    FROM DIYPointBankAttributes a
    WHERE a.DIYPointBankId = DIYPointBankId
    ORDER BY a.DIYPointBankAttributeId;
END //

DELIMITER ;
