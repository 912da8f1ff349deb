-- Seed rows of the bank "LocalPointBank": the stand-in point bank on http://127.0.0.1:8089/.
-- Re-runnable: mysql -uroot < example/LocalPointBank.sql
-- RequestBody_Password and the RequestHeader value are AES ciphertext under the AESKey/AESIV of
-- example/App.config; stubs/PointBank/App.config expects the plain values.
USE CommerceFulfillment;

DELETE FROM DIYPointBank WHERE PointBankName = 'LocalPointBank';
INSERT INTO DIYPointBank (PointBankName, PointBankAddress, AuthenticationRequired, CertificateRequired)
VALUES ('LocalPointBank', 'http://127.0.0.1:8089/', TRUE, FALSE);
SET @bankId = LAST_INSERT_ID();

INSERT INTO DIYPointBankAttributes (DIYPointBankId, AttributeName, Value) VALUES
    (@bankId, 'PointBalanceUri', 'pointBalance'),
    (@bankId, 'PointBalanceServiceId', '101'),
    (@bankId, 'AccountInfoUri', 'accountInfo'),
    (@bankId, 'AccountInfoServiceId', '102'),
    (@bankId, 'RedeemPointsUri', 'redeemPoints'),
    (@bankId, 'RedeemPointsServiceId', '103'),
    (@bankId, 'ReturnPointsUri', 'returnPoints'),
    (@bankId, 'ReturnPointsServiceId', '104'),
    (@bankId, 'TimeOut', '10000'),
    (@bankId, 'RequestBody_UserName', 'adapter'),
    (@bankId, 'RequestBody_Password', 'X9dLqnjkMnOAXSNdJrp5rA=='),
    (@bankId, 'HasRequestHeaders', 'true'),
    (@bankId, 'RequestHeader', 'X-Api-Key|g/LKyInEnAelpjnGpd132Q==');
