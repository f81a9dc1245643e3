-- Seed rows of the sample's BO database. CFGPathAPI "." is the sample folder, where run.sh starts the example.
INSERT INTO MSPAR (PARCOD, PARVAL) VALUES
   ('CFGPathAPI', '.'),
   ('CFGEmpresa', 'erp.db'),
   ('CFGToPCUserName', 'mobile'),
   ('CFGToPCPassword', 'secret'),
   ('CFGMoedaDefault', 'EUR'),
   ('CFGNaoIntegraProspectsNXT', '1');
