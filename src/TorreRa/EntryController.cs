/*
 * Routes card-reader and insurance requests arriving over HTTP to static business classes and
 * reshapes what they return into JSON replies. Get splits an underscore-separated query value into
 * a reader type plus an operation or business type, calls the matching reader method, and for some
 * readers passes the raw result through a converter that turns it into a caret-joined data string
 * or a filtered passthrough object. PostWorkInjury reads an action from a JSON body, hands it to
 * one of several private handlers or straight to JiangSuWorkInjuryBusiness, and merges the
 * controller's debug fields into whatever comes back. Its catch blocks and closing checks make
 * sure every reply carries success, code and device keys plus exit timestamps.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Web.Http;

namespace TorreRa
{
    /// <summary>
    /// Holds no fields, so every call builds its own result objects and nothing is shared between
    /// requests through this class; any device or session state lives in the static business
    /// classes it calls.
    /// </summary>
    public class EntryController : ApiController
    {
        /// <summary>
        /// 统一读卡接口 - 支持多种读卡器类型（含江苏医保政策）
        /// 输出完全兼容现有标准格式
        /// </summary>
        /// <param name="param">读卡类型，支持以下类型：
        /// 传统类型：sicard, idcard, idcard2, qrcode, qrcode2, face
        /// 华视专用：huashi, huashi_init, huashi_status
        /// 江苏专用：jiangsu, jiangsu_init, jiangsu_verifypin, jiangsu_changepin 等
        /// </param>
        /// <returns></returns>
        public JObject Get(string param)
        {
            // Starts empty; successful branches replace it with the object a business method
            // returns, while the error branches add code and message to this same empty instance,
            // which is why those branches call Add instead of creating a new object.
            JObject jobj = new JObject();

            // Only null is rejected here; an empty string splits into one empty segment, so
            // readType becomes "" and the request falls through to the unknown-type branch at the
            // end, whose message then shows an empty type.
            if (param == null)
            {
                jobj.Add("code", 1001);
                jobj.Add("message", "参数为空！");
                return jobj;
            }

            // 解析参数
            string[] segments = param.Split('_');
            // Normally the first underscore segment, except that the two-segment forms
            // jiangsu_face and jiangsu_qrcode are kept together so they reach their own branches
            // instead of the plain jiangsu branch.
            string readType;

            // 检查是否为江苏医保人脸参数 (jiangsu_face规则)
            if (segments.Length >= 2 && segments[0].Equals("jiangsu") &&
                (segments[1].Equals("face") || segments[1].Equals("qrcode")))
            {
                // For example "jiangsu_face_01301" splits into ["jiangsu","face","01301"], giving
                // readType "jiangsu_face"; the third segment is read later as the business type.
                readType = segments[0] + "_" + segments[1];
            }
            else
            {
                // For example "huashi_init_1002" gives "huashi", and "qrcode_01301" gives
                // "qrcode"; string.Equals is ordinal and case-sensitive, so "QRCODE" lands in the
                // unknown-type branch.
                readType = segments[0];
            }

            // 业务类型（第二段），未指定时默认01101（门诊挂号），与江苏医保电子凭证、刷脸一致
            string ecBusinessType = segments.Length > 1 ? segments[1] : "01101";

            // 路由到相应的读卡器
            if (readType.Equals("qrcode"))
            {
                // The qrcode, qrcode2, face and idcard2 branches all pass ecBusinessType, taken
                // from the second segment: "qrcode_01301" passes "01301", while a bare "qrcode"
                // passes the default "01101". The second segment is not checked for format here.
                jobj = NationalEcBusiness.ReadQrCode(ecBusinessType);
            }
            else if (readType.Equals("qrcode2"))
            {
                jobj = NationalEcBusiness.ReadQrCode2(ecBusinessType);
            }
            else if (readType.Equals("face"))
            {
                jobj = NationalEcBusiness.ReadFace(ecBusinessType);
            }
            else if (readType.Equals("sicard"))
            {
                // The sicard and idcard paths take no arguments, so any extra segments such as
                // "sicard_01101" are ignored.
                jobj = SsCardBusiness.ReadSiCard();
            }
            else if (readType.Equals("idcard"))
            {
                jobj = SsCardBusiness.ReadIdCard();
            }
            else if (readType.Equals("idcard2"))
            {
                // Unlike "idcard", which goes to SsCardBusiness, "idcard2" goes to
                // NationalEcBusiness and carries the business type from the second segment.
                jobj = NationalEcBusiness.ReadIdCard(ecBusinessType);
            }
            else if (readType.Equals("huashi"))
            {
                // 华视读卡器处理
                string operation = segments.Length > 1 ? segments[1] : "readcard";

                // 检查是否为5位数字（业务类型代码）
                if (segments.Length > 1 && IsBusinessCode(segments[1]))
                {
                    // 如果第二段是业务类型代码，使用默认操作
                    operation = "readcard";
                }

                // Resolving the operation: "huashi" gives readcard by default, "huashi_status"
                // gives status, and "huashi_01101" first gives "01101", but IsBusinessCode then
                // resets it to readcard, so a five-digit business code after huashi acts like a
                // plain read.
                if (operation.Equals("init"))
                {
                    // 初始化操作
                    int port = segments.Length > 2 ? int.Parse(segments[2]) : 1001;
                    // The port comes from the third segment, e.g. "huashi_init_1002" uses 1002,
                    // and with no third segment it uses 1001. int.Parse throws on a non-numeric or
                    // out-of-range segment, and Get has no try block, so that exception leaves
                    // this method instead of becoming a code 1001 reply.
                    jobj = HuaShiIdCardBusiness.Initialize(port);
                }
                else if (operation.Equals("readcard"))
                {
                    // 读卡操作 - 转换为标准格式
                    JObject huashiJobj = HuaShiIdCardBusiness.ReadIdCard("", true);
                    // Both read operations call ReadIdCard or ReadIdCardContinuous with an empty
                    // string and true, and then reshape the result. The init, status and close
                    // results are returned exactly as HuaShiIdCardBusiness builds them.
                    jobj = ConvertHuaShiDataToStandardFormat(huashiJobj);
                }
                else if (operation.Equals("continuous"))
                {
                    // 连续读卡操作 - 转换为标准格式
                    JObject huashiJobj = HuaShiIdCardBusiness.ReadIdCardContinuous("", true);
                    jobj = ConvertHuaShiDataToStandardFormat(huashiJobj);
                }
                else if (operation.Equals("status"))
                {
                    // 获取设备状态
                    jobj = HuaShiIdCardBusiness.GetDeviceStatus();
                }
                else if (operation.Equals("close"))
                {
                    // 关闭设备
                    jobj = HuaShiIdCardBusiness.Close();
                }
                else
                {
                    // This reply has code and message but no success key, unlike the jiangsu error
                    // replies further down.
                    jobj.Add("code", 1001);
                    jobj.Add("message", "华视读卡器操作【" + operation + "】错误！允许的操作为【init、readcard、continuous、status、close】");
                }
            }
            else if (readType.Equals("jiangsu_face"))
            {
                // 江苏医保刷脸认证处理
                string businessType = segments.Length > 2 ? segments[2] : "01101";

                // 验证业务类型是否有效
                if (!JiangSuSocialCardBusiness.IsValidBusinessType(businessType))
                {
                    // Reached when the third segment, or the default "01101" when it is missing,
                    // fails JiangSuSocialCardBusiness.IsValidBusinessType; for example
                    // "jiangsu_face_abc" tests "abc". The reply is built in the still-empty jobj.
                    jobj.Add("success", false);
                    jobj.Add("code", 1001);
                    jobj.Add("message", "江苏医保刷脸业务类型【" + businessType + "】无效！支持的业务类型：01101(门诊挂号)、01301(门诊结算)、02121(药店购药)等");
                    jobj.Add("type", "face");
                    jobj.Add("device", "江苏医保刷脸认证器（NationECCode.dll）");
                    // Only this face error echoes the rejected businessType back; the two
                    // electronic-certificate error replies below leave it out.
                    jobj.Add("businessType", businessType);
                }
                else
                {
                    // 调用江苏医保刷脸认证
                    jobj = JiangSuSocialCardBusiness.ReadFace(businessType);

                    // 转换为标准格式
                    jobj = ConvertJiangSuFaceAuthToStandardFormat(jobj);
                }
            }
            else if (readType.Equals("jiangsu_qrcode"))
            {
                // 江苏医保电子凭证处理
                string businessType = segments.Length > 2 ? segments[2] : "01101";

                // 验证业务类型是否有效
                if (!JiangSuSocialCardBusiness.IsValidBusinessType(businessType))
                {
                    // Same validation as the face path, using the third segment. On the valid path
                    // ReadElectronicCertificate gets fixed operator id, name and department
                    // arguments written into this method, not values from the request.
                    jobj.Add("success", false);
                    jobj.Add("code", 1001);
                    jobj.Add("message", "江苏医保电子凭证业务类型【" + businessType + "】无效！支持的业务类型：01101(门诊挂号)、01301(门诊结算)、02121(药店购药)等");
                    jobj.Add("type", "qrcode");
                    jobj.Add("device", "江苏医保电子凭证解码器");
                }
                else
                {
                    // 调用江苏医保电子凭证读取
                    jobj = JiangSuSocialCardBusiness.ReadElectronicCertificate(businessType, "system001", "系统管理员", "32760", "医保科");

                    // 转换为标准格式
                    jobj = ConvertJiangSuElectronicCertificateToStandardFormat(jobj);
                }
            }
            else if (readType.Equals("jiangsu"))
            {
                // 江苏医保社保卡处理
                string operation = segments.Length > 1 ? segments[1] : "readcard";
                // readcard_pin 本身含有下划线
                if (segments.Length > 2 && segments[2].Equals("pin")) operation += "_pin";

                // 检查是否为5位数字（业务类型代码）
                if (segments.Length > 1 && IsBusinessCode(segments[1]))
                {
                    // 如果第二段是业务类型代码，使用默认操作
                    operation = "readcard";
                }

                // Resolution order matters: the "_pin" suffix is added before the business-code
                // check. "jiangsu_readcard_pin" becomes "readcard_pin"; "jiangsu_01101" becomes
                // readcard; "jiangsu_01101_pin" first becomes "01101_pin", then the check on
                // segment 1 ("01101") resets it to readcard, so the pin suffix is dropped.
                // "jiangsu_status_pin" becomes "status_pin" and falls to the error branch.
                if (operation.Equals("init"))
                {
                    // 初始化操作（使用默认配置）
                    jobj = JiangSuSocialCardBusiness.Initialize(null);
                }
                else if (operation.Equals("readcard"))
                {
                    // 读卡操作（无PIN或占位PIN）
                    jobj = JiangSuSocialCardBusiness.ReadSocialCard(false, false);

                    // 转换为标准格式
                    jobj = ConvertJiangSuDataToStandardFormat(jobj);
                }
                else if (operation.Equals("readcard_pin"))
                {
                    // 读卡操作（使用预设PIN码）
                    jobj = JiangSuSocialCardBusiness.ReadSocialCard(true, false);

                    // 转换为标准格式
                    jobj = ConvertJiangSuDataToStandardFormat(jobj);
                }
                else if (operation.Equals("verifypin"))
                {
                    // 验证PIN码
                    jobj = JiangSuSocialCardBusiness.VerifyCardPIN();
                }
                else if (operation.Equals("changepin"))
                {
                    // 修改PIN码
                    jobj = JiangSuSocialCardBusiness.ChangeCardPIN();
                }
                else if (operation.Equals("status"))
                {
                    // 获取设备状态
                    jobj = JiangSuSocialCardBusiness.GetDeviceStatus();
                }
                else if (operation.Equals("reset"))
                {
                    // 重置系统状态
                    jobj = JiangSuSocialCardBusiness.ResetSystemState();
                }
                else if (operation.Equals("getpersoninfo"))
                {
                    // 获取人员信息（无参数）
                    jobj = JiangSuSocialCardBusiness.GetPersonInfo("socialcard", "");
                }
                else if (operation.Equals("checkdll"))
                {
                    // 检查DLL文件
                    jobj = JiangSuSocialCardBusiness.CheckDllExists();
                }
                else if (operation.Equals("qrcode") || operation.Equals("ec"))
                {
                    // 江苏医保电子凭证（二维码）读取
                    string businessType = segments.Length > 2 ? segments[2] : "01101";

                    // 验证业务类型是否有效
                    if (!JiangSuSocialCardBusiness.IsValidBusinessType(businessType))
                    {
                        // Reached by forms such as "jiangsu_ec_02121", where the third segment is
                        // the business type; it uses the same checks, fixed operator arguments and
                        // converter as the jiangsu_qrcode branch.
                        jobj.Add("success", false);
                        jobj.Add("code", 1001);
                        jobj.Add("message", "江苏医保电子凭证业务类型【" + businessType + "】无效！支持的业务类型：01101(门诊挂号)、01301(门诊结算)、02121(药店购药)等");
                        jobj.Add("type", "qrcode");
                        jobj.Add("device", "江苏医保电子凭证解码器");
                    }
                    else
                    {
                        // 调用江苏医保电子凭证读取
                        jobj = JiangSuSocialCardBusiness.ReadElectronicCertificate(businessType, "system001", "系统管理员", "32760", "医保科");

                        // 转换为标准格式
                        jobj = ConvertJiangSuElectronicCertificateToStandardFormat(jobj);
                    }
                }
                else
                {
                    // Unlike the huashi error, this reply includes success=false, and the
                    // operation it echoes may carry the appended "_pin" suffix.
                    jobj.Add("success", false);
                    jobj.Add("code", 1001);
                    jobj.Add("message", "江苏医保操作【" + operation + "】错误！允许的操作为【init、readcard、readcard_pin、verifypin、changepin、status、reset、getpersoninfo、checkdll、qrcode、ec】");
                }
            }
            else
            {
                // Catches every first segment not matched above, including the empty string from
                // an empty parameter; readType is echoed back exactly as received.
                jobj.Add("code", 1001);
                jobj.Add("message", "读卡类别【" + readType + "】错误！允许的类别为【sicard、idcard、idcard2、qrcode、qrcode2、face、huashi、jiangsu、jiangsu_qrcode、jiangsu_face】");
            }

            // There is no final normalization here, unlike PostWorkInjury, so which keys the reply
            // carries depends entirely on the branch taken and on the business method's own
            // result.
            return jobj;
        }

        /// <summary>
        /// 检查是否为5位数字的业务类型代码
        /// </summary>
        /// <param name="code">代码字符串</param>
        /// <returns>是否为5位数字</returns>
        private bool IsBusinessCode(string code)
        {
            // Null, empty and any length other than five are rejected before the loop, so "011010"
            // and "0110" both return false.
            if (string.IsNullOrEmpty(code) || code.Length != 5)
                return false;

            // 检查是否全部为数字
            foreach (char c in code)
            {
                // Returns false at the first non-digit, so "0110A" fails on its last character;
                // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
                if (!char.IsDigit(c))
                    return false;
            }

            // Reached only for exactly five digit characters, e.g. "01101" or "02121".
            return true;
        }

        /// <summary>
        /// 转换华视数据为标准格式
        /// </summary>
        /// <param name="huashiResult">华视读卡器原始返回结果</param>
        /// <returns>标准格式的返回结果</returns>
        private JObject ConvertHuaShiDataToStandardFormat(JObject huashiResult)
        {
            // Used only on the success path; on a reader error the reader's own object is returned
            // instead, so callers may get either shape.
            JObject standardResult = new JObject();

            // The try covers the int cast on "code" as well: a missing or non-numeric code makes
            // the cast throw, and the catch turns that into a code 1001 reply.
            try
            {
                // 检查华视读卡器是否成功
                if ((int)huashiResult["code"] != 200)
                {
                    // Any non-200 code returns the reader's object unchanged, with all its keys,
                    // so error replies keep the reader's own codes and messages.
                    return huashiResult; // 直接返回错误结果
                }

                JToken huashiData = huashiResult["data"];
                // Only a missing "data" key is C# null here; an explicit JSON null is a token and
                // passes this check, after which the field reads below throw into the catch.
                if (huashiData == null)
                {
                    standardResult.Add("code", 1001);
                    standardResult.Add("message", "华视读卡器返回数据为空");
                    return standardResult;
                }

                // 提取华视字段
                string idCode = huashiData["idCode"]?.ToString() ?? "";
                // Each missing field becomes "", so every value keeps its fixed position in the
                // caret-joined string even when the reader leaves fields out.
                string name = huashiData["name"]?.ToString() ?? "";
                string sex = huashiData["sex"]?.ToString() ?? "";
                string nation = huashiData["nation"]?.ToString() ?? "";
                string birthday = huashiData["birthday"]?.ToString() ?? "";
                string address = huashiData["address"]?.ToString() ?? "";
                string department = huashiData["department"]?.ToString() ?? "";
                string startDate = huashiData["startDate"]?.ToString() ?? "";
                string endDate = huashiData["endDate"]?.ToString() ?? "";
                // Start and end are joined with no separator: a start of "A" and an end of "B"
                // give "AB" at position 7, so a consumer must know each part's length to split
                // them again.
                string validDate = startDate + endDate;
                string photoBase64 = huashiData["photoBase64"]?.ToString() ?? "";
                // Kept as an empty string so position 9 still exists in the output.
                string description = ""; // 华视没有描述字段，留空

                // 组装标准格式：
                // 卡号^姓名^性别^民族^出生日期^户籍地址^签发机关^有效期^照片Base64^描述^医疗保障号
                string data = string.Join("^", new string[] {
                    idCode,           // 0: 卡号（华视idCode）
                    name,             // 1: 姓名
                    sex,              // 2: 性别
                    nation,           // 3: 民族
                    birthday,         // 4: 出生日期
                    address,          // 5: 户籍地址
                    department,       // 6: 签发机关
                    validDate,        // 7: 有效期
                    photoBase64,      // 8: 照片（Base64）
                    description,      // 9: 描述（留空）
                    ""                // 10: 医疗保障号（留空）
                });

                // 构建返回结果
                standardResult.Add("code", 200);
                // The result has 11 positions joined by 10 carets, in the order listed above;
                // positions 9 and 10 are always empty for this reader.
                standardResult.Add("message", "华视读卡器读取成功（已转换为标准格式）");
                // "data" is one plain string, not a JSON object; consumers split it on '^' and
                // read it by index.
                standardResult.Add("data", data);
                standardResult.Add("device", "华视电子身份证读卡器");
                // The originalType tag tells consumers which position layout the data string uses,
                // since the social-card converter below uses a different one.
                standardResult.Add("originalType", "huashi_idcard");
            }
            catch (System.Exception ex)
            {
                // Any exception in the reshaping, such as a bad code cast, gives code 1001 with
                // the exception message and drops the reader's result.
                standardResult.Add("code", 1001);
                standardResult.Add("message", "华视数据格式转换异常: " + ex.Message);
            }

            return standardResult;
        }

        /// <summary>
        /// 转换江苏医保数据为标准格式
        /// </summary>
        /// <param name="jiangsuResult">江苏医保读取结果</param>
        /// <returns>标准格式的返回结果</returns>
        private JObject ConvertJiangSuDataToStandardFormat(JObject jiangsuResult)
        {
            // Shares the structure of the HuaShiIdCardBusiness converter, but returns a rebuilt
            // object on failure instead of the original one.
            JObject standardResult = new JObject();

            try
            {
                // 检查江苏医保读取是否成功
                if (!(bool)jiangsuResult["success"] || (int)jiangsuResult["code"] != 200)
                {
                    // 如果江苏医保读取失败，直接返回原始错误结果
                    standardResult.Add("code", jiangsuResult["code"]);
                    // Failure copies only code and message and fixes the device name; success and
                    // any other keys from the social-card result are dropped. A missing "success"
                    // or "code" makes the casts above throw, which the catch reports as 1001.
                    standardResult.Add("message", jiangsuResult["message"]);
                    standardResult.Add("device", "江苏医保社保卡读卡器");
                    return standardResult;
                }

                JToken jiangsuData = jiangsuResult["data"];
                // Same null check as the other converter: a missing data key gives 1001 with its
                // own message.
                if (jiangsuData == null)
                {
                    standardResult.Add("code", 1001);
                    standardResult.Add("message", "江苏医保返回数据为空");
                    return standardResult;
                }

                // 提取江苏医保字段并转换为标准格式
                string cardNumber = jiangsuData["cardNumber"]?.ToString() ?? "";
                // Note that the identity-number position is filled from "socialSecurityNumber",
                // while "cardNumber" fills position 0.
                string name = jiangsuData["name"]?.ToString() ?? "";
                string idCard = jiangsuData["socialSecurityNumber"]?.ToString() ?? "";
                string sex = jiangsuData["sex"]?.ToString() ?? "";
                string nation = jiangsuData["nation"]?.ToString() ?? "";
                string birthday = jiangsuData["birthday"]?.ToString() ?? "";
                string address = jiangsuData["address"]?.ToString() ?? "";
                string issueDate = jiangsuData["issueDate"]?.ToString() ?? "";
                // Issue and expiry dates stay separate here (positions 7 and 8) instead of being
                // joined into one value as for the other reader.
                string validDate = jiangsuData["expireDate"]?.ToString() ?? "";
                string department = jiangsuData["department"]?.ToString() ?? "";
                string photo = jiangsuData["photo"]?.ToString() ?? "";
                string description = ""; // 江苏医保没有描述字段，留空

                // 组装格式：
                // 卡号^姓名^身份证号^性别^民族^出生日期^户籍地址^签发日期^有效期^签发机关^照片Base64^描述^医疗保障号
                string data = string.Join("^", new string[] {
                    cardNumber,       // 0: 卡号
                    name,             // 1: 姓名
                    idCard,           // 2: 身份证号
                    sex,              // 3: 性别
                    nation,           // 4: 民族
                    birthday,         // 5: 出生日期
                    address,          // 6: 户籍地址
                    issueDate,        // 7: 签发日期
                    validDate,        // 8: 有效期
                    department,       // 9: 签发机关
                    photo,            // 10: 照片（Base64）
                    description,      // 11: 描述（留空）
                    ""                // 12: 医疗保障号（留空）
                });

                // 构建返回结果
                standardResult.Add("code", 200);
                // The result has 13 positions joined by 12 carets; because the id number sits at
                // position 2, every later field is shifted compared with the other layout, e.g.
                // sex is at 3 here but at 2 there.
                standardResult.Add("message", "江苏医保社保卡读取成功（已转换为标准格式）");
                standardResult.Add("data", data);
                standardResult.Add("device", "江苏医保社保卡读卡器");
                // "jiangsu_socialcard" marks this 13-position layout.
                standardResult.Add("originalType", "jiangsu_socialcard");
            }
            catch (System.Exception ex)
            {
                // Exceptions during reshaping are reported as 1001 with the message; the device
                // key is not set on this path.
                standardResult.Add("code", 1001);
                standardResult.Add("message", "江苏医保数据格式转换异常: " + ex.Message);
            }

            return standardResult;
        }

        /// <summary>
        /// 转换江苏医保电子凭证数据为标准格式
        /// </summary>
        /// <param name="jiangsuEcResult">江苏医保电子凭证读取结果</param>
        /// <returns>标准格式的返回结果</returns>
        private JObject ConvertJiangSuElectronicCertificateToStandardFormat(JObject jiangsuEcResult)
        {
            // Unlike the social-card converter, this does not build a caret string; it copies
            // selected keys from the certificate result so the decoded data reaches the caller
            // unchanged.
            JObject standardResult = new JObject();

            try
            {
                // 检查江苏医保电子凭证读取是否成功
                if (!(bool)jiangsuEcResult["success"] || (int)jiangsuEcResult["code"] != 200)
                {
                    // 如果江苏医保电子凭证读取失败，直接返回原始错误结果
                    standardResult.Add("code", jiangsuEcResult["code"]);
                    // On failure code, message, device and type are copied, with type and device
                    // coming from the certificate result, not fixed here. The casts above throw
                    // when success or code is missing, which ends in the catch below.
                    standardResult.Add("message", jiangsuEcResult["message"]);
                    standardResult.Add("device", jiangsuEcResult["device"]);
                    standardResult.Add("type", jiangsuEcResult["type"]);
                    // The three detail keys are copied only when present, so the failure reply has
                    // no empty placeholders for them.
                    if (jiangsuEcResult["jiangsuErrorCode"] != null)
                    {
                        standardResult.Add("jiangsuErrorCode", jiangsuEcResult["jiangsuErrorCode"]);
                    }
                    if (jiangsuEcResult["jiangsuErrorMessage"] != null)
                    {
                        standardResult.Add("jiangsuErrorMessage", jiangsuEcResult["jiangsuErrorMessage"]);
                    }
                    if (jiangsuEcResult["suggestion"] != null)
                    {
                        standardResult.Add("suggestion", jiangsuEcResult["suggestion"]);
                    }
                    return standardResult;
                }

                // 直接透传原始数据，让业务系统自己解析解码后的字符串

                // 构建透传结果 - 直接包含原始data字段
                standardResult.Add("code", jiangsuEcResult["code"]);
                // On success, eight keys are always written even when the source lacks them; they
                // then hold whatever the indexer returned for a missing key.
                standardResult.Add("message", jiangsuEcResult["message"]);
                standardResult.Add("device", jiangsuEcResult["device"]);
                standardResult.Add("type", jiangsuEcResult["type"]);
                standardResult.Add("originalType", jiangsuEcResult["originalType"]);
                standardResult.Add("timestamp", jiangsuEcResult["timestamp"]);
                // "data" is passed as the decoded value without parsing, so its format is whatever
                // ReadElectronicCertificate puts there.
                standardResult.Add("data", jiangsuEcResult["data"]); // 原始解码数据，业务系统自行解析
                standardResult.Add("readCardResult", jiangsuEcResult["readCardResult"]);

                // 添加江苏特有字段
                if (jiangsuEcResult["businessType"] != null)
                {
                    // Optional keys are copied only when present, the same as on the failure path.
                    standardResult.Add("businessType", jiangsuEcResult["businessType"]);
                }
                if (jiangsuEcResult["interfaceVersion"] != null)
                {
                    standardResult.Add("interfaceVersion", jiangsuEcResult["interfaceVersion"]);
                }
                if (jiangsuEcResult["jiangsuOriginalData"] != null)
                {
                    standardResult.Add("jiangsuOriginalData", jiangsuEcResult["jiangsuOriginalData"]);
                }
            }
            catch (System.Exception ex)
            {
                // The catch adds the exception type name and fixed device and type values, so a
                // caller can tell a conversion fault from a reader error.
                standardResult.Add("code", 1001);
                standardResult.Add("message", "江苏医保电子凭证数据格式转换异常: " + ex.Message);
                standardResult.Add("device", "江苏医保电子凭证解码器");
                standardResult.Add("type", "qrcode");
                standardResult.Add("exception", ex.GetType().Name);
            }

            return standardResult;
        }

        /// <summary>
        /// 转换江苏医保刷脸认证数据为标准格式
        /// </summary>
        /// <param name="jiangsuFaceAuthResult">江苏医保刷脸认证结果</param>
        /// <returns>标准格式的返回结果</returns>
        private JObject ConvertJiangSuFaceAuthToStandardFormat(JObject jiangsuFaceAuthResult)
        {
            // Passes the face-auth result through without looking at success or code, so failures
            // and successes take the same path.
            JObject standardResult = new JObject();

            try
            {
                // 无论成功失败，都透传完整的返回结果给业务系统

                // 构建透传结果 - 直接包含完整的返回信息
                standardResult.Add("code", jiangsuFaceAuthResult["code"]);
                // The "success" key of the source is not copied, and type is always forced to
                // "face" whatever the source says.
                standardResult.Add("message", jiangsuFaceAuthResult["message"]);
                standardResult.Add("type", "face");
                // The ?. operator keeps a missing data key as null; otherwise the token becomes
                // text, so an object or array value arrives as its JSON text and not as nested
                // JSON.
                standardResult.Add("data", jiangsuFaceAuthResult["data"]?.ToString()); // 原始授权数据
                // "sign" is copied unconditionally, beside the authorization data.
                standardResult.Add("sign", jiangsuFaceAuthResult["sign"]);

                // 添加设备信息
                if (jiangsuFaceAuthResult["device"] != null)
                {
                    // Device and the four keys below are copied only when present, so replies from
                    // different failure paths can differ in shape.
                    standardResult.Add("device", jiangsuFaceAuthResult["device"]);
                }

                // 添加江苏特有字段
                if (jiangsuFaceAuthResult["businessType"] != null)
                {
                    standardResult.Add("businessType", jiangsuFaceAuthResult["businessType"]);
                }
                if (jiangsuFaceAuthResult["timestamp"] != null)
                {
                    standardResult.Add("timestamp", jiangsuFaceAuthResult["timestamp"]);
                }
                if (jiangsuFaceAuthResult["authNo"] != null)
                {
                    standardResult.Add("authNo", jiangsuFaceAuthResult["authNo"]);
                }
                if (jiangsuFaceAuthResult["interfaceVersion"] != null)
                {
                    standardResult.Add("interfaceVersion", jiangsuFaceAuthResult["interfaceVersion"]);
                }
            }
            catch (System.Exception ex)
            {
                // The catch writes a fixed device and type "face" plus the exception type name,
                // matching the certificate converter's error shape.
                standardResult.Add("code", 1001);
                standardResult.Add("message", "江苏医保刷脸授权数据格式转换异常: " + ex.Message);
                standardResult.Add("device", "江苏医保刷脸认证器");
                standardResult.Add("type", "face");
                standardResult.Add("exception", ex.GetType().Name);
            }

            return standardResult;
        }

        /// <summary>
        /// 江苏工伤联网接口
        /// POST /api/entry/workinjury
        /// </summary>
        /// <param name="request">请求参数对象</param>
        /// <returns>返回结果</returns>
        [HttpPost]
        [Route("api/entry/workinjury")]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public JObject PostWorkInjury([FromBody] JObject request)
        {
            // 预先初始化调试信息，确保即使异常也能保留
            JObject result = new JObject();
            // These debug keys are set before the try so that every catch block can read them back
            // and restore them after it builds a fresh result object.
            result["debug_entry_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            result["debug_method_entered"] = true;
            result["debug_stage"] = "方法入口";

            try
            {
                // debug_timestamp is set as the try is entered; the closing block adds
                // debug_final_timestamp only when this key is gone.
                result["debug_timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                result["debug_step"] = "Controller方法开始执行";
                result["debug_stage"] = "开始处理";

                // 参数验证
                if (request == null)
                {
                    // A missing or unparsable body gives 1001 with request_parameters set to null.
                    result["success"] = false;
                    result["code"] = 1001;
                    result["message"] = "请求体不能为空";
                    result["device"] = "江苏工伤联网接口";
                    result["debug_step"] = "请求体为空";
                    result["request_parameters"] = null;
                    return result;
                }

                result["debug_step"] = "请求体检查通过";
                // The whole request body is echoed under debug_request and, on most paths, again
                // under request_parameters.
                result["debug_request"] = request;

                // The action is lowercased before matching, so "INIT" and "Init" both reach the
                // "init" case; a missing action becomes "" and is rejected just below.
                string action = request["action"]?.ToString()?.ToLower() ?? "";

                result["debug_action"] = action;
                result["debug_step"] = "解析action参数";

                // An empty action gets code 1002, distinct from the null-body 1001.
                if (string.IsNullOrEmpty(action))
                {
                    result["success"] = false;
                    result["code"] = 1002;
                    result["message"] = "action参数不能为空";
                    result["device"] = "江苏工伤联网接口";
                    result["debug_step"] = "action参数为空";
                    result["request_parameters"] = request;
                    return result;
                }

                result["debug_step"] = "准备执行action: " + action;

                // Each case either replaces result with a handler's object, after
                // PreserveDebugInfo copies the controller's debug keys into it, or writes the
                // error keys into the current result.
                switch (action)
                {
                    case "init":
                        result["debug_step"] = "执行初始化操作";
                        result["debug_stage"] = "准备调用HandleWorkInjuryInit";

                        // 特殊测试：直接返回成功（绕过DLL调用）
                        if (request["test_mode"] != null && request["test_mode"].ToString() == "immediate_return")
                        {
                            // With test_mode equal to "immediate_return", no initialization runs;
                            // the reply reports success and echoes the config under test_config.
                            result["success"] = true;
                            result["code"] = 200;
                            result["message"] = "测试模式：立即返回成功";
                            result["device"] = "江苏工伤联网接口";
                            result["debug_step"] = "测试模式立即返回";
                            result["test_config"] = request["config"];
                            result["request_parameters"] = request;
                        }
                        else
                        {
                            try
                            {
                                // Only the init path has its own try around the handler, so an
                                // exception escaping HandleWorkInjuryInit gives code 1008 here
                                // instead of the outer 1000.
                                JObject initResult = HandleWorkInjuryInit(request);
                                if (initResult != null)
                                {
                                    // 保留已有的Controller调试信息
                                    PreserveDebugInfo(initResult, result);
                                    // PreserveDebugInfo must run before this reassignment, because
                                    // afterwards the controller's debug keys are no longer
                                    // reachable through result.
                                    result = initResult;
                                    // Added after the swap, so this key belongs to the handler's
                                    // object and no PreserveDebugInfo call overwrites it.
                                    result["debug_controller_step"] = "初始化操作完成";
                                    result["request_parameters"] = request;
                                }
                                else
                                {
                                    // A null from the handler gives code 1007 and keeps the
                                    // controller's own object with its debug keys.
                                    result["success"] = false;
                                    result["code"] = 1007;
                                    result["message"] = "HandleWorkInjuryInit返回null";
                                    result["device"] = "江苏工伤联网接口";
                                    result["debug_step"] = "HandleWorkInjuryInit返回null";
                                    result["request_parameters"] = request;
                                }
                            }
                            catch (Exception handlerEx)
                            {
                                // Records the handler exception under both message and
                                // debug_error.
                                result["success"] = false;
                                result["code"] = 1008;
                                result["message"] = "调用HandleWorkInjuryInit异常: " + handlerEx.Message;
                                result["device"] = "江苏工伤联网接口";
                                result["debug_step"] = "HandleWorkInjuryInit调用异常";
                                result["debug_error"] = handlerEx.Message;
                                result["request_parameters"] = request;
                            }
                        }
                        break;

                    case "transaction":
                        result["debug_step"] = "执行交易操作";
                        // No inner try here: HandleWorkInjuryTransaction catches its own
                        // exceptions, and anything else reaches the outer catch blocks.
                        JObject transactionResult = HandleWorkInjuryTransaction(request);
                        // When a handler returns null the result stays the controller's debug-only
                        // object, with no success or code; the closing block then adds
                        // success=false, code 8000 and the device name. The later cases follow the
                        // same rule.
                        if (transactionResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(transactionResult, result);
                            result = transactionResult;
                            result["debug_controller_step"] = "交易操作完成";
                            result["request_parameters"] = request;
                        }
                        break;

                    case "health":
                        result["debug_step"] = "执行健康检查";
                        // Called directly on the business class, with no request fields passed.
                        JObject healthResult = JiangSuWorkInjuryBusiness.HealthCheck();
                        if (healthResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(healthResult, result);
                            result = healthResult;
                            result["debug_controller_step"] = "健康检查完成";
                            result["request_parameters"] = request;
                        }
                        break;

                    case "stats":
                        // Unlike init, transaction and health, this case and those below set no
                        // debug_controller_step.
                        JObject statsResult = JiangSuWorkInjuryBusiness.GetTransactionStatistics();
                        if (statsResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(statsResult, result);
                            result = statsResult;
                            result["request_parameters"] = request;
                        }
                        break;

                    case "signin_status":
                        JObject signInStatusResult = JiangSuWorkInjuryBusiness.GetSignInStatus();
                        if (signInStatusResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(signInStatusResult, result);
                            result = signInStatusResult;
                            result["request_parameters"] = request;
                        }
                        break;

                    case "batch_upload":
                        // HandleWorkInjuryBatchUpload checks that prescriptions is non-empty
                        // itself and returns its own error object.
                        JObject batchUploadResult = HandleWorkInjuryBatchUpload(request);
                        if (batchUploadResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(batchUploadResult, result);
                            result = batchUploadResult;
                            result["request_parameters"] = request;
                        }
                        break;

                    case "complete_process":
                        // HandleWorkInjuryCompleteProcess passes its inputs through without
                        // checking them.
                        JObject completeProcessResult = HandleWorkInjuryCompleteProcess(request);
                        if (completeProcessResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(completeProcessResult, result);
                            result = completeProcessResult;
                            result["request_parameters"] = request;
                        }
                        break;

                    case "retry":
                        // Retry limits come from the body, with defaults applied in
                        // HandleWorkInjuryRetry.
                        JObject retryResult = HandleWorkInjuryRetry(request);
                        if (retryResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(retryResult, result);
                            result = retryResult;
                            result["request_parameters"] = request;
                        }
                        break;

                    case "reverse":
                        // HandleWorkInjuryReverse requires originalMessageId and otherwise returns
                        // code 1012.
                        JObject reverseResult = HandleWorkInjuryReverse(request);
                        if (reverseResult != null)
                        {
                            // 保留已有的Controller调试信息
                            PreserveDebugInfo(reverseResult, result);
                            result = reverseResult;
                            result["request_parameters"] = request;
                        }
                        break;

                    default:
                        // Unknown actions get code 1003 and the list of supported action names.
                        result["success"] = false;
                        result["code"] = 1003;
                        result["message"] = "不支持的操作类型: " + action;
                        result["device"] = "江苏工伤联网接口";
                        result["supportedActions"] = "init, transaction, health, stats, signin_status, batch_upload, complete_process, retry, reverse";
                        result["request_parameters"] = request;
                        break;
                }
            }
            catch (AccessViolationException avEx)
            {
                // 专门捕获访问冲突异常，保留之前的调试信息
                string debugEntryTime = result["debug_entry_time"]?.ToString();
                // The HandleProcessCorruptedStateExceptions and SecurityCritical attributes on
                // this method let an AccessViolationException from native code reach this catch on
                // .NET Framework. The six debug values are saved first, because result is replaced
                // with a new object below.
                bool? debugMethodEntered = result["debug_method_entered"]?.ToObject<bool>();
                string debugStage = result["debug_stage"]?.ToString();
                string debugTimestamp = result["debug_timestamp"]?.ToString();
                JToken debugRequest = result["debug_request"];
                string debugAction = result["debug_action"]?.ToString();

                // 重新创建结果对象并添加错误信息
                result = new JObject();
                result["success"] = false;
                result["code"] = 9001;
                // Code 9001 separates access violations from SEH faults (9002) and general
                // exceptions (1000).
                result["message"] = "DLL访问冲突异常 - 可能是JSSiInterface.dll问题";
                result["device"] = "江苏工伤联网接口";
                result["exception"] = "AccessViolationException";
                result["debug_step"] = "Controller捕获访问冲突异常";
                result["debug_error"] = avEx.Message;
                result["debug_stacktrace"] = avEx.StackTrace;

                // 恢复调试信息
                if (!string.IsNullOrEmpty(debugEntryTime))
                    result["debug_entry_time"] = debugEntryTime;
                // Each saved value is restored only when it holds something, so a key never
                // written before the fault stays absent.
                if (debugMethodEntered.HasValue)
                    result["debug_method_entered"] = debugMethodEntered.Value;
                if (!string.IsNullOrEmpty(debugStage))
                    result["debug_stage"] = debugStage;
                if (!string.IsNullOrEmpty(debugTimestamp))
                    result["debug_timestamp"] = debugTimestamp;
                if (debugRequest != null)
                    result["debug_request"] = debugRequest;
                if (!string.IsNullOrEmpty(debugAction))
                    result["debug_action"] = debugAction;
                // debug_step is not restored: it keeps the catch's own value, so the last step
                // reached before the fault is lost, while debug_stage keeps the earlier stage.
                result["request_parameters"] = request;
            }
            catch (System.Runtime.InteropServices.SEHException sehEx)
            {
                // 专门捕获SEH异常，保留之前的调试信息
                string debugEntryTime = result["debug_entry_time"]?.ToString();
                bool? debugMethodEntered = result["debug_method_entered"]?.ToObject<bool>();
                string debugStage = result["debug_stage"]?.ToString();
                string debugTimestamp = result["debug_timestamp"]?.ToString();
                JToken debugRequest = result["debug_request"];
                string debugAction = result["debug_action"]?.ToString();

                // SEHException is caught before the general Exception, as catch order requires; it
                // uses code 9002 with the same save-and-restore pattern.
                result = new JObject();
                result["success"] = false;
                result["code"] = 9002;
                result["message"] = "结构化异常处理错误 - DLL调用失败";
                result["device"] = "江苏工伤联网接口";
                result["exception"] = "SEHException";
                result["debug_step"] = "Controller捕获SEH异常";
                result["debug_error"] = sehEx.Message;
                result["debug_stacktrace"] = sehEx.StackTrace;

                // 恢复调试信息
                if (!string.IsNullOrEmpty(debugEntryTime))
                    result["debug_entry_time"] = debugEntryTime;
                if (debugMethodEntered.HasValue)
                    result["debug_method_entered"] = debugMethodEntered.Value;
                if (!string.IsNullOrEmpty(debugStage))
                    result["debug_stage"] = debugStage;
                if (!string.IsNullOrEmpty(debugTimestamp))
                    result["debug_timestamp"] = debugTimestamp;
                if (debugRequest != null)
                    result["debug_request"] = debugRequest;
                if (!string.IsNullOrEmpty(debugAction))
                    result["debug_action"] = debugAction;
                result["request_parameters"] = request;
            }
            catch (Exception ex)
            {
                // 其他异常，保留之前的调试信息
                string debugEntryTime = result["debug_entry_time"]?.ToString();
                bool? debugMethodEntered = result["debug_method_entered"]?.ToObject<bool>();
                string debugStage = result["debug_stage"]?.ToString();
                string debugTimestamp = result["debug_timestamp"]?.ToString();
                JToken debugRequest = result["debug_request"];
                string debugAction = result["debug_action"]?.ToString();

                // The general catch gives code 1000 and adds debug_exception_details with the full
                // ToString output, which the other two catches leave out.
                result = new JObject();
                result["success"] = false;
                result["code"] = 1000;
                result["message"] = "工伤联网接口处理异常: " + ex.Message;
                result["device"] = "江苏工伤联网接口";
                result["exception"] = ex.GetType().Name;
                result["debug_step"] = "Controller捕获一般异常";
                result["debug_error"] = ex.Message;
                result["debug_stacktrace"] = ex.StackTrace;
                result["debug_exception_details"] = ex.ToString();

                // 恢复调试信息
                if (!string.IsNullOrEmpty(debugEntryTime))
                    result["debug_entry_time"] = debugEntryTime;
                if (debugMethodEntered.HasValue)
                    result["debug_method_entered"] = debugMethodEntered.Value;
                if (!string.IsNullOrEmpty(debugStage))
                    result["debug_stage"] = debugStage;
                if (!string.IsNullOrEmpty(debugTimestamp))
                    result["debug_timestamp"] = debugTimestamp;
                if (debugRequest != null)
                    result["debug_request"] = debugRequest;
                if (!string.IsNullOrEmpty(debugAction))
                    result["debug_action"] = debugAction;
                result["request_parameters"] = request;
            }

            // 确保返回值不为null
            if (result == null)
            {
                // Guarantees that the checks below always have an object to write to; the code is
                // 9999.
                result = new JObject();
                result["success"] = false;
                result["code"] = 9999;
                result["message"] = "未知错误 - result为null";
                result["device"] = "江苏工伤联网接口";
                result["debug_step"] = "result为null保护";
                result["request_parameters"] = request;
            }

            // 最终确保关键字段存在
            if (result["success"] == null)
            {
                // Handler objects that lack a success key get false here, e.g. a handler's null
                // result leaves only debug keys, which ends as success=false.
                result["success"] = false;
                result["debug_forced_success"] = "强制添加success字段";
            }
            if (result["code"] == null)
            {
                // Code 8000 marks a reply whose own code was missing, e.g. after a handler
                // returned null.
                result["code"] = 8000;
                result["debug_forced_code"] = "强制添加code字段";
            }
            if (result["device"] == null)
            {
                // Each forced field also sets its own debug_forced_* marker, so these defaults can
                // be told apart from real values.
                result["device"] = "江苏工伤联网接口";
                result["debug_forced_device"] = "强制添加device字段";
            }

            // debug_timestamp is set as the try is entered and is carried over or restored on most
            // paths, so this fallback stamp appears only when it went missing.
            if (result["debug_timestamp"] == null)
                result["debug_final_timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

            // 添加方法退出的最终标记
            result["debug_method_exit"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Set on every return path, after every catch and default above.
            result["debug_return_confirmed"] = true;

            return result;
        }

        /// <summary>
        /// 处理工伤联网初始化
        /// </summary>
        private JObject HandleWorkInjuryInit(JObject request)
        {
            // This object is returned only on failure; on success the business layer's object is
            // returned instead, with handler debug keys added to it.
            JObject result = new JObject();

            // 添加调试信息
            result["debug_handler_entry"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // debug_handler_stage is overwritten at each step, so a failure reply shows the last
            // stage reached.
            result["debug_handler_stage"] = "HandleWorkInjuryInit进入";

            try
            {
                result["debug_handler_stage"] = "解析配置参数";
                JToken configToken = request["config"];
                JObject initResult = null;

                if (configToken != null)
                {
                    result["debug_handler_stage"] = "使用自定义配置";
                    // 使用自定义配置
                    var config = new JiangSuWorkInjuryBusiness.WorkInjuryConfig
                    {
                        FixmedinsCode = configToken["fixmedinsCode"]?.ToString() ?? "FIXMEDINS_CODE",
                        FixmedinsName = configToken["fixmedinsName"]?.ToString() ?? "示范医院",
                        ReceiverSysCode = configToken["receiverSysCode"]?.ToString() ?? "JSYTH",
                        InterfaceVersion = configToken["interfaceVersion"]?.ToString() ?? "V2.1",
                        OperatorType = configToken["operatorType"]?.ToString() ?? "1",
                        DefaultOperator = configToken["defaultOperator"]?.ToString() ?? "001",
                        DefaultOperatorName = configToken["defaultOperatorName"]?.ToString() ?? "系统管理员",
                        LogPath = configToken["logPath"]?.ToString() ?? "logs/workinjury/"
                    };

                    result["debug_handler_stage"] = "准备调用Initialize(config)";

                    // The Initialize result decides the reply shape; only null is treated as
                    // failure here, so a failed initialization still returns its own object.
                    initResult = JiangSuWorkInjuryBusiness.Initialize(config);
                }
                else
                {
                    result["debug_handler_stage"] = "使用默认配置";
                    // 使用默认配置
                    initResult = JiangSuWorkInjuryBusiness.Initialize(null);
                }

                result["debug_handler_stage"] = "Initialize调用完成";

                // A null from Initialize gives code 1005 and this object's debug keys.
                if (initResult == null)
                {
                    result["success"] = false;
                    result["code"] = 1005;
                    result["message"] = "初始化返回结果为null";
                    result["device"] = "江苏工伤联网接口";
                    result["debug_handler_stage"] = "初始化结果为null";
                    return result;
                }

                // 将调试信息合并到初始化结果中
                initResult["debug_handler_complete"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Only debug_handler_complete and debug_handler_stage reach the returned object;
                // debug_handler_entry stays on the discarded result.
                initResult["debug_handler_stage"] = "成功返回";

                return initResult;
            }
            catch (AccessViolationException avEx)
            {
                // Access violations caught here give code 1006 and record the stage name for this
                // catch.
                result["success"] = false;
                result["code"] = 1006;
                result["message"] = "工伤联网初始化访问冲突异常: " + avEx.Message;
                result["device"] = "江苏工伤联网接口";
                result["exception"] = "AccessViolationException";
                result["debug_handler_stage"] = "HandleWorkInjuryInit捕获访问冲突";
                result["debug_error"] = avEx.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Other exceptions give 1004 with the message, the type name and the stack trace.
                result["success"] = false;
                result["code"] = 1004;
                result["message"] = "工伤联网初始化处理异常: " + ex.Message;
                result["device"] = "江苏工伤联网接口";
                result["exception"] = ex.GetType().Name;
                result["debug_handler_stage"] = "HandleWorkInjuryInit捕获一般异常";
                result["debug_error"] = ex.Message;
                result["debug_stacktrace"] = ex.StackTrace;
                return result;
            }
        }

        /// <summary>
        /// 处理工伤联网交易
        /// </summary>
        private JObject HandleWorkInjuryTransaction(JObject request)
        {
            try
            {
                // A missing or empty transactionName gives 1005 before any other field is read.
                string transactionName = request["transactionName"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(transactionName))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["code"] = 1005,
                        ["message"] = "transactionName参数不能为空",
                        ["device"] = "江苏工伤联网接口"
                    };
                }

                // businessParams is turned from a token into a plain object; identifyMode defaults
                // to "1", and qrCodeInfo, operatorId and operatorName default to "".
                object businessParams = request["businessParams"]?.ToObject<object>();
                string identifyMode = request["identifyMode"]?.ToString() ?? "1";
                string qrCodeInfo = request["qrCodeInfo"]?.ToString() ?? "";
                string operatorId = request["operatorId"]?.ToString() ?? "";
                string operatorName = request["operatorName"]?.ToString() ?? "";

                // The business result is returned as-is, null included, which PostWorkInjury then
                // treats as described there.
                return JiangSuWorkInjuryBusiness.ProcessWorkInjuryTransaction(
                    transactionName, businessParams, identifyMode, qrCodeInfo, operatorId, operatorName);
            }
            catch (Exception ex)
            {
                // Exceptions give code 1006 with the message, but no type name or stack trace.
                return new JObject
                {
                    ["success"] = false,
                    ["code"] = 1006,
                    ["message"] = "工伤联网交易处理异常: " + ex.Message,
                    ["device"] = "江苏工伤联网接口"
                };
            }
        }

        /// <summary>
        /// 处理工伤联网批量费用明细上传
        /// </summary>
        private JObject HandleWorkInjuryBatchUpload(JObject request)
        {
            try
            {
                // ToObject throws when prescriptions is not an array, which the catch reports as
                // 1008; a null value, a missing key or an empty array gives 1007.
                object[] prescriptions = request["prescriptions"]?.ToObject<object[]>();
                if (prescriptions == null || prescriptions.Length == 0)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["code"] = 1007,
                        ["message"] = "prescriptions参数不能为空",
                        ["device"] = "江苏工伤联网接口"
                    };
                }

                // patientId and visitNo default to "", so they are optional for this handler.
                string patientId = request["patientId"]?.ToString() ?? "";
                string visitNo = request["visitNo"]?.ToString() ?? "";

                return JiangSuWorkInjuryBusiness.BatchUploadPrescriptions(prescriptions, patientId, visitNo);
            }
            catch (Exception ex)
            {
                // Code 1008 here is the handler's own meaning and is separate from the
                // controller's init-exception 1008.
                return new JObject
                {
                    ["success"] = false,
                    ["code"] = 1008,
                    ["message"] = "工伤联网批量上传处理异常: " + ex.Message,
                    ["device"] = "江苏工伤联网接口"
                };
            }
        }

        /// <summary>
        /// 处理工伤联网完整流程
        /// </summary>
        private JObject HandleWorkInjuryCompleteProcess(JObject request)
        {
            try
            {
                // Neither input is checked: a missing key passes null, and a non-array feeDetails
                // makes ToObject throw into the catch.
                object patientInfo = request["patientInfo"]?.ToObject<object>();
                object[] feeDetails = request["feeDetails"]?.ToObject<object[]>();

                return JiangSuWorkInjuryBusiness.CompleteWorkInjuryProcess(patientInfo, feeDetails);
            }
            catch (Exception ex)
            {
                // Exceptions give code 1009.
                return new JObject
                {
                    ["success"] = false,
                    ["code"] = 1009,
                    ["message"] = "工伤联网完整流程处理异常: " + ex.Message,
                    ["device"] = "江苏工伤联网接口"
                };
            }
        }

        /// <summary>
        /// 处理工伤联网智能重试
        /// </summary>
        private JObject HandleWorkInjuryRetry(JObject request)
        {
            try
            {
                // A missing or empty transactionName gives 1010.
                string transactionName = request["transactionName"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(transactionName))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["code"] = 1010,
                        ["message"] = "transactionName参数不能为空",
                        ["device"] = "江苏工伤联网接口"
                    };
                }

                object businessParams = request["businessParams"]?.ToObject<object>();
                // Missing values fall back to 3 retries and a 1000 ms base delay, so
                // {"transactionName":"X"} retries with (3, 1000); a non-numeric value makes
                // ToObject throw, which becomes 1011.
                int maxRetries = request["maxRetries"]?.ToObject<int>() ?? 3;
                int baseDelayMs = request["baseDelayMs"]?.ToObject<int>() ?? 1000;

                return JiangSuWorkInjuryBusiness.SmartRetryTransaction(transactionName, businessParams, maxRetries, baseDelayMs);
            }
            catch (Exception ex)
            {
                // Exceptions give code 1011.
                return new JObject
                {
                    ["success"] = false,
                    ["code"] = 1011,
                    ["message"] = "工伤联网智能重试处理异常: " + ex.Message,
                    ["device"] = "江苏工伤联网接口"
                };
            }
        }

        /// <summary>
        /// 处理工伤联网冲正
        /// </summary>
        private JObject HandleWorkInjuryReverse(JObject request)
        {
            try
            {
                // Reversal needs only originalMessageId; an empty or missing one gives 1012.
                string originalMessageId = request["originalMessageId"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(originalMessageId))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["code"] = 1012,
                        ["message"] = "originalMessageId参数不能为空",
                        ["device"] = "江苏工伤联网接口"
                    };
                }

                // The lookup and reversal happen inside ReverseTransactionByRecord; this handler
                // adds nothing to its result.
                return JiangSuWorkInjuryBusiness.ReverseTransactionByRecord(originalMessageId);
            }
            catch (Exception ex)
            {
                // Exceptions give code 1013.
                return new JObject
                {
                    ["success"] = false,
                    ["code"] = 1013,
                    ["message"] = "工伤联网冲正处理异常: " + ex.Message,
                    ["device"] = "江苏工伤联网接口"
                };
            }
        }

        /// <summary>
        /// 保留源JObject中的调试信息到目标JObject
        /// </summary>
        private void PreserveDebugInfo(JObject target, JObject source)
        {
            // 保留所有debug开头的字段
            if (source["debug_entry_time"] != null)
                target["debug_entry_time"] = source["debug_entry_time"];
            // Note the order: target comes first. Copies a fixed list of 15 keys from source to
            // target, each only when source has it, overwriting the same key in target; keys not
            // in the list, such as debug_final_timestamp, are not copied.
            if (source["debug_method_entered"] != null)
                target["debug_method_entered"] = source["debug_method_entered"];
            if (source["debug_stage"] != null)
                target["debug_stage"] = source["debug_stage"];
            if (source["debug_timestamp"] != null)
                target["debug_timestamp"] = source["debug_timestamp"];
            // The controller's debug_step replaces any debug_step a handler set, so the reply
            // shows the controller's last step.
            if (source["debug_step"] != null)
                target["debug_step"] = source["debug_step"];
            if (source["debug_request"] != null)
                target["debug_request"] = source["debug_request"];
            if (source["debug_action"] != null)
                target["debug_action"] = source["debug_action"];
            if (source["debug_error"] != null)
                target["debug_error"] = source["debug_error"];
            if (source["debug_stacktrace"] != null)
                target["debug_stacktrace"] = source["debug_stacktrace"];
            if (source["debug_exception_details"] != null)
                target["debug_exception_details"] = source["debug_exception_details"];
            if (source["debug_controller_step"] != null)
                target["debug_controller_step"] = source["debug_controller_step"];
            if (source["debug_handler_entry"] != null)
                target["debug_handler_entry"] = source["debug_handler_entry"];
            // In PostWorkInjury the source never holds debug_handler_* keys, so the handler's own
            // values in the target survive this copy.
            if (source["debug_handler_stage"] != null)
                target["debug_handler_stage"] = source["debug_handler_stage"];
            if (source["debug_handler_complete"] != null)
                target["debug_handler_complete"] = source["debug_handler_complete"];
            // test_config is the only key without the debug prefix that is carried over; it is set
            // only in test mode, which returns before any PreserveDebugInfo call.
            if (source["test_config"] != null)
                target["test_config"] = source["test_config"];
        }
    }
}
