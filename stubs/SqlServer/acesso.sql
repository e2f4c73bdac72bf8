-- Stand-in for the Inovar Acesso database (users and profiles of the Inovar applications), written for this project: the tables Migration20170308 uses.
CREATE TABLE Aplicacao (PK_Aplicacao INTEGER PRIMARY KEY AUTOINCREMENT, Nome VARCHAR(50) NOT NULL);
CREATE TABLE PerfilDaAplicacao (PK_PerfilDaAplicacao INTEGER PRIMARY KEY AUTOINCREMENT, Nome VARCHAR(50) NOT NULL, FK_Aplicacao INT NOT NULL REFERENCES Aplicacao (PK_Aplicacao));
CREATE TABLE UtilizadorNoPerfil (PK_UtilizadorNoPerfil INTEGER PRIMARY KEY AUTOINCREMENT, FK_Utilizador INT NOT NULL, FK_PerfilDaAplicacao INT NOT NULL REFERENCES PerfilDaAplicacao (PK_PerfilDaAplicacao), PodeApagar BIT NOT NULL DEFAULT 0);
CREATE TABLE Versao (PK_Versao INTEGER PRIMARY KEY AUTOINCREMENT, Versao VARCHAR(20) NOT NULL, CreatedOn DATETIME, CreatedBy VARCHAR(250), ModifiedOn DATETIME, ModifiedBy VARCHAR(250));
INSERT INTO Aplicacao (Nome) VALUES ('InovarAlunos');
INSERT INTO PerfilDaAplicacao (Nome, FK_Aplicacao) VALUES ('Supervisor', 1), ('Pessoal Administrativo', 1), ('Consulta', 1), ('Professor', 1);
INSERT INTO UtilizadorNoPerfil (FK_Utilizador, FK_PerfilDaAplicacao, PodeApagar) VALUES (1, 1, 1), (2, 2, 1), (3, 2, 0), (4, 3, 0), (5, 4, 0);
