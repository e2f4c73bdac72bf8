/*
 * Serves school data over HTTP: GET returns the record from DadosEscolaService, and PUT binds the
 * request body to a DadosEscola and passes it, with the ip and user route segments, to Update.
 */
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using System;


namespace Correio.Api.Modules
{
	public class DadosEscolaModule : SecureNancyModule
	{
		private IRootPathProvider caminhoAPI;
		private const string rootPath = "api/dadosescola";

		public DadosEscolaModule(IRootPathProvider caminho)
		{
			caminhoAPI = caminho;
			
			Get[rootPath] = _ => GetDadosEscola();

			Put["api/dadosescola/{ip}/{user}"] = b => PutDadosEscola(b.ip, b.user);
		}
		

		private DadosEscola GetDadosEscola()
		{
			return DadosEscolaService.GetDadosEscola();
		}

		private Object PutDadosEscola(String ip, String user)
		{
			var item = this.Bind<DadosEscola>();
			DadosEscolaService.Update(item, ip, user);

			// Answers 200 with no model once Update returns.
			return Negotiate.WithStatusCode(HttpStatusCode.OK);
		}
	}
}
