/*
 * Identity built from the Authorization header; the bootstrapper sets only UserName, leaving
 * Claims null.
 */
using System.Collections.Generic;
using Nancy.Security;

public class UserIdentity : IUserIdentity
{
    public string UserName { get; set; }

    public IEnumerable<string> Claims { get; set; }
}
