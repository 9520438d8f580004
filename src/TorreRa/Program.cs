/*
 * Starts the card-reading service: it makes sure jiangsu_config.txt exists beside the executable,
 * registers the Web API routes on an in-process HttpServer, and feeds it requests from an
 * HttpListener bound to the BaseAddress setting. Requests are handled one at a time on the main
 * thread, and Serve converts each one into an HttpRequestMessage and writes the result back.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace TorreRa
{
    /// <summary>
    /// 读卡服务启动程序
    /// 以 HttpListener 监听本机地址，把请求交给 Web API 的 HttpServer 处理
    /// </summary>
    public class Program
    {
        /// <summary>
        /// 程序入口
        /// </summary>
        public static void Main(string[] args)
        {
            #region 江苏医保配置文件

            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jiangsu_config.txt");
            // An existing file is kept as it is; only a missing one is written with defaults.
            if (!File.Exists(configPath))
            {
                JiangSuSocialCardBusiness.JiangSuConfig.GenerateDefaultConfigFile(configPath);
            }

            #endregion

            #region Web API 配置与监听

            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // HttpMessageInvoker calls the Web API pipeline directly, with no second network
            // listener.
            var invoker = new HttpMessageInvoker(new HttpServer(config));

            var baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            var listener = new HttpListener();
            listener.Prefixes.Add(baseAddress);
            listener.Start();
            Console.WriteLine("读卡服务已启动，监听地址: " + baseAddress);

            #endregion

            // 逐个处理请求
            while (true)
            {
                // GetContext blocks until a request arrives, so the next request waits until Serve
                // returns.
                var context = listener.GetContext();
                try
                {
                    Serve(invoker, context);
                }
                catch (Exception ex)
                {
                    // 出错的请求断开连接，服务继续运行
                    Console.WriteLine("请求处理异常: " + ex.Message);
                    // Abort drops the connection without a response, and the loop keeps serving.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// 把一个监听到的请求转为 HttpRequestMessage 交给 Web API，并写回状态、类型和内容
        /// </summary>
        private static void Serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            // Only the method, the URL, the body and the Content-Type are carried over, not the
            // other request headers.
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
            if (context.Request.HasEntityBody)
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                request.Content = new ByteArrayContent(body.ToArray());
                if (context.Request.ContentType != null)
                {
                    // TryAddWithoutValidation keeps a Content-Type that strict parsing would
                    // reject instead of throwing.
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                }
            }

            // .Result blocks until the pipeline finishes, and only the status, content type and
            // body are copied back.
            using (var response = invoker.SendAsync(request, CancellationToken.None).Result)
            {
                context.Response.StatusCode = (int)response.StatusCode;
                if (response.Content != null)
                {
                    context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                    var bytes = response.Content.ReadAsByteArrayAsync().Result;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            context.Response.Close();
        }
    }
}
