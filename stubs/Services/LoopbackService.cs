// Part of the service stand-ins: answers HTTP requests on 127.0.0.1 with JSON, one at a time.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Stubs
{
    public abstract class LoopbackService : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        protected LoopbackService(int port, string path)
        {
            Url = $"http://127.0.0.1:{port}/{path}";
            mListener.Prefixes.Add(Url);
            mListener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void Dispose()
        {
            mListener.Close();
        }

        protected abstract (int, object) answer(NameValueCollection query);

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = mListener.GetContext(); } catch (Exception) { return; }

                (int status, object body) = answer(context.Request.QueryString);
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
