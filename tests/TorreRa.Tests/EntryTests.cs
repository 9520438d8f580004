/*
 * Drives the running service over HTTP to check startup and the api/entry read types backed by
 * SSCard.dll and NationECCode.dll. Each test prepares the media it needs with the base class's Put
 * helpers, calls Get, and checks the code (200 or 1001). It also checks the form of data:
 * ^-separated standard strings for cards and JSON text for certificate and face reads.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TorreRa.Tests
{
    /// <summary>
    /// 启动，以及 api/entry 的国家医保读卡器（SSCard.dll）和电子凭证（NationECCode.dll）读卡类型
    /// </summary>
    public class EntryTests : ServiceTest
    {
        [Fact]
        public void ServiceStartsWritesJiangSuConfigAndAnswers()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jiangsu_config.txt");
            // The existing config is saved and deleted so that Main must write a fresh default
            // one, and it is restored in finally.
            var saved = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
            var console = Console.Out;
            var output = new StringWriter();
            File.Delete(configPath);
            // Synchronized because Main writes to the console from its own thread.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // Runs on a background thread because Main never returns and must not keep the
                // test process alive.
                new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
                using (var http = new HttpClient { BaseAddress = new Uri("http://localhost:9000/") })
                {
                    string health = null;
                    // Polls up to 100 times, 100 ms apart (about 10 seconds), and a refused
                    // request surfaces from .Result as an AggregateException. If the service never
                    // answers, health stays null and the parse below fails the test.
                    for (int i = 0; i < 100 && health == null; i++)
                    {
                        try { health = http.GetStringAsync("readcard/huashi/health").Result; }
                        catch (AggregateException) { Thread.Sleep(100); }
                    }
                    Assert.Equal("运行中", (string)JObject.Parse(health)["status"]);
                    Assert.Equal("华视电子身份证读卡器", (string)JObject.Parse(http.GetStringAsync("readcard/huashi/help").Result)["device"]);
                }
                Assert.Contains("http://localhost:9000/", output.ToString());
                // The generated default file must contain an IP= entry.
                Assert.Contains("IP=", File.ReadAllText(configPath));
            }
            finally
            {
                Console.SetOut(console);
                if (saved != null)
                {
                    File.WriteAllText(configPath, saved);
                }
            }
        }

        [Fact]
        public void SiCardGivesTheSocialCardStandardString()
        {
            PutSocialCard();
            var result = Get("api/entry?param=sicard");
            Assert.Equal(200, (int)result["code"]);
            var fields = ((string)result["data"]).Split('^');
            // 13 fields as in the social-card format, with dates in the device's yyyyMMdd form,
            // for example 20200101 in field 7.
            Assert.Equal(13, fields.Length);
            Assert.Equal(new[] { CardNumber, "张三", IdNo }, new[] { fields[0], fields[1], fields[2] });
            Assert.Equal(new[] { "20200101", "20300101" }, new[] { fields[7], fields[8] });
        }

        [Fact]
        public void IdCardGivesTheIdCardStandardStringWithPhoto()
        {
            PutIdCard();
            var result = Get("api/entry?param=idcard");
            Assert.Equal(200, (int)result["code"]);
            var fields = ((string)result["data"]).Split('^');
            Assert.Equal(11, fields.Length);
            Assert.Equal(new[] { IdNo, "李四", "男", "汉", "19900101" }, new[] { fields[0], fields[1], fields[2], fields[3], fields[4] });
            Assert.Equal("南京市公安局玄武分局", fields[6]);
            // The validity start 20200101 and end 20400101 are concatenated without a separator.
            Assert.Equal("2020010120400101", fields[7]);
            Assert.Equal(Convert.ToBase64String(Photo), fields[8]);
        }

        [Fact]
        public void QrCodeGivesTheMappedPerson()
        {
            PutEcCertificate();
            var result = Get("api/entry?param=qrcode_01101");
            Assert.Equal(200, (int)result["code"]);
            // data is a JSON string, parsed again to reach the mapped person.
            var data = JObject.Parse((string)result["data"]);
            Assert.Equal(0, (int)data["resultcode"]);
            Assert.Equal(IdNo, (string)data["data"]["cardNo"]);
            Assert.Equal("王五", (string)data["data"]["name"]);
            Assert.Equal("320100", (string)data["data"]["cardId"]);
            Assert.Equal("IDX1", (string)data["data"]["insuredId"]);
            Assert.Equal("01", (string)data["data"]["nation"]);
        }

        [Fact]
        public void QrCode2GivesThePlatformDataUntouched()
        {
            PutEcCertificate();
            var result = Get("api/entry?param=qrcode2_01101");
            Assert.Equal(200, (int)result["code"]);
            // DeepEquals compares structure and values, so the compact output matches the file
            // whatever its formatting.
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText("ec.json")), JObject.Parse((string)result["data"])));
        }

        [Fact]
        public void IdCard2GivesTheIdCardStandardStringFromTheTerminal()
        {
            PutEcCertificate();
            var result = Get("api/entry?param=idcard2_01101");
            Assert.Equal(200, (int)result["code"]);
            // An exact 11-field string: five terminal values followed by six empty fields.
            Assert.Equal(IdNo + "^王五^1^01^1990-01-01^^^^^^", (string)result["data"]);
        }

        [Fact]
        public void FaceRunsBothCallsAndGivesThePerson()
        {
            PutEcCertificate();
            var result = Get("api/entry?param=face_01101");
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("face", (string)result["type"]);
            // The face data is the full JSON reply of the second call, so the person is under
            // data.data.
            Assert.Equal("王五", (string)JObject.Parse((string)result["data"])["data"]["userName"]);
        }

        [Theory]
        [InlineData("sicard")]
        [InlineData("idcard")]
        [InlineData("qrcode_01101")]
        [InlineData("face_01101")]
        public void WithoutCardTheDeviceMessageComesBackAndTheServiceGoesOn(string param)
        {
            // With nothing put first, each read fails with 1001 and a non-empty message; after all
            // three media are put, the same read succeeds, so a failed read leaves the service
            // usable.
            var result = Get("api/entry?param=" + param);
            Assert.Equal(1001, (int)result["code"]);
            Assert.False(string.IsNullOrEmpty((string)result["message"]));

            PutSocialCard();
            PutIdCard();
            PutEcCertificate();
            Assert.Equal(200, (int)Get("api/entry?param=" + param)["code"]);
        }

        [Theory]
        [InlineData("qrcode")]
        [InlineData("qrcode2")]
        [InlineData("face")]
        [InlineData("idcard2")]
        public void WithoutBusinessTypeTheTerminalReadsForOutpatientRegistration(string param)
        {
            PutEcCertificate();
            // A param without a _businessType suffix still succeeds.
            Assert.Equal(200, (int)Get("api/entry?param=" + param)["code"]);
        }

        [Fact]
        public void UnknownReadTypeListsTheAllowedTypes()
        {
            var result = Get("api/entry?param=xyz");
            Assert.Equal(1001, (int)result["code"]);
            // The message lists the accepted types in this exact order, joined by 、.
            Assert.Contains("sicard、idcard、idcard2、qrcode、qrcode2、face", (string)result["message"]);
        }
    }
}
