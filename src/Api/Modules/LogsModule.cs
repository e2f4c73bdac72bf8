/*
 * Read-only routes that return every log entry and the list of log categories straight from
 * LogService, with Nancy serializing the returned collections for the client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;

namespace Correio.Api.Modules
{
    public class LogsModule : SecureNancyModule
    {
        private const string rootPath = "api/logs";

        public LogsModule()
        {
            Get[rootPath] = _ => GetLogs();
            Get["api/logs/categorias"] = _ => GetCategoriasLogs();
        }

        private IEnumerable<Logs> GetLogs()
        {
            return LogService.GetAllLogs();
        }

        private IEnumerable<String> GetCategoriasLogs()
        {
            return LogService.GetCategoriasLogs();
        }
    }
}
