/*
 * Accepts a JSON body on one POST endpoint and dispatches on its "action" field (compared
 * case-insensitively) to the Jiangsu social-card business calls for init, readcard and
 * getpersoninfo; any other action is passed as-is to the Get method of this controller. Every
 * branch returns a JObject: the result of the business call, or an error object built here with
 * "success" false and a numeric code.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    /// <summary>
    /// 江苏云医保读卡器Controller
    /// 处理所有与江苏云社保卡读卡器相关的请求
    /// </summary>
    public partial class JiangSuController : ApiController
    {
        /// <summary>
        /// 江苏医保功能统一POST接口
        /// 支持所有江苏医保相关操作
        /// </summary>
        [HttpPost]
        public JObject Post([FromBody] dynamic request)
        {
            // The response starts empty and is replaced by whatever the chosen branch returns.
            var res = new JObject();
            try
            {
                // A missing body or a missing "action" gets code 1001 at once, before any device
                // call.
                if (request == null || request.action == null)
                {
                    res.Add("success", false);
                    res.Add("code", 1001);
                    res.Add("message", "江苏医保请求参数错误");
                    return res;
                }

                // An action that is not a string, such as an object, makes this cast throw, which
                // lands in the catch below as code 9002.
                string action = (string)request.action;

                // Only the three lowercase labels below are matched, so "ReadCard" and "READCARD"
                // both select the readcard branch.
                switch (action.ToLower())
                {
                    case "init":
                        // The config stays null when the request has no "config" object, and
                        // Initialize then receives null instead of a partly filled settings
                        // object.
                        JiangSuSocialCardBusiness.JiangSuConfig config = null;
                        // Only the keys present in the request are copied, so absent keys keep
                        // whatever defaults JiangSuConfig has.
                        if (request.config != null)
                        {
                            config = new JiangSuSocialCardBusiness.JiangSuConfig();
                            if (request.config.IP != null)
                                config.IP = (string)request.config.IP;
                            if (request.config.PORT != null)
                                config.PORT = (int)request.config.PORT;
                            if (request.config.TIMEOUT != null)
                                config.TIMEOUT = (int)request.config.TIMEOUT;
                            if (request.config.LOG_PATH != null)
                                config.LOG_PATH = (string)request.config.LOG_PATH;
                            if (request.config.EC_URL != null)
                                config.EC_URL = (string)request.config.EC_URL;
                            if (request.config.CARD_PASSTYPE != null)
                                config.CARD_PASSTYPE = (string)request.config.CARD_PASSTYPE;
                            if (request.config.API_NAME != null)
                                config.API_NAME = (string)request.config.API_NAME;
                            if (request.config.API_VERSION != null)
                                config.API_VERSION = (string)request.config.API_VERSION;
                            if (request.config.ACCESS_KEY != null)
                                config.ACCESS_KEY = (string)request.config.ACCESS_KEY;
                            if (request.config.SECRETKEY != null)
                                config.SECRETKEY = (string)request.config.SECRETKEY;
                            if (request.config.ORG_ID != null)
                                config.ORG_ID = (string)request.config.ORG_ID;
                            if (request.config.EXT != null)
                                config.EXT = (string)request.config.EXT;
                            if (request.config.AREA_CODE != null)
                                config.AREA_CODE = (string)request.config.AREA_CODE;
                            if (request.config.ip != null)
                                config.IP = (string)request.config.ip;
                            if (request.config.port != null)
                                config.PORT = (int)request.config.port;
                            if (request.config.timeout != null)
                                config.TIMEOUT = (int)request.config.timeout;
                            if (request.config.logPath != null)
                                config.LOG_PATH = (string)request.config.logPath;
                            if (request.config.ecUrl != null)
                                config.EC_URL = (string)request.config.ecUrl;
                        }
                        // Initialize builds the whole response, so its JObject is returned
                        // unchanged.
                        res = JiangSuSocialCardBusiness.Initialize(config);
                        break;

                    case "readcard":
                        // Both flags are false unless the request sets them; a value that cannot
                        // be cast to bool throws and becomes code 9002.
                        bool autoVerifyPIN = false;
                        bool autoInit = false;
                        if (request.autoVerifyPIN != null)
                        {
                            autoVerifyPIN = (bool)request.autoVerifyPIN;
                        }
                        if (request.autoInit != null)
                        {
                            autoInit = (bool)request.autoInit;
                        }
                        res = JiangSuSocialCardBusiness.ReadSocialCard(autoVerifyPIN, autoInit);
                        break;

                    case "getpersoninfo":
                        // Without a mediaType the lookup uses "socialcard", and without inputData
                        // it passes an empty string.
                        string mediaType = "socialcard";
                        string inputData = "";
                        if (request.mediaType != null)
                        {
                            mediaType = (string)request.mediaType;
                        }
                        if (request.inputData != null)
                        {
                            inputData = (string)request.inputData;
                        }
                        res = JiangSuSocialCardBusiness.GetPersonInfo(mediaType, inputData);
                        break;

                    // The action keeps its original casing here, because the lowercase form was
                    // only used for the switch.
                    default:
                        res = Get(action);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Code 9002 covers any exception from parsing the request or from the business
                // calls, and the exception message is appended to the text.
                res.Add("success", false);
                res.Add("code", 9002);
                res.Add("message", "江苏医保POST操作异常: " + ex.Message);
                res.Add("device", "江苏医保社保卡读卡器");
                // The timestamp is the server's local time with a 24-hour clock, for example
                // "2024-03-05 14:07:09".
                res.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return res;
        }
    }
}
