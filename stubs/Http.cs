// Stand-in for m.Http, the panel's (AMP's) web server library: the request members that the plugin implements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace m.Http
{
    public enum Method
    {
        GET,
        POST
    }

    public interface IHttpRequest
    {
        IPEndPoint RemoteEndPoint { get; }

        bool IsSecureConnection { get; }

        Method Method { get; }

        Uri Url { get; }

        string Path { get; }

        string Query { get; }

        IReadOnlyDictionary<string, string> PathVariables { get; }

        IReadOnlyDictionary<string, string> Headers { get; }

        string ContentType { get; }

        Stream Body { get; }
    }
}
