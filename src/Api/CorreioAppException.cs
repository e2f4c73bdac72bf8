/*
 * Exception that carries a Nancy HTTP status with its message; the bootstrapper's error handler
 * answers with that status for exceptions of exactly this type.
 */
using Nancy;
using System;

public class CorreioAppException : Exception
{
    public HttpStatusCode HttpStatus { get; private set; }

    /// <summary>
    /// Leaves HttpStatus at the enum's default value.
    /// </summary>
    public CorreioAppException()
        : base()
    {
    }

    public CorreioAppException(HttpStatusCode httpStatus, string message)
        : base(message) 
    {
        this.HttpStatus = httpStatus;
    }

    public CorreioAppException(HttpStatusCode httpStatus, string message, Exception inner)
        : base(message, inner) 
    {
        this.HttpStatus = httpStatus;
    }

}
