using Nancy;
using Nancy.Security;

public class SecureNancyModule : NancyModule
{
    public SecureNancyModule()
    {
        this.RequiresAuthentication();
    }
}
