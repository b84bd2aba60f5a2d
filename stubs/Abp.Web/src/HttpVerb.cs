// Stand-in for ASP.NET Boilerplate (Abp.Web.Common.dll): the HTTP verbs.
using System;

namespace Abp.Web
{
    [Flags]
    public enum HttpVerb
    {
        Get = 1,
        Post = 2,
        Put = 4,
        Delete = 8,
        Options = 16,
        Trace = 32,
        Head = 64,
        Patch = 128
    }
}
