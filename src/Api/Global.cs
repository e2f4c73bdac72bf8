using System.Web;

namespace Correio.Api
{
    // Aplicação ASP.NET do projeto: VersaoModule lê a versão da assembly a partir deste tipo.
    public class Global : HttpApplication
    {
    }
}
