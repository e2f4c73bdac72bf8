// Replacement for Nancy 1.x (request side: Request, headers, multipart, files, dynamic values), written for this project.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Nancy.IO;

namespace Nancy.IO
{
    public class RequestStream : MemoryStream
    {
        internal RequestStream(byte[] data) : base(data, 0, data.Length, false, true) { }
    }
}

namespace Nancy
{
    public class Request
    {
        public string Method { get; }
        public string Path { get; }
        internal string RawPath { get; }
        public RequestHeaders Headers { get; }
        public dynamic Query { get; } = new DynamicDictionary();
        public dynamic Form { get; } = new DynamicDictionary();
        public RequestStream Body { get; }
        public IEnumerable<HttpFile> Files { get; }
        public string UserHostAddress { get; }

        internal Request(HttpRequest r)
        {
            Method = r.HttpMethod.ToUpperInvariant();
            var raw = r.RawUrl.Split('?')[0];
            var app = (r.ApplicationPath ?? "").TrimEnd('/');
            if (app.Length > 0 && raw.StartsWith(app, StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(app.Length);
            RawPath = "/" + raw.TrimStart('/');
            Path = Uri.UnescapeDataString(RawPath);
            Headers = new RequestHeaders(r.Headers, r.ContentType);
            UserHostAddress = r.UserHostAddress;
            foreach (string k in r.QueryString) if (k != null) Query[k] = r.QueryString[k];

            var ms = new MemoryStream();
            r.InputStream.CopyTo(ms);
            Body = new RequestStream(ms.ToArray());

            var files = new List<HttpFile>();
            var ct = Headers.ContentType;
            var m = Regex.Match(ct, "^multipart/form-data;.*boundary=(.*)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                foreach (var b in new HttpMultipart(Body, m.Groups[1].Value).GetBoundaries())
                    if (string.IsNullOrEmpty(b.Filename)) Form[b.Name] = new StreamReader(b.Value).ReadToEnd();
                    else files.Add(new HttpFile(b));
            }
            else if (ct.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var nv = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Body.ToArray()));
                foreach (string k in nv) if (k != null) Form[k] = nv[k];
            }
            Files = files;
        }
    }

    /// <summary>
    /// Only Authorization and ContentType are exposed here, whereas Nancy's RequestHeaders also
    /// offers Accept, UserAgent and other typed headers.
    /// </summary>
    public class RequestHeaders
    {
        private readonly NameValueCollection headers;
        private readonly string contentType;

        internal RequestHeaders(NameValueCollection headers, string contentType)
        {
            this.headers = headers;
            this.contentType = contentType;
        }

        public string Authorization => headers["Authorization"] ?? "";
        public string ContentType => headers["Content-Type"] ?? contentType ?? "";
    }

    /// <summary>
    /// Keeps only the content stream, whereas Nancy's HttpFile also carries the file name, the
    /// content type and the form field name.
    /// </summary>
    public class HttpFile
    {
        public HttpFile(HttpMultipartBoundary boundary)
        {
            Value = boundary.Value;
        }

        public Stream Value { get; }
    }

    public class HttpMultipart
    {
        private readonly byte[] data;
        private readonly byte[] delimiter;

        public HttpMultipart(Stream requestStream, string boundary)
        {
            if (requestStream.CanSeek) requestStream.Position = 0;
            var ms = new MemoryStream();
            requestStream.CopyTo(ms);
            if (requestStream.CanSeek) requestStream.Position = 0;
            data = ms.ToArray();
            delimiter = Encoding.ASCII.GetBytes("--" + boundary.Trim().Trim('"'));
        }

        public IEnumerable<HttpMultipartBoundary> GetBoundaries()
        {
            var parts = new List<HttpMultipartBoundary>();
            var crlf2 = Encoding.ASCII.GetBytes("\r\n\r\n");
            var pos = IndexOf(delimiter, 0);
            while (pos >= 0)
            {
                var start = pos + delimiter.Length;
                var next = IndexOf(delimiter, start);
                if (next < 0) break;
                var end = next >= 2 && data[next - 2] == '\r' && data[next - 1] == '\n' ? next - 2 : next;
                var headersEnd = IndexOf(crlf2, start);
                if (headersEnd >= 0 && headersEnd + 4 <= end)
                    parts.Add(new HttpMultipartBoundary(Encoding.UTF8.GetString(data, start, headersEnd - start),
                        new MemoryStream(data, headersEnd + 4, end - headersEnd - 4)));
                pos = next;
            }
            return parts;
        }

        private int IndexOf(byte[] what, int from)
        {
            for (var i = from; i <= data.Length - what.Length; i++)
            {
                var j = 0;
                while (j < what.Length && data[i + j] == what[j]) j++;
                if (j == what.Length) return i;
            }
            return -1;
        }
    }

    public class HttpMultipartBoundary
    {
        public HttpMultipartBoundary(string headers, Stream value)
        {
            Value = value;
            Name = Regex.Match(headers, "(?<![a-z])name=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
            Filename = Regex.Match(headers, "filename=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public string Filename { get; }
        public string Name { get; }
        public Stream Value { get; }
    }

    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get => new DynamicDictionaryValue(values.TryGetValue(name, out var v) ? v : null);
            set => values[name] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    /// <summary>
    /// Only string and int conversions exist here, whereas Nancy's DynamicDictionaryValue also
    /// converts to types such as bool, Guid and DateTime and offers HasValue.
    /// </summary>
    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value) { Value = value; }

        public object Value { get; }

        public static implicit operator string(DynamicDictionaryValue d) => d.Value?.ToString();
        public static implicit operator int(DynamicDictionaryValue d) => Convert.ToInt32(d.Value, CultureInfo.InvariantCulture);
        public override string ToString() => Value?.ToString();
    }
}
