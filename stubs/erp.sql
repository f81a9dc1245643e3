-- Stand-in schema of the ERP's company database: the tables that the API stand-in keeps its
-- records in and that src/ reads and writes with its own SQL.
CREATE TABLE UTILIZADORES (
   LOGIN VARCHAR(50) NOT NULL PRIMARY KEY,
   PASSWORD VARCHAR(50)
);
