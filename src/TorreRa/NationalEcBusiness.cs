/*
 * Wraps the NationECCode.dll export NationEcTrans to read a national medical insurance electronic
 * certificate, to read an ID card through the certificate terminal, or to run a face
 * authentication. Each outcome comes back as a JObject with code 200 or 1001, a message and a
 * type. Query and FaceRequest build the JSON request, and Trans sends it to the NationEcUrl
 * setting and deserialises the reply into ReadCardResult. The public methods differ only in how
 * the reply's data becomes the data string. Face authentication needs two Trans calls in order,
 * the second using the authNo from the first, and every exception is turned into a Failure result.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    /// <summary>
    /// 国家医保电子凭证业务逻辑类
    /// 使用 NationECCode.dll 实现电子凭证（二维码）、刷脸认证和身份证读取
    /// </summary>
    class NationalEcBusiness
    {
        #region DLL函数声明

        /// <summary>
        /// 电子凭证交易接口
        /// </summary>
        /// <param name="strUrl">医保服务器地址</param>
        /// <param name="InData">输入参数JSON字符串</param>
        /// <param name="OutData">输出结果（JSON）</param>
        /// <returns>返回码字符串，"0000"为调用成功</returns>
        [DllImport("NationECCode.dll", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr NationEcTrans(string strUrl, string InData, ref byte OutData);

        #endregion

        #region 电子凭证

        /// <summary>
        /// 读取医保电子凭证（二维码），data为 {resultcode,data,resultmsg} 格式的JSON字符串
        /// </summary>
        /// <param name="businessType">业务类型，如01101</param>
        /// <returns>读取结果</returns>
        public static JObject ReadQrCode(string businessType)
        {
            // 与江苏医保电子凭证解码相同的转换
            return Query(businessType, "qrcode", person => JsonConvert.SerializeObject(JiangSuSocialCardBusiness.BuildEcResult(person)));
        }

        /// <summary>
        /// 读取医保电子凭证（二维码），data为平台返回的原始data（JSON字符串）
        /// </summary>
        /// <param name="businessType">业务类型，如01101</param>
        /// <returns>读取结果</returns>
        public static JObject ReadQrCode2(string businessType)
        {
            // Formatting.None writes the platform data back as compact JSON without mapping, so
            // only its content, not its layout, matches the device reply.
            return Query(businessType, "qrcode", person => person.ToString(Formatting.None));
        }

        /// <summary>
        /// 通过电子凭证终端读取身份证，data为身份证标准格式：
        /// 卡号^姓名^性别^民族^出生日期^户籍地址^签发机关^有效期^照片^描述^医疗保障号
        /// </summary>
        /// <param name="businessType">业务类型，如01101</param>
        /// <returns>读取结果</returns>
        public static JObject ReadIdCard(string businessType)
        {
            // Only the first five standard fields are filled, a missing property becomes an empty
            // string, and six empty strings pad the result to the 11 ID-card fields: idNo, 王五,
            // gender 1, nationality 01 and birthday 1990-01-01 give
            // "idNo^王五^1^01^1990-01-01^^^^^^".
            return Query(businessType, "idcard", person => string.Join("^", new string[] {
                person["idNo"]?.ToString() ?? "",        // 0: 卡号
                person["userName"]?.ToString() ?? "",    // 1: 姓名
                person["gender"]?.ToString() ?? "",      // 2: 性别
                person["nationality"]?.ToString() ?? "", // 3: 民族
                person["birthday"]?.ToString() ?? "",    // 4: 出生日期
                "", "", "", "", "", ""
            }));
        }

        #endregion

        #region 刷脸认证

        /// <summary>
        /// 刷脸认证：先获取授权码（cn.nhsa.ec.auth），再以授权码获取医保身份（cn.nhsa.auth.check）
        /// </summary>
        /// <param name="businessType">业务类型，如01101</param>
        /// <returns>认证结果，data为平台返回的JSON字符串</returns>
        public static JObject ReadFace(string businessType)
        {
            JObject result = new JObject();
            try
            {
                string outData;
                // The first call, cn.nhsa.ec.auth, is sent without authNo, and a non-zero code in
                // its reply stops the flow before the identity check.
                ReadCardResult auth = Trans(FaceRequest("cn.nhsa.ec.auth", businessType, null), out outData);
                if (auth.code != 0)
                {
                    return Failure(auth.message, "face");
                }

                // The auth reply's data must deserialise into FaceAuthData, and its authNo is the
                // only value carried into the second request.
                var authData = JsonConvert.DeserializeObject<FaceAuthData>(auth.data.ToString());
                ReadCardResult check = Trans(FaceRequest("cn.nhsa.auth.check", businessType, authData.authNo), out outData);
                if (check.code != 0)
                {
                    return Failure(check.message, "face");
                }

                result.Add("code", 200);
                result.Add("message", "刷脸获取医保身份成功");
                result.Add("type", "face");
                // outData now holds the whole JSON reply of cn.nhsa.auth.check (code, message and
                // data), not only its data part, so callers find the person under data.data.
                result.Add("data", outData);
                result.Add("sign", null);
            }
            catch (Exception ex)
            {
                return Failure(ex.Message, "face");
            }
            return result;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Read on every use, so a missing NationEcOrgId setting gives null orgId values.
        /// </summary>
        private static string OrgId => ConfigurationManager.AppSettings["NationEcOrgId"];

        /// <summary>
        /// 电子凭证查询（ec.query），成功时以转换函数生成data
        /// </summary>
        private static JObject Query(string businessType, string type, Func<JObject, string> toData)
        {
            JObject result = new JObject();
            try
            {
                // orgId appears both at the top level and inside data, and the office and operator
                // values are fixed for every query.
                var inData = new
                {
                    data = new
                    {
                        orgId = OrgId,
                        businessType = businessType,
                        deviceType = "",
                        officeId = "32760",
                        officeName = "医保科",
                        operatorId = "system001",
                        operatorName = "系统管理员"
                    },
                    transType = "ec.query",
                    orgId = OrgId
                };

                string outData;
                // There are two failure levels: a DLL return code other than "0000" throws inside
                // Trans and ends in the catch, and a delivered reply with a non-zero code returns
                // its own message here.
                ReadCardResult reply = Trans(JsonConvert.SerializeObject(inData), out outData);
                if (reply.code != 0)
                {
                    return Failure(reply.message, type);
                }

                result.Add("code", 200);
                result.Add("message", "电子凭证读取成功");
                result.Add("type", type);
                // reply.data was deserialised as object, so FromObject turns it back into a
                // JObject for the conversion passed in by the public method.
                result.Add("data", toData(JObject.FromObject(reply.data)));
            }
            catch (Exception ex)
            {
                return Failure(ex.Message, type);
            }
            return result;
        }

        /// <summary>
        /// 刷脸接口的请求参数
        /// </summary>
        private static string FaceRequest(string apiName, string businessType, string authNo)
        {
            // The serializer ignores nulls, so authNo is left out on the first call, and orgId too
            // if its setting is absent.
            var inData = new
            {
                inputdata = new
                {
                    bizFlag = businessType,
                    authNo = authNo,
                    outUrl = "",
                    orgId = OrgId,
                    extra = "",
                    dataType = "",
                    nationalEc = "",
                    token = "",
                    serType = ""
                },
                orgId = OrgId,
                apiName = apiName
            };
            // 获取授权码时没有authNo，不输出该字段
            return JsonConvert.SerializeObject(inData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// 调用NationEcTrans，返回码不为"0000"时抛出异常
        /// </summary>
        private static ReadCardResult Trans(string inData, out string outData)
        {
            // The DLL writes its reply into this zeroed 4096-byte buffer through a reference to
            // its first byte, so unused bytes decode as NUL characters.
            var byteArray = new byte[4096];
            var pointer = NationEcTrans(ConfigurationManager.AppSettings["NationEcUrl"], inData, ref byteArray[0]);
            var retString = Marshal.PtrToStringAnsi(pointer).Trim().Replace("\0", "");
            // The whole buffer is decoded with the system default ANSI code page, then trimmed and
            // stripped of NULs so that only the JSON text is deserialised.
            outData = Encoding.Default.GetString(byteArray).Trim().Replace("\0", "");
            if (retString != "0000")
            {
                throw new Exception("DLL调用失败，返回码: " + retString);
            }
            return JsonConvert.DeserializeObject<ReadCardResult>(outData);
        }

        /// <summary>
        /// 失败结果
        /// </summary>
        private static JObject Failure(string message, string type)
        {
            // Failure results carry 1001 and no data field.
            JObject result = new JObject();
            result.Add("code", 1001);
            result.Add("message", message);
            result.Add("type", type);
            return result;
        }

        #endregion
    }
}
