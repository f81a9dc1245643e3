-- Seed rows of the sample's BO database. CFGPathAPI "." is the sample folder, where run.sh starts the example.
INSERT INTO MSPAR (PARCOD, PARVAL) VALUES
   ('CFGPathAPI', '.'),
   ('CFGEmpresa', 'erp.db'),
   ('CFGToPCUserName', 'mobile'),
   ('CFGToPCPassword', 'secret'),
   ('CFGMoedaDefault', 'EUR'),
   ('CFGNaoIntegraProspectsNXT', '1');

INSERT INTO MSPAR (PARCOD, PARVAL) VALUES
   ('CFGBalcaoEmp', '0001'),
   ('CFGNContaEmp', '000123456789'),
   ('CFGBancoEmp', 'CGD');

INSERT INTO MSDOC (DOCCOD, DOCNOM, DOCERP, DOCLigaContab) VALUES
   ('RC', 'Recibo', 'REC', 1),
   ('FT', 'Fatura', 'FAC', 0),
   ('NC', 'Nota de crédito', 'NCR', 0);

INSERT INTO MSPAR (PARCOD, PARVAL) VALUES
   ('CFGIVAInc', '0'),
   ('CFGIVALocal', '1');

INSERT INTO MSDBP (DBPNUM, DBPTIP, DBPSRV, DBPDBN, DBPUSR, DBPPWD) VALUES (2, '2', 'localhost', 'erp', 'mobile', 'secret');
