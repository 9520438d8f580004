/*
 * Exercises the work-injury entry point, where the posted action field selects init, transaction,
 * status, stats, health, batch upload, complete process, retry or reverse. The constructor runs
 * init and asserts success, so each test starts with an initialised service. Transaction and
 * RecordCount wrap the two calls that most tests repeat. Assertions read the returned JSON,
 * including transformed_parameters, which shows the request as it was built for sending, and the
 * numeric code given for each kind of refusal.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TorreRa.Tests
{
    /// <summary>
    /// 江苏工伤联网（JSSiInterface.dll）：POST api/entry/workinjury
    /// </summary>
    public class WorkInjuryTests : ServiceTest
    {
        private const string Url = "api/entry/workinjury";

        public WorkInjuryTests()
        {
            // xUnit creates a new instance for each test, so this init runs before every test
            // method.
            Assert.Equal(200, (int)Post(Url, new { action = "init" })["code"]);
        }

        private JObject Transaction(string name, object businessParams)
        {
            // The anonymous property name businessParams becomes the JSON key, and passing null
            // sends a null value.
            return Post(Url, new { action = "transaction", transactionName = name, businessParams });
        }

        private int RecordCount()
        {
            // Tests use this as a before-and-after count of recorded transactions.
            return (int)Post(Url, new { action = "stats" })["data"]["transactionRecords"]["totalCount"];
        }

        [Fact]
        public void InitEchoesTheConfigurationAndLogsThere()
        {
            // A unique folder per run means exactly one log file can be expected in it, and the
            // folder is deleted with its contents at the end.
            var logPath = Path.Combine(Path.GetTempPath(), "workinjury-" + Guid.NewGuid());
            var result = Post(Url, new { action = "init", config = new { fixmedinsCode = "H32010", fixmedinsName = "示范医院", logPath } });
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("H32010", (string)result["config"]["fixmedinsCode"]);
            Assert.Equal("示范医院", (string)result["config"]["fixmedinsName"]);
            Assert.Single(Directory.GetFiles(logPath, "workinjury_*.log"));
            Directory.Delete(logPath, true);
        }

        [Theory]
        [InlineData("RegisterPatient")]
        [InlineData("登记")]
        [InlineData("2201")]
        public void RegistrationSignsInByItselfAndGetsAVisitNumber(string name)
        {
            var result = Transaction(name, new { psn_no = "P001", med_type = "41" });
            Assert.Equal(200, (int)result["code"]);
            var sent = result["transformed_parameters"];
            Assert.Equal("2201", (string)sent["infno"]);
            Assert.Equal("P001", (string)sent["businessData"]["psn_no"]);
            // No sign-in was requested, so a matching sign_no shows that the transaction signed in
            // by itself first.
            Assert.Equal((string)Post(Url, new { action = "signin_status" })["data"]["signNo"], (string)sent["sign_no"]);
            // The visit number is derived from the message id: a msgid of M gives a visit_no of
            // VM.
            Assert.Equal("V" + (string)sent["msgid"], (string)result["data"]["visit_no"]);
        }

        [Fact]
        public void StatusStatsAndHealthReportTheCurrentState()
        {
            var signNo = (string)Transaction("ReadCard", null)["transformed_parameters"]["sign_no"];

            var status = Post(Url, new { action = "signin_status" })["data"];
            Assert.True((bool)status["signedIn"]);
            Assert.Equal(signNo, (string)status["signNo"]);
            Assert.NotNull((string)status["signInTime"]);

            var stats = Post(Url, new { action = "stats" })["data"];
            // This is a lower bound rather than an exact count, since other calls may add records.
            Assert.True((int)stats["transactionRecords"]["totalCount"] >= 2);
            // This is the code init reports when no config is posted, as in the constructor.
            Assert.Equal("XX000000", (string)stats["configuration"]["fixmedinsCode"]);

            var health = Post(Url, new { action = "health" })["data"];
            Assert.True((bool)health["overallHealth"]);
            Assert.True((bool)health["checks"]["connectionTest"]["success"]);
        }

        [Fact]
        public void BatchUploadSendsBatchesOfFifty()
        {
            var prescriptions = Enumerable.Range(1, 120).Select(i => new { item = i }).ToArray();
            var result = Post(Url, new { action = "batch_upload", patientId = "P001", visitNo = "V001", prescriptions });
            Assert.Equal(200, (int)result["code"]);
            var batches = result["data"]["batchResults"];
            // 120 items at 50 per batch give two full batches and a remainder of 20.
            Assert.Equal(new[] { 50, 50, 20 }, batches.Select(b => (int)b["itemCount"]));
            Assert.All(batches, b => Assert.True((bool)b["success"]));
        }

        [Fact]
        public void CompleteProcessRunsSettlementOnlyWithFees()
        {
            var full = Post(Url, new { action = "complete_process", patientInfo = new { psn_no = "P001" }, feeDetails = new[] { new { fee = 12.5 } } });
            Assert.Equal(200, (int)full["code"]);
            Assert.Equal(new[] { "读卡", "登记", "预结算", "结算" }, full["processSteps"].Select(s => (string)s["name"]));
            Assert.All(full["processSteps"], s => Assert.True((bool)s["success"]));
            Assert.StartsWith("S", (string)full["processSteps"][3]["data"]["setl_id"]);

            // Without feeDetails the process stops after the first two steps.
            var registration = Post(Url, new { action = "complete_process", patientInfo = new { psn_no = "P001" } });
            Assert.Equal(new[] { "读卡", "登记" }, registration["processSteps"].Select(s => (string)s["name"]));
        }

        [Fact]
        public void RetryReturnsTheSuccessfulAttempt()
        {
            var result = Post(Url, new { action = "retry", transactionName = "Settle", businessParams = new { visit_no = "V001" }, maxRetries = 2, baseDelayMs = 10 });
            Assert.Equal(200, (int)result["code"]);
            // Settle succeeds on the first attempt, so no retry is made even though maxRetries is
            // 2.
            Assert.Equal(1, (int)result["retryInfo"]["totalAttempts"]);
        }

        [Fact]
        public void ReverseReversesAnEarlierTransaction()
        {
            var msgid = (string)Transaction("Settle", new { visit_no = "V001" })["transformed_parameters"]["msgid"];
            var result = Post(Url, new { action = "reverse", originalMessageId = msgid });
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal("2209", (string)result["transactionCode"]);
            Assert.Equal(msgid, (string)result["transformed_parameters"]["businessData"]["fixmedins_setl_id"]);
        }

        [Fact]
        public void MissingOrUnknownActionIsRefused()
        {
            // A missing action gives 1002, the same code as an unknown transaction name below.
            Assert.Equal(1002, (int)Post(Url, new { foo = 1 })["code"]);
            var unknown = Post(Url, new { action = "zzz" });
            Assert.Equal(1003, (int)unknown["code"]);
            Assert.Contains("batch_upload", (string)unknown["supportedActions"]);
        }

        [Fact]
        public void UnknownTransactionNameSendsNothingAndUnknownCodeIsRefusedByTheServer()
        {
            var before = RecordCount();
            var name = Transaction("NoSuchTransaction", null);
            Assert.Equal(1002, (int)name["code"]);
            // An unknown name is refused before any request is built, and the unchanged record
            // count shows nothing was sent.
            Assert.Null(name["transformed_parameters"]);
            Assert.Equal(before, RecordCount());

            // A numeric code is passed through unchecked, so the server itself answers with 3001.
            var code = Transaction("9999", null);
            Assert.Equal(3001, (int)code["code"]);
            Assert.Equal("交易码不存在", (string)code["message"]);
        }

        [Fact]
        public void EmptyBatchUnknownReversalAndFailingRetryAreReported()
        {
            Assert.Equal(1007, (int)Post(Url, new { action = "batch_upload", prescriptions = new object[0] })["code"]);
            Assert.Equal(1014, (int)Post(Url, new { action = "reverse", originalMessageId = "nope" })["code"]);

            var retry = Post(Url, new { action = "retry", transactionName = "9999", maxRetries = 3, baseDelayMs = 10 });
            Assert.Equal(1010, (int)retry["code"]);
            // Each allowed retry is recorded as one attempt: maxRetries 3 gives three attempts,
            // all of which fail.
            Assert.Equal(3, retry["retryInfo"]["retryAttempts"].Count());
        }
    }
}
