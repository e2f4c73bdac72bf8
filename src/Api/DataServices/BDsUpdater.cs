using System;
using System.Linq;
using ServiceStack.OrmLite;
using System.Reflection;
using System.Collections.Generic;
using ServiceStack.Data;
using Correio.ApiDal;
using System.Data;
using InovarMais.Core.Extensions;

namespace Correio.Api.DataServices
{
    public class BDsupdater
    {
        private int _pkEscola;

        public string Erro { get; private set; }

        public BDsupdater(int pkEscola)
        {
            _pkEscola = pkEscola;
        }

        public bool Run(int versaoBD = 0, bool forcar = false)
        {
            Erro = "";

            // corre todas as actualizações
            var iType = typeof(IUpdateBD);
            // Every non-interface type implementing IUpdateBD in that interface's assembly is
            // instantiated, so each one needs a parameterless constructor.
            var types = Assembly.GetAssembly(iType).GetTypes().Where(x => iType.IsAssignableFrom(x) && !x.IsInterface).ToList();

            var lstUpdateBD = new List<IUpdateBD>();

            foreach (var item in types)
            {
                var updater = (IUpdateBD)Activator.CreateInstance(item);
                lstUpdateBD.Add(updater);
            };

            // Updates run oldest CreatedOn first. The first exception stops the run, so later
            // updates do not run. It returns false, with Erro holding the database, date and
            // message.
            foreach (var updater in lstUpdateBD.OrderBy(x => x.CreatedOn))
            {
                try
                {
                    updater.Run(_pkEscola);
                }
                catch (Exception ex)
                {
                    // devolve o erro para o utilizador que está logado
                    // este processo nao deve estar dentro do running service
                    // excepto para tarefas que rodem num BD que contenha elmah (operação normal)

                    Erro = string.Join(" - ", new[] { updater.Bd.ToString() + " " + updater.CreatedOn.To_ddmmyyyyhhmmss(), ex.Message });
                    return false;
                }
            }
            return true;
        }

        internal string DaVersaoBaseDados()
        {
            string sversaoBD;
            // colocar muito cuidado com este query pois logo concatenado com nao muito a frente, e necessario por ordem decrescente versaoescola
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Versions are ordered numerically by their first two dot-separated parts, so
                // "2.10" sorts above "2.9". Parts after the second do not affect the order.
                sversaoBD = db.Query<string>(@"SELECT VersaoBD
FROM (
	SELECT VersaoBD, CAST(N'<x>' + REPLACE(VersaoBD,N'.',N'</x><x>') + N'</x>' AS XML) AS XMLVersao
	FROM Versao) AS T
ORDER BY XMLVersao.value('/x[1]','int') DESC, XMLVersao.value('/x[2]','int') DESC").FirstOrDefault();
            }
            // No rows or a blank value reports "0.0".
            if (!string.IsNullOrWhiteSpace(sversaoBD)) return sversaoBD;
            return "0.0";
        }
    }
}
