/*
 * Base class for service tests that drives the real Web API routes in memory. The constructor
 * builds an HttpServer from WebApiConfig.Register and wraps it in an HttpClient, so requests never
 * reach the network. Card files are plain files in the working directory. The Put helpers write
 * them, and they are deleted in both the constructor and Dispose, so every test starts and ends
 * with no cards present. Subclasses send JSON through Send, Get or Post and get the parsed body
 * back from Read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorreRa.Tests
{
    /// <summary>
    /// 通过 WebApiConfig.Register 建立的 HTTP 管道调用服务。
    /// 读卡器上的卡片是当前目录中的卡片文件，每个测试前后都清除。
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        protected const string CardNumber = "A12345678";
        protected const string IdNo = "320102199001011234";
        protected static readonly byte[] Photo = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }.Concat(Encoding.ASCII.GetBytes("JFIF photo bytes of a small test picture")).ToArray();

        /// <summary>
        /// These are all the files a Put helper writes, and RemoveCards deletes only these names.
        /// </summary>
        private static readonly string[] CardFiles = { "idcard.txt", "sicard.txt", "ec.json", "photo.jpg" };
        private readonly HttpClient client;

        protected ServiceTest()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
            // Clearing here as well as in Dispose also removes files left behind by a run that
            // stopped before Dispose.
            RemoveCards();
        }

        public void Dispose()
        {
            RemoveCards();
            client.Dispose();
        }

        private static void RemoveCards()
        {
            foreach (var file in CardFiles)
            {
                // File.Delete does not throw when the file is absent, so a missing card is not an
                // error.
                File.Delete(file);
            }
        }

        #region 卡片文件

        protected static void PutSocialCard()
        {
            File.WriteAllText("sicard.txt", $"320100|{IdNo}|{CardNumber}|CID0001|张三|RESET|3.00|20200101|20300101|T001|D001|P0001\nBUSI90\n");
        }

        protected static void PutIdCard(bool withPhoto = true)
        {
            File.WriteAllText("idcard.txt", string.Join("\n",
                "name=李四", "sex=男", "nation=汉", "birthday=19900101", "idCode=" + IdNo,
                "address=江苏省南京市玄武区中山路1号", "department=南京市公安局玄武分局",
                "startDate=20200101", "endDate=20400101", "sexCode=1", "nationCode=01", "certType=",
                withPhoto ? "photo=photo.jpg" : ""));
            // The photo file is written even when withPhoto is false, so only the photo reference
            // is dropped and the last line is left empty.
            File.WriteAllBytes("photo.jpg", Photo);
        }

        protected static void PutEcCertificate()
        {
            File.WriteAllText("ec.json", "{\"idNo\":\"" + IdNo + "\",\"userName\":\"王五\",\"idType\":\"01\",\"ecToken\":\"TOKEN1\"," +
                "\"insuOrg\":\"320100\",\"ecIndexNo\":\"IDX1\",\"gender\":\"1\",\"birthday\":\"1990-01-01\"," +
                "\"nationality\":\"01\",\"email\":\"a@b.c\",\"extra\":\"SIGN\"}\n");
        }

        #endregion

        #region HTTP

        protected HttpResponseMessage Send(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            // This blocks on the async call, and the caller gets the response whatever its status
            // code.
            return client.SendAsync(request).Result;
        }

        protected JObject Get(string url)
        {
            return Read(Send(HttpMethod.Get, url));
        }

        protected JObject Post(string url, object body)
        {
            return Read(Send(HttpMethod.Post, url, body));
        }

        /// <summary>
        /// 响应的JSON；BadRequest(string) 的结果在其 Message 中
        /// </summary>
        protected static JObject Read(HttpResponseMessage response)
        {
            // This throws if the body is not a JSON object.
            var json = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // A body with no code but a Message is the error wrapper from BadRequest(string). Its
            // Message text is itself the service's JSON, so it is parsed again, and callers read
            // code the same way for success and refusal.
            return json["code"] == null && json["Message"] != null ? JObject.Parse((string)json["Message"]) : json;
        }

        #endregion
    }
}
