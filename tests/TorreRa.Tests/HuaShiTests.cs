/*
 * Checks the Termb.dll reader routes under readcard/huashi and the huashi forms of api/entry
 * through HTTP calls. It covers port selection, read, continuous read, status, close, the simple
 * action query and failure without a card. Results are JSON objects with code 200 or 1001 plus
 * reader fields such as port, portDescription, errorCode and closeResult.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace TorreRa.Tests
{
    /// <summary>
    /// 华视读卡器（Termb.dll）：readcard/huashi/... 和 api/entry?param=huashi...
    /// </summary>
    public class HuaShiTests : ServiceTest
    {
        [Fact]
        public void InitOpensUsbPortsAndRefusesOthers()
        {
            // Send returns the raw response so that the 400 status can be checked; port 3000 is
            // refused with errorCode 2.
            var refused = Send(HttpMethod.Post, "readcard/huashi/init", new { port = 3000 });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            var result = Read(refused);
            Assert.Equal(1001, (int)result["code"]);
            Assert.Equal(2, (int)result["errorCode"]);

            // Ports from 1001 up name USB devices: 1001 gives USB1 and 1002 gives USB2, while port
            // 2 gives COM2.
            var ok = Post("readcard/huashi/init", new { port = 1001 });
            Assert.Equal(200, (int)ok["code"]);
            Assert.Contains("USB1", (string)ok["message"]);
        }

        [Fact]
        public void ReadAfterCloseReopensTheInitialisedPort()
        {
            PutIdCard();
            Assert.Equal(200, (int)Post("readcard/huashi/init", new { port = 2 })["code"]);
            // Two reads with autoClose in a row both succeed, and the status afterwards still
            // names COM2, so closing after a read keeps the initialised port for the next read.
            Assert.Equal(200, (int)Post("readcard/huashi/readcard", new { autoClose = true })["code"]);
            Assert.Equal(200, (int)Post("readcard/huashi/readcard", new { autoClose = true })["code"]);
            Assert.Equal("COM2", (string)Get("readcard/huashi/status")["portDescription"]);
        }

        [Fact]
        public void ReadCardGivesTheCardSavesThePhotoAndCloses()
        {
            PutIdCard();
            // A unique temp directory keeps earlier files out of the single-jpg check, and it is
            // deleted at the end.
            var savePath = Path.Combine(Path.GetTempPath(), "huashi-" + Guid.NewGuid());
            var result = Post("readcard/huashi/readcard", new { savePath, autoClose = true });

            Assert.Equal(200, (int)result["code"]);
            var data = result["data"];
            Assert.Equal("李四", (string)data["name"]);
            Assert.Equal(IdNo, (string)data["idCode"]);
            Assert.Equal("南京市公安局玄武分局", (string)data["department"]);
            Assert.Equal("20400101", (string)data["endDate"]);
            Assert.Equal("01", (string)data["nationCode"]);
            Assert.Equal(Convert.ToBase64String(Photo), (string)data["photoBase64"]);
            Assert.True((bool)data["hasPhoto"]);
            Assert.Equal("JPEG", (string)data["photoFormat"]);
            // Exactly one .jpg must be written, holding the same bytes as the card photo.
            Assert.Equal(Photo, File.ReadAllBytes(Directory.GetFiles(savePath, "*.jpg").Single()));
            // After autoClose, an explicit close returns no closeResult value, unlike the 1 seen
            // when the reader is open.
            Assert.Null(Post("readcard/huashi/close", new { })["closeResult"]);
            Directory.Delete(savePath, true);
        }

        [Fact]
        public void ContinuousReadGivesTheCard()
        {
            PutIdCard();
            var result = Post("readcard/huashi/readcard/continuous", new { autoClose = true });
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("huashi_idcard_continuous", (string)result["type"]);
            Assert.Equal("李四", (string)result["data"]["name"]);
        }

        [Fact]
        public void StatusReportsTheOpenReaderAndCloseClosesIt()
        {
            var status = Get("readcard/huashi/status");
            Assert.Equal(200, (int)status["code"]);
            Assert.Equal("正常", (string)status["deviceStatus"]);
            Assert.False(string.IsNullOrEmpty((string)status["samId"]));

            var close = Post("readcard/huashi/close", new { });
            Assert.Equal(200, (int)close["code"]);
            // Closing the open reader reports closeResult 1.
            Assert.Equal(1, (int)close["closeResult"]);
        }

        [Theory]
        [InlineData("init")]
        [InlineData("readcard")]
        [InlineData("continuous")]
        [InlineData("status")]
        [InlineData("close")]
        public void SimpleCallRunsEachOperation(string action)
        {
            PutIdCard();
            // Each action runs as a single GET with action in the query string.
            Assert.Equal(200, (int)Get("readcard/huashi/simple?action=" + action)["code"]);
        }

        [Theory]
        [InlineData("huashi")]
        [InlineData("huashi_continuous")]
        [InlineData("huashi_01101")]
        public void EntryReadsGiveTheIdCardStandardString(string param)
        {
            PutIdCard();
            var result = Get("api/entry?param=" + param);
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("huashi_idcard", (string)result["originalType"]);
            var fields = ((string)result["data"]).Split('^');
            Assert.Equal(11, fields.Length);
            // This is the same 11-field ID-card string as the SSCard path. Field 7 joins validity
            // dates 20200101 and 20400101 as 2020010120400101, and field 8 holds the photo as
            // Base64.
            Assert.Equal(new[] { IdNo, "李四", "2020010120400101", Convert.ToBase64String(Photo) }, new[] { fields[0], fields[1], fields[7], fields[8] });
        }

        [Fact]
        public void EntryInitStatusAndCloseReachTheReader()
        {
            // The port number follows the last underscore, so 1002 opens USB2 and is echoed as
            // port.
            var init = Get("api/entry?param=huashi_init_1002");
            Assert.Equal(1002, (int)init["port"]);
            Assert.Equal("USB2", (string)Get("api/entry?param=huashi_status")["portDescription"]);
            Assert.Equal(1, (int)Get("api/entry?param=huashi_close")["closeResult"]);
        }

        [Fact]
        public void WithoutCardReadFailsFindingTheCard()
        {
            // Without a card the read fails with errorCode 2 and a card-search failure message.
            var result = Read(Send(HttpMethod.Post, "readcard/huashi/readcard", new { autoClose = true }));
            Assert.Equal(1001, (int)result["code"]);
            Assert.Equal(2, (int)result["errorCode"]);
            Assert.Contains("寻卡失败", (string)result["message"]);
        }

        [Fact]
        public void CardWithoutPhotoHasNoPhoto()
        {
            PutIdCard(withPhoto: false);
            var result = Post("readcard/huashi/readcard", new { autoClose = true });
            Assert.Equal(200, (int)result["code"]);
            Assert.False((bool)result["data"]["hasPhoto"]);
            // A card without a photo still has the photoBase64 field, holding an empty string, and
            // hasPhoto is false.
            Assert.Equal("", (string)result["data"]["photoBase64"]);
        }

        [Fact]
        public void UnknownOperationListsTheAllowedOnes()
        {
            var simple = Get("readcard/huashi/simple?action=xyz");
            Assert.Equal(1001, (int)simple["code"]);
            Assert.Contains("init、readcard、continuous、status、close", (string)simple["message"]);

            var entry = Get("api/entry?param=huashi_xyz");
            Assert.Equal(1001, (int)entry["code"]);
            // The simple route and the entry form list the same five operations in the same order.
            Assert.Contains("init、readcard、continuous、status、close", (string)entry["message"]);
        }
    }
}
