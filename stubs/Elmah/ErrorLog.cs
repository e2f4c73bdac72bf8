// Replacement for ELMAH (Elmah namespace), written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Elmah
{
    public delegate IServiceProvider ServiceProviderQueryHandler(object context);

    public static class ServiceCenter
    {
        public static ServiceProviderQueryHandler Current { get; set; }
    }

    public class Error
    {
        public string ApplicationName, Type, Message, Detail;
        public DateTime Time;
    }

    public abstract class ErrorLog
    {
        public string ApplicationName { get; set; }

        public abstract void Log(Error error);

        // erros registados, os mais recentes primeiro
        public abstract IList<Error> GetErrors();

        public static ErrorLog GetDefault(object context)
        {
            // With no ServiceCenter.Current handler set, this gives null and Raise logs nothing;
            // ELMAH instead falls back to its default provider, which builds the log from
            // configuration.
            return ServiceCenter.Current?.Invoke(context)?.GetService(typeof(ErrorLog)) as ErrorLog;
        }
    }

    // cada erro num ficheiro XML da pasta indicada
    public class XmlFileErrorLog : ErrorLog
    {
        public string LogPath { get; }

        public XmlFileErrorLog(string logPath)
        {
            LogPath = logPath;
        }

        public override void Log(Error error)
        {
            Directory.CreateDirectory(LogPath);
            var nome = "error-" + error.Time.ToUniversalTime().ToString("yyyy-MM-ddHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".xml";
            new XElement("error",
                new XAttribute("application", error.ApplicationName ?? ""),
                new XAttribute("type", error.Type ?? ""),
                new XAttribute("message", error.Message ?? ""),
                new XAttribute("time", error.Time.ToUniversalTime().ToString("o")),
                new XElement("detail", error.Detail ?? "")).Save(Path.Combine(LogPath, nome));
        }

        /// <summary>
        /// Returns every stored error in one list, whereas ELMAH's GetErrors is paged: it takes a
        /// page index and a page size and fills a collection it is given.
        /// </summary>
        public override IList<Error> GetErrors()
        {
            if (!Directory.Exists(LogPath))
                return new List<Error>();
            return Directory.GetFiles(LogPath, "error-*.xml").Select(XElement.Load).Select(x => new Error
            {
                ApplicationName = (string)x.Attribute("application"),
                Type = (string)x.Attribute("type"),
                Message = (string)x.Attribute("message"),
                Time = ((DateTime)x.Attribute("time")).ToLocalTime(),
                Detail = (string)x.Element("detail")
            }).OrderByDescending(e => e.Time).ToList();
        }
    }

    public class ErrorSignal
    {
        private readonly object _context;

        private ErrorSignal(object context)
        {
            _context = context;
        }

        public static ErrorSignal FromCurrentContext()
        {
            return new ErrorSignal(HttpContext.Current);
        }

        public void Raise(Exception e)
        {
            var log = ErrorLog.GetDefault(_context);
            log?.Log(new Error
            {
                ApplicationName = log.ApplicationName,
                Type = e.GetType().FullName,
                Message = e.Message,
                Detail = e.ToString(),
                Time = DateTime.Now
            });
        }
    }
}
