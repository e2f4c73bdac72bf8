using Nancy;
using Nancy.Security;

public class SecureNancyModule : NancyModule
{
    public SecureNancyModule()
    {
        // Stays ahead of the hook below, so anonymous requests are rejected before CurrentUser is
        // read.
        this.RequiresAuthentication();

        // o registo (Logs) guarda o utilizador autenticado e o endereço do pedido, não os {ip}/{user} da rota
        Before += contexto =>
        {
            contexto.Parameters["ip"] = contexto.Request.UserHostAddress;
            contexto.Parameters["user"] = contexto.CurrentUser.UserName;
            return null;
        };
    }
}
