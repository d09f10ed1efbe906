/*
 * A JSON request from the client: a method name, optional arguments, and an IFO file name with the
 * lines that the Run command writes out.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public class RequestFromClient
    {
        public string method_name { get; set; }
        public IList<object> method_args { get; set; }

        public string ifo_filename { get; set; }
        public IList<string> ifo_contents { get; set; }
    }
}
