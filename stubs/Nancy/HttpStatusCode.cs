// Replacement for Nancy 1.x (HttpStatusCode), written for this project.
namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200, Created = 201, Accepted = 202, NoContent = 204,
        MovedPermanently = 301, Found = 302, SeeOther = 303, NotModified = 304,
        BadRequest = 400, Unauthorized = 401, Forbidden = 403, NotFound = 404, MethodNotAllowed = 405,
        NotAcceptable = 406, Conflict = 409, UnsupportedMediaType = 415, UnprocessableEntity = 422, Locked = 423,
        InternalServerError = 500, NotImplemented = 501, ServiceUnavailable = 503
    }
}
