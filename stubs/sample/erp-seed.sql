-- Seed rows of the sample's company database.
INSERT INTO UTILIZADORES (LOGIN, PASSWORD) VALUES ('mobile', 'secret');
INSERT INTO MEIOSPAG (CODIGO, DOCBANCCLIENTE) VALUES ('NUM', ''), ('CHQ', 'CHQ'), ('TRF', 'TRF');
