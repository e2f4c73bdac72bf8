// Replacement for Nancy 1.x (HttpStatusCode), written for this project.
namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200, Created = 201, Accepted = 202,
        SeeOther = 303, TemporaryRedirect = 307,
        BadRequest = 400, Unauthorized = 401, NotFound = 404, Locked = 423,
        InternalServerError = 500
    }
}
