/*
 * Checks the Jiangsu medical insurance routes under api/jiangsu and the jiangsu forms of
 * api/entry. It covers init, card reads with and without PIN, person lookups by medium, electronic
 * certificate, face, configuration tests and failure codes. Most tests call Init first because a
 * read before initialisation is refused with 1002. Single tests delete sicard.txt or ec.json to
 * produce the no-card and no-certificate failures.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TorreRa.Tests
{
    /// <summary>
    /// 江苏医保（HeaSecReadInfo.dll、SSCardDriver.dll、FaceNationECCode.dll）：api/jiangsu 和 api/entry?param=jiangsu...
    /// </summary>
    public class JiangSuTests : ServiceTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a social card, an
        /// ID card and a certificate in place.
        /// </summary>
        public JiangSuTests()
        {
            PutSocialCard();
            PutIdCard();
            PutEcCertificate();
        }

        private void Init()
        {
            // The init is asserted, so a failed init stops the test here rather than at a later
            // read.
            Assert.Equal(200, (int)Get("api/jiangsu/init")["code"]);
        }

        [Theory]
        [InlineData("init")]
        [InlineData("readcard")]
        [InlineData("readcard_pin")]
        [InlineData("readcard_auto")]
        [InlineData("readcard_auto_pin")]
        [InlineData("verifypin")]
        [InlineData("changepin")]
        [InlineData("status")]
        [InlineData("reset")]
        [InlineData("getpersoninfo")]
        [InlineData("checkdll")]
        [InlineData("offline")]
        [InlineData("diagnose")]
        [InlineData("testconfig")]
        [InlineData("standard")]
        [InlineData("standard1")]
        [InlineData("standard2")]
        [InlineData("standard3")]
        [InlineData("standard4")]
        public void EveryOperationSucceedsWithACard(string id)
        {
            Init();
            var result = Get("api/jiangsu/" + id);
            // Every listed operation must give both code 200 and success true once initialised.
            Assert.Equal(200, (int)result["code"]);
            Assert.True((bool)result["success"]);
        }

        [Fact]
        public void ReadsGiveTheCardRecord()
        {
            Init();
            var data = Get("api/jiangsu/readcard")["data"];
            Assert.Equal(CardNumber, (string)data["cardNumber"]);
            Assert.Equal(IdNo, (string)data["socialSecurityNumber"]);
            // Dates come back with dashes here, 2030-01-01, unlike the 20300101 of the SSCard
            // reader.
            Assert.Equal("2030-01-01", (string)data["expireDate"]);
            Assert.Equal("BUSI90", (string)data["businessInfo"]);
            Assert.Equal("P0001", (string)Get("api/jiangsu/standard2")["data"]["provincePersonId"]);
            // verifypin data is the literal VERIFYPIN| followed by the card number.
            Assert.Equal("VERIFYPIN|" + CardNumber, (string)Get("api/jiangsu/verifypin")["data"]);
        }

        [Fact]
        public void PostInitTakesUpperAndLowerCaseKeys()
        {
            var upper = Post("api/jiangsu", new { action = "init", config = new { IP = "127.0.0.1", PORT = 8086, LOG_PATH = "logs/upper/", ORG_ID = "H1" } });
            Assert.Equal(200, (int)upper["code"]);
            // initJsonMsg is the init JSON as sent, with upper-case keys both for upper-case input
            // and for the camel-case input below.
            var sent = JObject.Parse((string)upper["initJsonMsg"]);
            Assert.Equal("logs/upper/", (string)sent["LOG_PATH"]);
            Assert.Equal("H1", (string)sent["ORG_ID"]);

            var lower = Post("api/jiangsu", new { action = "init", config = new { ip = "127.0.0.1", port = 8087, logPath = "logs/lower/" } });
            Assert.Equal(200, (int)lower["code"]);
            Assert.Equal(8087, (int)JObject.Parse((string)lower["initJsonMsg"])["PORT"]);
            // The logPath directory must exist after init, resolved against the test's working
            // directory.
            Assert.True(Directory.Exists("logs/lower/"));

            var refused = Post("api/jiangsu", new { action = "init", config = new { ip = "", port = 8086 } });
            Assert.False((bool)refused["success"]);
            // An empty ip is refused with success false and code 999.
            Assert.Equal(999, (int)refused["code"]);
        }

        [Fact]
        public void PostReadCardInitialisesAndVerifiesThePin()
        {
            // The reset comes first so that autoInit really has to initialise, which
            // autoInitSuccess then confirms.
            Get("api/jiangsu/reset");
            var result = Post("api/jiangsu", new { action = "readcard", autoVerifyPIN = true, autoInit = true });
            Assert.Equal(200, (int)result["code"]);
            Assert.True((bool)result["autoInitSuccess"]);
            Assert.Equal("张三", (string)result["data"]["name"]);
        }

        [Fact]
        public void PostGetPersonInfoReadsEachMedium()
        {
            Init();
            // Each mediaType takes its own input: none for the social card, the ID number for the
            // ID card, and a QR value for the electronic certificate.
            var social = Post("api/jiangsu", new { action = "getpersoninfo", mediaType = "socialcard", inputData = "" });
            Assert.Equal(CardNumber, (string)social["data"]["cardNumber"]);

            var idCard = Post("api/jiangsu", new { action = "getpersoninfo", mediaType = "idcard", inputData = IdNo });
            Assert.Equal(IdNo, (string)idCard["data"]["idNumber"]);
            Assert.Equal("1990-01-01", (string)idCard["data"]["birthday"]);
            // ID-card dates are also dashed, as 1990-01-01 and 2040-01-01.
            Assert.Equal("2040-01-01", (string)idCard["data"]["validDate"]);

            var electronic = Post("api/jiangsu", new { action = "getpersoninfo", mediaType = "electronic", inputData = "QR" });
            Assert.Equal("王五", (string)electronic["data"]["userName"]);
        }

        [Fact]
        public void PostOtherActionRunsTheGetOperation()
        {
            Init();
            var result = Post("api/jiangsu", new { action = "status" });
            Assert.Equal(200, (int)result["code"]);
            // A POST with action status is answered like GET api/jiangsu/status, reporting
            // initialized true.
            Assert.True((bool)result["data"]["initialized"]);
        }

        [Theory]
        [InlineData("jiangsu")]
        [InlineData("jiangsu_readcard")]
        [InlineData("jiangsu_readcard_pin")]
        public void EntryReadsGiveTheSocialCardStandardString(string param)
        {
            Init();
            var result = Get("api/entry?param=" + param);
            Assert.Equal(200, (int)result["code"]);
            var fields = ((string)result["data"]).Split('^');
            Assert.Equal(13, fields.Length);
            // 13 fields as in the social-card format, with fields 7 and 8 dashed, as 2020-01-01
            // and 2030-01-01.
            Assert.Equal(new[] { CardNumber, "张三", IdNo, "2020-01-01", "2030-01-01" }, new[] { fields[0], fields[1], fields[2], fields[7], fields[8] });
        }

        [Theory]
        [InlineData("jiangsu_init")]
        [InlineData("jiangsu_verifypin")]
        [InlineData("jiangsu_changepin")]
        [InlineData("jiangsu_status")]
        [InlineData("jiangsu_reset")]
        [InlineData("jiangsu_getpersoninfo")]
        [InlineData("jiangsu_checkdll")]
        public void EntryOperationsSucceed(string param)
        {
            Init();
            Assert.Equal(200, (int)Get("api/entry?param=" + param)["code"]);
        }

        [Theory]
        [InlineData("jiangsu_qrcode_01101")]
        [InlineData("jiangsu_ec_01101")]
        public void EntryElectronicCertificateGivesThePerson(string param)
        {
            var result = Get("api/entry?param=" + param);
            Assert.Equal(200, (int)result["code"]);
            // The business type from the param suffix is echoed back as businessType.
            Assert.Equal("01101", (string)result["businessType"]);
            var data = JObject.Parse((string)result["data"]);
            Assert.Equal(IdNo, (string)data["data"]["cardNo"]);
            Assert.Equal("王五", (string)data["data"]["name"]);
            Assert.Equal("交易成功", (string)data["resultmsg"]);
        }

        [Fact]
        public void EntryFaceGivesThePerson()
        {
            var result = Get("api/entry?param=jiangsu_face_01101");
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("王五", (string)JObject.Parse((string)result["data"])["data"]["userName"]);
        }

        [Fact]
        public void ReadBeforeInitIsRefusedAndAutoReadInitialises()
        {
            Get("api/jiangsu/reset");
            // After a reset, a plain read is refused with 1002, while readcard_auto initialises
            // and succeeds.
            Assert.Equal(1002, (int)Get("api/jiangsu/readcard")["code"]);
            Assert.Equal(200, (int)Get("api/jiangsu/readcard_auto")["code"]);
        }

        [Fact]
        public void WithoutCardReadsFailWithTheirCodes()
        {
            // Deleting sicard.txt after the constructor's PutSocialCard leaves no social card to
            // read.
            File.Delete("sicard.txt");
            Init();
            Assert.Equal(1989, (int)Get("api/jiangsu/readcard")["code"]);
            Assert.Equal(1989, (int)Get("api/entry?param=jiangsu_readcard")["code"]);
            var standard = Get("api/jiangsu/standard");
            // standard fails with its own code 2989, passes on the device errorCode -11 and adds a
            // suggestion that mentions the social card.
            Assert.Equal(2989, (int)standard["code"]);
            Assert.Equal(-11, (int)standard["errorCode"]);
            Assert.Contains("社保卡", (string)standard["suggestion"]);
        }

        [Fact]
        public void EntryReadCardPinVerifiesThePinFirst()
        {
            File.Delete("sicard.txt");
            Init();
            // The PIN read without a card fails with 2989 rather than the 1989 of a plain read.
            Assert.Equal(2989, (int)Get("api/entry?param=jiangsu_readcard_pin")["code"]);
        }

        [Fact]
        public void TestConfigRefusesOnlyTheEmptyConfiguration()
        {
            Init();
            var tests = Get("api/jiangsu/testconfig")["tests"];
            // Only the empty configuration is refused, with errorCode -1, and the other three
            // return 0.
            Assert.Equal(-1, (int)tests["emptyConfig"]["errorCode"]);
            Assert.All(new[] { "originalConfig", "hsmConfig", "invalidConfig" }, name => Assert.Equal(0, (int)tests[name]["errorCode"]));
            // A read after the configuration tests still gets 200 rather than 1002, so the reader
            // stays initialised.
            Assert.Equal(200, (int)Get("api/jiangsu/readcard")["code"]);
        }

        [Fact]
        public void WithoutCertificateOrFaceTheMappedFailureComesBack()
        {
            File.Delete("ec.json");
            var qrcode = Get("api/entry?param=jiangsu_qrcode_01101");
            // Without ec.json the Jiangsu error -1 maps to code 1999 and is kept as
            // jiangsuErrorCode, while face fails with 1001.
            Assert.Equal(1999, (int)qrcode["code"]);
            Assert.Equal(-1, (int)qrcode["jiangsuErrorCode"]);
            Assert.Equal(1001, (int)Get("api/entry?param=jiangsu_face_01101")["code"]);
        }

        [Theory]
        [InlineData("jiangsu_qrcode_99999")]
        [InlineData("jiangsu_face_abc")]
        public void InvalidBusinessTypeListsTheSupportedOnes(string param)
        {
            var result = Get("api/entry?param=" + param);
            Assert.Equal(1001, (int)result["code"]);
            // Both an unknown number and a non-numeric type are refused with 1001 and a list of
            // supported types that includes 01101.
            Assert.Contains("01101(门诊挂号)", (string)result["message"]);
        }
    }
}
