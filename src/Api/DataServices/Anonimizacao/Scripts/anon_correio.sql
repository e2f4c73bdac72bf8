DROP PROCEDURE IF EXISTS {0}
GO
CREATE PROCEDURE {0}
AS
BEGIN
    UPDATE dbo.Entidade SET
        Designacao = dbo.fn_RGPD_Anonimiza(Designacao, CONCAT(N'Entidade ', Id)),
        Morada = dbo.fn_RGPD_Anonimiza(Morada, CONCAT(N'Morada ', Id)),
        Telefone = dbo.fn_RGPD_Anonimiza(Telefone, CAST(210000000 + Id AS NVARCHAR(9))),
        Telemovel = dbo.fn_RGPD_Anonimiza(Telemovel, CAST(910000000 + Id AS NVARCHAR(9))),
        Email = dbo.fn_RGPD_Anonimiza(Email, CONCAT(N'entidade', Id, N'@correio.invalid')),
        Fax = dbo.fn_RGPD_Anonimiza(Fax, CAST(220000000 + Id AS NVARCHAR(9))),
        NIF = dbo.fn_RGPD_Anonimiza(NIF, CAST(500000000 + Id AS NVARCHAR(9)));
    UPDATE dbo.Responsavel SET
        Nome = dbo.fn_RGPD_Anonimiza(Nome, CONCAT(N'Responsavel ', Id));
    UPDATE dbo.Logs SET
        Descricao = N'{{}}',
        CreatedBy = N'anonimo',
        IP = N'0.0.0.0';
END
