-- Seed rows of the sample's company database.
INSERT INTO UTILIZADORES (LOGIN, PASSWORD) VALUES ('mobile', 'secret');
