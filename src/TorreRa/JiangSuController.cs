/*
 * Serves a Web API GET action that maps an operation name to one call on JiangSuSocialCardBusiness
 * and returns that call's JSON result unchanged. An empty or unknown name yields an error object
 * with code 1001, and an exception from a call yields code 9001. Every error object carries
 * success false, a message and the same device label.
 */
using System;
using System.Web.Http;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    public partial class JiangSuController : ApiController
    {
        /// <summary>
        /// 江苏医保统一接口
        /// </summary>
        /// <param name="id">操作类型</param>
        /// <returns>执行结果</returns>
        public JObject Get(string id)
        {
            // This object is returned as-is for an empty id and is filled in by the default and
            // catch branches. Any other case replaces it with the business result.
            JObject jo = new JObject();

            if (string.IsNullOrEmpty(id))
            {
                jo.Add("success", false);
                jo.Add("code", 1001);
                jo.Add("message", "江苏医保操作参数为空！");
                jo.Add("device", "江苏医保社保卡读卡器");
                return jo;
            }

            try
            {
                // Matching ignores case, so "ReadCard_PIN" runs the same branch as "readcard_pin".
                switch (id.ToLower())
                {
                    case "init":
                        jo = JiangSuSocialCardBusiness.Initialize(null);
                        break;
                    case "readcard":
                        // Across the four read variants, a "_pin" suffix sets the first argument
                        // to true and "_auto" sets the second; "readcard_auto_pin" passes (true,
                        // true).
                        jo = JiangSuSocialCardBusiness.ReadSocialCard(false, false);
                        break;
                    case "readcard_pin":
                        jo = JiangSuSocialCardBusiness.ReadSocialCard(true, false);
                        break;
                    case "readcard_auto":
                        jo = JiangSuSocialCardBusiness.ReadSocialCard(false, true);
                        break;
                    case "readcard_auto_pin":
                        jo = JiangSuSocialCardBusiness.ReadSocialCard(true, true);
                        break;
                    case "verifypin":
                        jo = JiangSuSocialCardBusiness.VerifyCardPIN();
                        break;
                    case "changepin":
                        jo = JiangSuSocialCardBusiness.ChangeCardPIN();
                        break;
                    case "status":
                        jo = JiangSuSocialCardBusiness.GetDeviceStatus();
                        break;
                    case "reset":
                        jo = JiangSuSocialCardBusiness.ResetSystemState();
                        break;
                    case "getpersoninfo":
                        // The operation name carries no arguments, so this branch always passes
                        // the fixed pair "socialcard" and an empty string.
                        jo = JiangSuSocialCardBusiness.GetPersonInfo("socialcard", "");
                        break;
                    case "checkdll":
                        jo = JiangSuSocialCardBusiness.CheckDllExists();
                        break;
                    case "offline":
                        jo = JiangSuSocialCardBusiness.ReadSocialCardOffline();
                        break;
                    case "diagnose":
                        jo = JiangSuSocialCardBusiness.DiagnoseCardReader();
                        break;
                    case "testconfig":
                        jo = JiangSuSocialCardBusiness.TestNetworkConfigurations();
                        break;
                    case "standard":
                        // Plain "standard" passes 3, so it behaves exactly like "standard3".
                        jo = JiangSuSocialCardBusiness.ReadSocialCardByStandard(3);
                        break;
                    case "standard1":
                        jo = JiangSuSocialCardBusiness.ReadSocialCardByStandard(1);
                        break;
                    case "standard2":
                        jo = JiangSuSocialCardBusiness.ReadSocialCardByStandard(2);
                        break;
                    case "standard3":
                        jo = JiangSuSocialCardBusiness.ReadSocialCardByStandard(3);
                        break;
                    case "standard4":
                        jo = JiangSuSocialCardBusiness.ReadSocialCardByStandard(4);
                        break;
                    default:
                        jo.Add("success", false);
                        jo.Add("code", 1001);
                        // The message echoes the id as received, before lowercasing, and lists
                        // every accepted name; keep the list in step with the cases above.
                        jo.Add("message", $"江苏医保操作【{id}】错误！允许的操作为【init、readcard、readcard_pin、readcard_auto、readcard_auto_pin、verifypin、changepin、status、reset、getpersoninfo、checkdll、offline、diagnose、testconfig、standard、standard1、standard2、standard3、standard4】");
                        jo.Add("device", "江苏医保社保卡读卡器");
                        break;
                }
            }
            catch (Exception e)
            {
                // When a business call throws, jo was never reassigned and is still the empty
                // object. JObject.Add therefore meets no existing keys and cannot throw on a
                // duplicate.
                jo.Add("success", false);
                jo.Add("code", 9001);
                jo.Add("message", $"江苏医保操作异常: {e.Message}");
                jo.Add("device", "江苏医保社保卡读卡器");
                // Only the exception path adds a timestamp, in local time with 24-hour hours.
                jo.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            return jo;
        }
    }
}
