/*
 * Drives native social-security-card, e-voucher and face-authentication libraries through static
 * methods; most of the public ones return a JObject carrying success, code and message, and catch
 * exceptions into that object rather than letting them escape. Two static fields, isInitialized
 * and currentConfig, are the state they share. Initialize makes sure HeaSecReadInfo.dll sits
 * beside the program, serializes a JiangSuConfig into the init JSON, calls the native Init and
 * sets both fields on success; the card, PIN, person-info and e-voucher methods then check or
 * establish that state before calling their native function. Raw pipe-separated card strings are
 * split into named JSON fields, and eight-digit dates are reformatted. The diagnostic and test
 * methods re-run Init with other configurations, which replaces what the library was configured
 * with, and then initialize again with the configuration in force before.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace TorreRa
{
    /// <summary>
    /// 江苏省医保社保卡读取控制器
    /// 基于江苏省医保业务系统接入文档_v0.9.9.15版
    /// 使用 HeaSecReadInfo.dll 实现社保卡读取和个人信息获取
    /// </summary>
    public class JiangSuSocialCardBusiness
    {
        #region DLL导入声明

        /// <summary>
        /// 初始化方法 - 加载动态链接库并配置相关参数
        /// 对应江苏医保文档 3.1 节 Init 方法
        /// </summary>
        /// <param name="pInitInfo">Init方法初始化信息</param>
        /// <param name="pErrMsg">报错信息</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("HeaSecReadInfo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int Init(string pInitInfo, StringBuilder pErrMsg);

        /// <summary>
        /// 读取社保卡基本信息
        /// 对应江苏医保文档 3.2 节 ReadCardBas 方法
        /// </summary>
        /// <param name="pCardInfo">加载社保卡后返回的8583包（静态数据）</param>
        /// <param name="pBusiCardInfo">加载社保卡后返回的90区域数据（动态数据）</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("HeaSecReadInfo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadCardBas(StringBuilder pCardInfo, StringBuilder pBusiCardInfo);

        /// <summary>
        /// 校验PIN码
        /// 对应江苏医保文档 3.3 节 VerifyPIN 方法
        /// </summary>
        /// <param name="pOutBuff">PIN码校验返回的8583数据域,需要上送磁盘阵列</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("HeaSecReadInfo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int VerifyPIN(StringBuilder pOutBuff);

        /// <summary>
        /// PIN码修改
        /// 对应江苏医保文档 3.4 节 ChangePIN 方法
        /// </summary>
        /// <param name="pOutBuff">PIN码修改返回的8583数据域,需要上送磁盘阵列</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("HeaSecReadInfo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int ChangePIN(StringBuilder pOutBuff);

        /// <summary>
        /// 电子凭证解码查询
        /// 对应江苏医保文档 3.6 电子凭证解码
        /// </summary>
        /// <param name="pInData">输入参数JSON字符串</param>
        /// <param name="pOutData">输出结果</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("HeaSecReadInfo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int EcQuery(string pInData, StringBuilder pOutData);

        /// <summary>
        /// 刷脸认证交易接口
        /// 使用 NationEcTrans 接口实现刷脸授权和医保身份获取
        /// </summary>
        /// <param name="strUrl">医保服务器地址</param>
        /// <param name="InData">输入参数JSON字符串</param>
        /// <param name="OutData">输出结果</param>
        /// <returns>返回操作成功与失败</returns>
        [DllImport("FaceNationECCode.dll", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr NationEcTrans(string strUrl, string InData, ref byte OutData);



        /// <summary>
        /// 诊疗人员信息获取
        /// 对应江苏医保文档 3.5 诊疗人员信息获取 的 GetPersonInfo
        /// </summary>
        /// <param name="pInData">诊疗人员信息的Json字符串</param>
        /// <param name="pOutData">返回诊疗人员信息，JSON格式</param>
        /// <returns>返回操作成功与失败</returns>
        [DllImport("HeaSecReadInfo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPersonInfo(string pInData, StringBuilder pOutData);

        /// <summary>
        /// 使用江苏人社标准接口读取社保卡信息（SSCardDriver.dll）
        /// 对应江苏医保文档 3.2 节 iReadCardBas 方法
        /// </summary>
        /// <param name="cardType">卡操作方式：1-接触式操作卡，2-非接触式操作卡，3-自动寻卡（接触式优先），4-自动寻卡（非接触式优先）</param>
        /// <param name="pOutInfo">输出数据：数据格式 "中心编码|社会保障号码|卡号|卡识别码|姓名|卡复位信息|规范版本号|发卡日期YYYYMMDD|失效日期YYYYMMDD|终端机编号|终端设备类型|省内个人编号"</param>
        /// <returns>返回操作成功与失败，LONG类型返回码 0-成功</returns>
        [DllImport("SSCardDriver.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int iReadCardBas(int cardType, StringBuilder pOutInfo);

        #endregion

        #region 江苏人社标准接口前缀

        /// <summary>
        /// 江苏人社标准接口读取社保卡 - 使用SSCardDriver.dll和iReadCardBas方法
        /// 对应江苏人社标准接口文档 3.2 节 iReadCardBas 方法
        /// </summary>
        /// <param name="cardType">卡操作方式：1-接触式操作卡，2-非接触式操作卡，3-自动寻卡（接触式优先），4-自动寻卡（非接触式优先）</param>
        /// <returns>读取结果JSON</returns>
        public static JObject ReadSocialCardByStandard(int cardType = 3)
        {
            // The result object is filled field by field on whichever path is taken and returned
            // at the end; every path, including the exception path, sets success, code, message,
            // device and interface so callers can test success without checking for missing keys.
            var result = new JObject();

            try
            {
                // 如果还没有初始化，先自动初始化

                if (!isInitialized)
                {
                    // Auto-initialization here uses the default configuration from
                    // jiangsu_config.txt or built-in values, and it runs the HeaSecReadInfo.dll
                    // Init; the read itself goes through SSCardDriver.dll, which has no init call
                    // of its own in this class.
                    var initResult = Initialize();
                    if (!(bool)initResult["success"])
                    {
                        result["success"] = false;
                        result["code"] = 1002;
                        result["message"] = "江苏人社系统自动初始化失败，请检查设备连接";
                        result["device"] = "江苏人社标准社保卡读卡器";
                        result["autoInitError"] = initResult["message"];
                        result["interface"] = "江苏人社标准接口 v2.1.1";
                        return result;
                    }
                }

                // 使用iReadCardBas方法读取社保卡
                var outInfo = new StringBuilder(1024);
                
                // The driver's LONG return is 32 bits, so it is declared int.
                var ret = iReadCardBas(cardType, outInfo);

                // A zero return means the driver filled outInfo, which holds up to 1024
                // characters, with the twelve-field pipe-separated string described on
                // iReadCardBas; any other value is treated as a driver error code.
                if (ret == 0)
                {
                    // 读取成功
                    var cardData = outInfo.ToString();
                    
                    // The parse result goes into data as it is, so success stays true even when
                    // ParseStandardCardInfo reports fewer than twelve fields; check
                    // data.parseStatus for "success" before reading the named fields.
                    var cardInfo = ParseStandardCardInfo(cardData);
                    
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "江苏人社标准接口读卡成功";
                    result["device"] = "江苏人社标准社保卡读卡器";
                    result["data"] = cardInfo;
                    result["cardType"] = GetCardTypeName(cardType);
                    result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // 江苏接口格式参数
                    result["rawData"] = cardData;
                    // Both rawData and rawCardData carry the same driver string, so callers
                    // written for either key name find the raw card text.
                    result["interface"] = "江苏人社标准接口 v2.1.1";
                    result["interfaceType"] = "standard";
                    // 江苏标准格式参数
                    result["rawCardData"] = cardData;
                    // The standard interface has one output buffer only, so rawBusiData is set
                    // empty to keep the same key set as the ReadSocialCard path, which returns a
                    // separate business-area string.
                    result["rawBusiData"] = "";
                }
                else
                {
                    // 读取失败
                    var errorInfo = outInfo.ToString();
                    result["success"] = false;
                    // The driver's code is offset into the 3000 range; for example, a return of
                    // -11 (no card contact) gives 3000 + (-11) = 2989, and a return of -1 gives
                    // 2999.
                    result["code"] = 3000 + ret;
                    result["message"] = $"江苏人社标准接口读卡失败，错误码: {ret}";
                    result["device"] = "江苏人社标准社保卡读卡器";
                    result["errorCode"] = ret;
                    result["cardType"] = GetCardTypeName(cardType);
                    result["rawErrorInfo"] = errorInfo;
                    result["interface"] = "江苏人社标准接口 v2.1.1";
                    result["interfaceType"] = "standard";
                    // 江苏接口格式参数
                    result["dllErrorMsg"] = errorInfo;
                    // 江苏标准格式参数
                    result["rawCardData"] = errorInfo;
                    result["rawBusiData"] = "";
                    // The int return is widened to long for GetErrorSuggestion, which has specific
                    // advice for -1, -2, -3 and -11 and a generic message that echoes the code
                    // otherwise.
                    result["suggestion"] = GetErrorSuggestion(ret);
                }
            }
            catch (Exception ex)
            {
                // This path is taken when the native call itself throws, for instance a
                // DllNotFoundException when SSCardDriver.dll cannot be loaded, and also for any
                // failure inside the auto-initialization above.
                result["success"] = false;
                result["code"] = 3001;
                result["message"] = "江苏人社标准接口读卡异常: " + ex.Message;
                result["device"] = "江苏人社标准社保卡读卡器";
                result["exception"] = ex.GetType().Name;
                result["interface"] = "江苏人社标准接口 v2.1.1";
                result["interfaceType"] = "standard";
                // 江苏接口格式参数
                result["dllErrorMsg"] = "系统异常: " + ex.Message;
                // 江苏标准格式参数
                result["rawCardData"] = "";
                result["rawBusiData"] = "";
            }

            return result;
        }

        /// <summary>
        /// 解析江苏人社标准接口返回的社保卡信息
        /// </summary>
        /// <param name="rawData">原始数据字符串</param>
        /// <returns>解析后的卡片信息JSON</returns>
        private static JObject ParseStandardCardInfo(string rawData)
        {
            // ParseStandardCardInfo reports problems through the error and parseStatus keys of the
            // returned object instead of throwing, so the caller can embed the result directly
            // under data.
            var result = new JObject();

            try
            {
                // An empty or null string gets only an error key and no parseStatus, which
                // distinguishes it from the partial and failed cases below.
                if (string.IsNullOrEmpty(rawData))
                {
                    result["error"] = "原始数据为空";
                    return result;
                }

                // 江苏人社标准接口返回的字符串格式（12个字段）：
                // 中心编码|社会保障号码|卡号|卡识别码|姓名|卡复位信息|规范版本号|发卡日期YYYYMMDD|失效日期YYYYMMDD|终端机编号|终端设备类型|省内个人编号
                var fields = rawData.Split('|');
                
                // Splitting on '|' must yield at least twelve pieces; surplus pieces are ignored
                // but still counted in fieldCount, so a string ending in a trailing '|' gives
                // thirteen pieces with an empty last one and still parses.
                if (fields.Length >= 12)
                {
                    result["areaCode"] = fields[0];                        // 中心编码
                    result["socialSecurityNumber"] = fields[1];            // 社会保障号码
                    result["cardNumber"] = fields[2];                      // 卡号
                    result["cardId"] = fields[3];                          // 卡识别码
                    result["name"] = fields[4];                            // 姓名
                    result["cardResetInfo"] = fields[5];                   // 卡复位信息
                    result["specVersion"] = fields[6];                     // 规范版本号
                    // FormatDate turns an eight-digit value such as 20200115 into 2020-01-15 and
                    // returns anything else unchanged, so malformed dates pass through as raw
                    // text.
                    result["issueDate"] = FormatDate(fields[7]);           // 发卡日期
                    result["expireDate"] = FormatDate(fields[8]);          // 失效日期
                    result["terminalNumber"] = fields[9];                  // 终端机编号
                    result["terminalDevice"] = fields[10];                 // 终端设备类型
                    result["provincePersonId"] = fields[11];               // 省内个人编号
                    result["parseStatus"] = "success";
                    result["fieldCount"] = fields.Length;
                }
                else
                {
                    // With too few fields nothing is mapped by position, because guessing which
                    // field is missing would shift every later value; the pieces are kept in
                    // rawFields for inspection instead.
                    result["error"] = $"数据字段不足，期望12个字段，实际{fields.Length}个";
                    result["rawFields"] = new JArray(fields);
                    result["parseStatus"] = "partial";
                }
            }
            catch (Exception ex)
            {
                result["error"] = "解析异常: " + ex.Message;
                // Split on a non-null string does not throw, so this branch is reached only by
                // unexpected errors while building the JSON.
                result["parseStatus"] = "failed";
            }

            return result;
        }

        /// <summary>
        /// 获取卡操作方式名称
        /// 江苏人社标准接口文档 3.2 节
        /// </summary>
        /// <param name="cardType">卡操作方式代码</param>
        /// <returns>卡操作方式名称</returns>
        private static string GetCardTypeName(int cardType)
        {
            // The codes match the cardType values documented on iReadCardBas: 1 contact, 2
            // contactless, 3 auto-search preferring contact, 4 auto-search preferring contactless;
            // any other value is echoed back inside the unknown-type text.
            switch (cardType)
            {
                case 1: return "接触式操作卡";
                case 2: return "非接触式操作卡";
                case 3: return "自动寻卡（接触式优先）";
                case 4: return "自动寻卡（非接触式优先）";
                default: return $"未知类型({cardType})";
            }
        }

        /// <summary>
        /// 获取错误建议
        /// 根据江苏人社标准接口返回的错误码提供针对性建议
        /// </summary>
        /// <param name="errorCode">错误码</param>
        /// <returns>错误建议</returns>
        private static string GetErrorSuggestion(long errorCode)
        {
            // Only four driver codes get specific advice; for example -3 points at the PSAM card,
            // while an unlisted code such as -7 yields the generic text containing -7.
            switch (errorCode)
            {
                case -3:
                    return "PSAM卡认证失败，请检查PSAM卡是否正确安装";
                case -11:
                    return "请检查社保卡是否正确插入读卡器，确保卡片与读卡器接触良好";
                case -1:
                    return "读卡器硬件可能未正确连接或驱动问题，请检查设备连接";
                case -2:
                    return "卡片认证失败，请确认卡片为有效的社保卡";
                default:
                    return $"未知错误码 {errorCode}，请联系技术支持";
            }
        }

        #endregion

        #region Init方法 - 3.1节

        // 标志字段 - 跟踪初始化状态
        private static bool isInitialized = false;
        /// <summary>
        /// currentConfig is set together with isInitialized by Initialize and ReadSocialCardOffline
        /// and cleared with it by ResetSystemState, but ReadFace and getUserInfoByAuthNo fill it
        /// with a fresh configuration without touching isInitialized, so a loaded config does not
        /// by itself mean the library was initialized.
        /// </summary>
        private static JiangSuConfig currentConfig = null;

        /// <summary>
        /// 初始化江苏医保系统
        /// 对应江苏医保文档 3.1 节 Init 方法
        /// </summary>
        /// <param name="config">初始化配置参数</param>
        /// <returns>初始化结果JSON</returns>
        public static JObject Initialize(JiangSuConfig config = null)
        {
            // Steps run in a fixed order: DLL check, configuration, log directory, then native
            // Init; the native library is loaded on its first P/Invoke call, so the file must be
            // in place before Init is reached.
            var result = new JObject();

            try
            {
                // 先确保DLL文件存在
                var dllCheckResult = EnsureDllExists();
                // When the DLL is neither present nor copyable, the check's own result (code 8001
                // or 8002) is returned unchanged, so callers can see an 8000-range code here
                // rather than a 1000-range one.
                if (!(bool)dllCheckResult["success"])
                {
                    return dllCheckResult;
                }

                // 如果没有提供配置，使用默认配置
                if (config == null)
                {
                    // A null argument builds a new JiangSuConfig, which reads jiangsu_config.txt
                    // from the program directory at construction time, so edits to that file take
                    // effect on the next parameterless call.
                    config = new JiangSuConfig();
                }

                // 确保日志目录存在
                if (!Directory.Exists(config.LOG_PATH))
                {
                    // The log directory is created before Init so the library has somewhere to
                    // write; if creation fails, for example on a missing drive, the exception
                    // lands in the catch below with code 1001.
                    Directory.CreateDirectory(config.LOG_PATH);
                }

                // 构造Init方法的初始化参数JSON
                var initParam = config.ToJson();
                // Init writes its error text into this 2048-character buffer, which is read back
                // on both the success and failure paths.
                var errMsg = new StringBuilder(2048);

                // 调用Init方法
                var ret = Init(initParam, errMsg);

                // Only a zero return changes the shared state; a failed Init leaves isInitialized
                // and currentConfig exactly as they were before the call.
                if (ret == 0)
                {
                    // 初始化成功
                    isInitialized = true;
                    // The config object itself is kept, so later calls such as
                    // ReadElectronicCertificate read ORG_ID from the same instance that was used
                    // for Init.
                    currentConfig = config;

                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "江苏医保社保卡系统初始化成功";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // 初始化接口专用字段
                    result["dllErrorMsg"] = "";
                    result["errMsgErrorMsg"] = errMsg.ToString();
                    // initJsonMsg echoes the complete JSON passed to Init, including the key
                    // fields of the configuration, so the caller can see exactly what the library
                    // received.
                    result["initJsonMsg"] = initParam;
                    result["initResultMsg"] = ret;
                }
                else
                {
                    // 初始化失败
                    var errorMsg = errMsg.ToString();
                    result["success"] = false;
                    // The native return is offset into the 1000 range; a return of -1, for
                    // example, gives code 999 and errorCode -1.
                    result["code"] = 1000 + ret;
                    result["message"] = $"江苏医保系统初始化失败: {errorMsg}";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["errorCode"] = ret;
                    // 初始化接口专用字段
                    result["dllErrorMsg"] = errorMsg;
                    result["errMsgErrorMsg"] = errMsg.ToString();
                    result["initJsonMsg"] = initParam;
                    result["initResultMsg"] = ret;
                }
            }
            catch (Exception ex)
            {
                // Code 1001 covers exceptions such as a DllNotFoundException from Init or an
                // IOException from creating the log directory; initJsonMsg is not set on this
                // path.
                result["success"] = false;
                result["code"] = 1001;
                result["message"] = "江苏医保系统初始化异常: " + ex.Message;
                result["device"] = "江苏医保社保卡读卡器";
                result["exception"] = ex.GetType().Name;
                // 初始化接口专用字段
                result["dllErrorMsg"] = "系统异常: " + ex.Message;
            }

            return result;
        }

        #endregion

        #region ReadSocialCard方法 - 3.2节

        /// <summary>
        /// 读取社保卡信息
        /// 对应江苏医保文档 3.2 节 ReadCardBas 方法
        /// </summary>
        /// <param name="autoVerifyPIN">是否自动验证PIN码</param>
        /// <param name="autoInit">是否自动初始化系统</param>
        /// <returns>社保卡信息JSON</returns>
        public static JObject ReadSocialCard(bool autoVerifyPIN = false, bool autoInit = false)
        {
            // The caller chooses whether a missing initialization is an error (strict mode) or
            // triggers Initialize with the default configuration; an optional PIN check runs
            // before the card read.
            var result = new JObject();

            try
            {
                // 自动初始化处理
                if (!isInitialized)
                {
                    // autoInit defaults to false, so a bare ReadSocialCard() on an uninitialized
                    // system returns code 1002 with a suggestion instead of touching the hardware.
                    if (autoInit)
                    {
                        // 使用默认配置自动初始化
                        var initResult = Initialize();
                        if (!(bool)initResult["success"])
                        {
                            result["success"] = false;
                            result["code"] = 1002;
                            result["message"] = "江苏医保系统自动初始化失败，请检查设备连接";
                            result["device"] = "江苏医保社保卡读卡器";
                            result["autoInitError"] = initResult["message"];
                            result["interface"] = "江苏医保接口 v0.9.9.15";
                            result["interfaceType"] = "medical";
                            result["initMode"] = "auto";
                            return result;
                        }
                        // 初始化成功后继续读卡
                        result["autoInitSuccess"] = true;
                        // These keys stay in the result that is returned after the read; if the
                        // PIN check fails, the PIN result is returned instead and this information
                        // is lost.
                        result["initMode"] = "auto";
                    }
                    else
                    {
                        // 不自动初始化，要求手动调用
                        result["success"] = false;
                        result["code"] = 1002;
                        result["message"] = "江苏医保系统未初始化，请先调用初始化接口";
                        result["device"] = "江苏医保社保卡读卡器";
                        result["interface"] = "江苏医保接口 v0.9.9.15";
                        result["interfaceType"] = "medical";
                        result["initMode"] = "strict";
                        result["suggestion"] = "请先调用 Initialize() 方法或设置 autoInit=true 启用自动初始化";
                        return result;
                    }
                }

                // 如果需要验证PIN码
                if (autoVerifyPIN)
                {
                    // The PIN check happens before the read, and its own result object is returned
                    // on failure, so the caller sees PIN codes (1002, 3001 or 3000 plus the native
                    // code) rather than card-read codes.
                    var pinResult = VerifyCardPIN();
                    if (!(bool)pinResult["success"])
                    {
                        return pinResult; // PIN验证失败，直接返回
                    }
                }

                // 构造输出参数 - 按照江苏医保文档 3.2 节格式
                // 输出参数1（pCardInfo）：社保卡加载后的8583第一部分（静态数据）
                // 输出参数2（pBusiCardInfo）：社保卡加载后的90区域第二部分（动态数据）
                var cardInfo = new StringBuilder(2048);   // 8583包静态数据
                // The static card data and the dynamic business-area data come back in separate
                // buffers of 2048 and 8192 characters, which the native ReadCardBas fills in
                // place.
                var busiCardInfo = new StringBuilder(8192); // 90域动态数据

                // 调用ReadCardBas方法
                var ret = ReadCardBas(cardInfo, busiCardInfo);

                // Only a zero return is parsed; the raw strings are also returned unparsed so
                // callers can handle fields that Parse38DocumentFormat does not map.
                if (ret == 0)
                {
                    // 成功，解析两个输出参数
                    var cardStaticData = cardInfo.ToString();    // 静态数据（姓名、身份证号等）
                    var cardDynamicData = busiCardInfo.ToString(); // 动态数据（医保状态等）

                    // 解析38号文标准格式数据
                    var parsedData = Parse38DocumentFormat(cardStaticData, cardDynamicData);

                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "社保卡读取成功";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["data"] = parsedData;
                    result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    result["interface"] = "江苏医保接口 v0.9.9.15";
                    result["interfaceType"] = "medical";
                    // initMode reflects the autoInit argument, not whether initialization happened
                    // during this call; a call with autoInit=false on an already initialized
                    // system reports "manual".
                    result["initMode"] = autoInit ? "auto" : "manual";

                    // 添加江苏医保格式参数
                    result["rawCardData"] = cardStaticData;  // 原始静态数据
                    result["rawBusiData"] = cardDynamicData; // 原始动态数据
                }
                else
                {
                    // 读取失败
                    result["success"] = false;
                    // A return of -11 gives code 2000 + (-11) = 1989, while errorCode keeps the
                    // native -11 for matching against the driver's own codes.
                    result["code"] = 2000 + ret;
                    result["message"] = $"社保卡读取失败，错误码: {ret}";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["errorCode"] = ret;
                    result["interface"] = "江苏医保接口 v0.9.9.15";
                    result["interfaceType"] = "medical";
                    result["initMode"] = autoInit ? "auto" : "manual";

                    // 添加江苏医保格式参数
                    result["rawCardData"] = cardInfo.ToString();  // 即使失败也要返回实际的原始数据
                    // Whatever the native call wrote before failing is returned, which may be
                    // empty strings when nothing was written.
                    result["rawBusiData"] = busiCardInfo.ToString();
                }
            }
            catch (Exception ex)
            {
                // A failure to load HeaSecReadInfo.dll or any other exception during the read ends
                // up as code 2001, including one raised inside VerifyCardPIN or the
                // auto-initialization.
                result["success"] = false;
                result["code"] = 2001;
                result["message"] = "社保卡读取异常: " + ex.Message;
                result["device"] = "江苏医保社保卡读卡器";
                result["exception"] = ex.GetType().Name;
                result["interface"] = "江苏医保接口 v0.9.9.15";
                result["interfaceType"] = "medical";
                result["initMode"] = autoInit ? "auto" : "manual";
            }

            return result;
        }

        #endregion

        #region VerifyPIN方法 - 3.3节

        /// <summary>
        /// 校验社保卡PIN码
        /// 对应江苏医保文档 3.3 节 VerifyPIN 方法
        /// </summary>
        /// <returns>PIN验证结果JSON</returns>
        public static JObject VerifyCardPIN()
        {
            // Unlike the read methods, this one has no auto-initialization, so Initialize must
            // have succeeded beforehand or code 1002 is returned without touching the card.
            var result = new JObject();

            try
            {
                if (!isInitialized)
                {
                    result["success"] = false;
                    result["code"] = 1002;
                    result["message"] = "江苏医保系统未初始化";
                    return result;
                }

                // 构造输出参数
                var outputData = new StringBuilder(1024);

                // 调用VerifyPIN方法
                var ret = VerifyPIN(outputData);

                if (ret == 0)
                {
                    // 验证成功
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "PIN码验证成功";
                    result["device"] = "江苏医保社保卡读卡器";
                    // The PIN verification output is returned as the raw string the library wrote,
                    // without parsing, for the caller to forward.
                    result["data"] = outputData.ToString();
                }
                else
                {
                    // 验证失败
                    result["success"] = false;
                    // Failures are offset into the 3000 range, so a native return of -2 gives code
                    // 2998 with errorCode -2.
                    result["code"] = 3000 + ret;
                    result["message"] = $"PIN码验证失败，错误码: {ret}";
                    result["errorCode"] = ret;
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 3001;
                result["message"] = "PIN码验证异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        #endregion

        #region ChangePIN方法 - 3.4节

        /// <summary>
        /// 修改社保卡PIN码
        /// 对应江苏医保文档 3.4 节 ChangePIN 方法
        /// </summary>
        /// <returns>PIN修改结果JSON</returns>
        public static JObject ChangeCardPIN()
        {
            // Same shape as VerifyCardPIN: no auto-initialization, a 1024-character output buffer,
            // and the raw output string returned unparsed on success.
            var result = new JObject();

            try
            {
                if (!isInitialized)
                {
                    result["success"] = false;
                    result["code"] = 1002;
                    result["message"] = "江苏医保系统未初始化";
                    return result;
                }

                // 构造输出参数
                var outputData = new StringBuilder(1024);

                // 调用ChangePIN方法
                var ret = ChangePIN(outputData);

                if (ret == 0)
                {
                    // 修改成功
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "PIN码修改成功";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["data"] = outputData.ToString();
                }
                else
                {
                    // 修改失败
                    result["success"] = false;
                    // PIN-change failures use the 4000 range; a native return of -1 gives code
                    // 3999, and exceptions give 4001.
                    result["code"] = 4000 + ret;
                    result["message"] = $"PIN码修改失败，错误码: {ret}";
                    result["errorCode"] = ret;
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 4001;
                result["message"] = "PIN码修改异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        #endregion

        #region GetPersonInfo方法 - 3.5节

        /// <summary>
        /// 获取诊疗人员信息
        /// 对应江苏医保文档 3.5 节 GetPersonInfo 方法
        /// </summary>
        /// <param name="mediaType">卡介质类型（socialcard=社保卡，idcard=身份证，electronic=电子社保卡）</param>
        /// <param name="inputData">输入数据字符串</param>
        /// <returns>个人信息JSON</returns>
        public static JObject GetPersonInfo(string mediaType = "socialcard", string inputData = "")
        {
            // The public overload takes two strings; the native GetPersonInfo of the same name
            // takes a StringBuilder as its second argument, which is how the call below binds to
            // the DLL function rather than recursing.
            var result = new JObject();

            try
            {
                if (!isInitialized)
                {
                    result["success"] = false;
                    result["code"] = 1002;
                    result["message"] = "江苏医保系统未初始化";
                    return result;
                }

                // 构造输入参数
                var inData = new
                {
                    mediaType = mediaType,  // 介质类型
                    inputData = inputData   // 输入数据（卡号、身份证号等）
                };
                // The anonymous object serializes to a two-key JSON string, for example mediaType
                // "idcard" with an ID number gives {"mediaType":"idcard","inputData":"<the
                // number>"}, which is what the native function receives.
                var inDataJson = JsonConvert.SerializeObject(inData);

                // 构造输出参数
                var outputData = new StringBuilder(8192);

                // 调用GetPersonInfo方法
                var ret = GetPersonInfo(inDataJson, outputData);

                // On success the response is handed to ParsePersonInfo with the same mediaType,
                // which decides whether the text is treated as JSON, a card string or an ID-card
                // string.
                if (ret == 0)
                {
                    // 获取成功
                    var responseData = outputData.ToString();

                    // 解析个人信息
                    var personData = ParsePersonInfo(responseData, mediaType);

                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "个人信息获取成功";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["mediaType"] = mediaType;
                    result["data"] = personData;
                }
                else
                {
                    // 获取失败
                    result["success"] = false;
                    // Failures are offset into the 5000 range; a native return of -3 gives code
                    // 4997, and exceptions give 5001.
                    result["code"] = 5000 + ret;
                    result["message"] = $"个人信息获取失败，错误码: {ret}";
                    result["errorCode"] = ret;
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 5001;
                result["message"] = "个人信息获取异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        #endregion

        #region 辅助方法 - 3.9节

        /// <summary>
        /// 获取设备状态
        /// 对应江苏医保文档 3.9 辅助方法
        /// </summary>
        /// <returns>设备状态JSON</returns>
        public static JObject GetDeviceStatus()
        {
            // The status comes from the two static fields only; no native function is called, so
            // it says nothing about whether a reader is connected.
            var result = new JObject();

            try
            {
                result["success"] = true;
                result["code"] = 200;
                result["message"] = "设备状态获取成功";
                result["device"] = "江苏医保社保卡读卡器";
                result["data"] = new JObject
                {
                    ["initialized"] = isInitialized,
                    ["configLoaded"] = currentConfig != null,
                    ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 7001;
                result["message"] = "设备状态获取异常: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 重置系统状态
        /// 对应江苏医保文档 3.9 辅助方法
        /// </summary>
        /// <returns>操作结果JSON</returns>
        public static JObject ResetSystemState()
        {
            // Only the managed flags are cleared; no native call is made, so the library keeps its
            // last configuration, and the next read must call Initialize or pass autoInit=true.
            var result = new JObject();

            try
            {
                isInitialized = false;
                currentConfig = null;

                result["success"] = true;
                result["code"] = 200;
                result["message"] = "系统状态重置成功";
                result["device"] = "江苏医保社保卡读卡器";
                result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 8001;
                result["message"] = "系统状态重置异常: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 确保DLL文件存在
        /// </summary>
        /// <returns>操作结果JSON</returns>
        private static JObject EnsureDllExists()
        {
            // The DLL is made available in the program's base directory because that is the first
            // place the runtime looks when P/Invoke loads HeaSecReadInfo.dll.
            var result = new JObject();

            try
            {
                var programDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var targetPath = Path.Combine(programDirectory, "HeaSecReadInfo.dll");
                
                // 检查文件是否已存在
                if (File.Exists(targetPath))
                {
                    // When the file is already in the base directory, no search or copy takes
                    // place, which is the normal case in a deployed installation.
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "HeaSecReadInfo.dll文件已就绪";
                    result["device"] = "江苏医保社保卡读卡器";
                    return result;
                }

                // 查找DLL文件的位置
                var possiblePaths = new[]
                {
                    // 程序目录
                    Path.Combine(programDirectory, "HeaSecReadInfo.dll"),
                    // 标准调试目录
                    Path.Combine(programDirectory, "bin", "Debug", "HeaSecReadInfo.dll"),
                    Path.Combine(programDirectory, "bin", "Release", "HeaSecReadInfo.dll"),
                    // 上级目录
                    Path.Combine(programDirectory, "..", "HeaSecReadInfo.dll"),
                    Path.Combine(programDirectory, "..", "bin", "Debug", "HeaSecReadInfo.dll"),
                    Path.Combine(programDirectory, "..", "bin", "Release", "HeaSecReadInfo.dll"),
                    // 更深层级的相对路径
                    Path.Combine(programDirectory, "..", "..", "bin", "Debug", "HeaSecReadInfo.dll"),
                    Path.Combine(programDirectory, "..", "..", "bin", "Release", "HeaSecReadInfo.dll"),
                    // 项目目录
                    Path.Combine(programDirectory, "..", "..", "TorreRa", "bin", "Debug", "HeaSecReadInfo.dll"),
                    Path.Combine(programDirectory, "..", "..", "TorreRa", "bin", "Release", "HeaSecReadInfo.dll"),
                    // 当前工作目录
                    Path.Combine(Directory.GetCurrentDirectory(), "HeaSecReadInfo.dll"),
                    Path.Combine(Directory.GetCurrentDirectory(), "bin", "Debug", "HeaSecReadInfo.dll"),
                    Path.Combine(Directory.GetCurrentDirectory(), "bin", "Release", "HeaSecReadInfo.dll"),
                    // 绝对路径备用
                    @"E:\evvelixProject\readCard\TorreRa\TorreRa\bin\Debug\HeaSecReadInfo.dll",
                    @"E:\evvelixProject\readCard\TorreRa\bin\Debug\HeaSecReadInfo.dll"
                };

                // Candidates are tried in the listed order and the first existing file wins, so a
                // build-output copy nearer the program directory is preferred over the fixed
                // fallback paths.
                string sourcePath = null;
                foreach (var path in possiblePaths)
                {
                    if (File.Exists(path))
                    {
                        sourcePath = path;
                        break;
                    }
                }

                // The copy must finish before the first native call, since the runtime loads the
                // DLL on that call and a later copy would have no effect on the running process;
                // overwrite is true so a file appearing in between does not make Copy throw.
                if (sourcePath != null)
                {
                    // 复制DLL文件到目标位置
                    File.Copy(sourcePath, targetPath, true);
                    
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "HeaSecReadInfo.dll文件已复制到位";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["data"] = new JObject
                    {
                        ["sourcePath"] = sourcePath,
                        ["targetPath"] = targetPath
                    };
                }
                else
                {
                    // All candidate paths are joined with "; " into one string so the caller can
                    // see where the search looked.
                    result["success"] = false;
                    result["code"] = 8001;
                    result["message"] = "找不到HeaSecReadInfo.dll文件";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["data"] = new JObject
                    {
                        ["searchedPaths"] = string.Join("; ", possiblePaths),
                        ["programDirectory"] = programDirectory,
                        ["suggestion"] = "请确保HeaSecReadInfo.dll文件在程序目录或bin/Debug目录中"
                    };
                }
            }
            catch (Exception ex)
            {
                // Code 8002 covers exceptions from the file system, such as an access-denied error
                // while copying into the program directory.
                result["success"] = false;
                result["code"] = 8002;
                result["message"] = "DLL文件检查异常: " + ex.Message;
                result["device"] = "江苏医保社保卡读卡器";
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 公开的DLL文件检查方法
        /// </summary>
        /// <returns>检查结果JSON</returns>
        public static JObject CheckDllExists()
        {
            // Unlike EnsureDllExists, this only inspects the base directory and never searches or
            // copies, so it reports the state a P/Invoke load would find right now.
            var result = new JObject();

            try
            {
                var programDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var targetPath = Path.Combine(programDirectory, "HeaSecReadInfo.dll");
                
                if (File.Exists(targetPath))
                {
                    // The size and last-write time let a caller tell which build of the DLL is
                    // present without opening it.
                    var fileInfo = new FileInfo(targetPath);
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "HeaSecReadInfo.dll文件检查通过";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["data"] = new JObject
                    {
                        ["dllPath"] = targetPath,
                        ["fileSize"] = fileInfo.Length,
                        ["lastModified"] = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["programDirectory"] = programDirectory
                    };
                }
                else
                {
                    result["success"] = false;
                    result["code"] = 8001;
                    result["message"] = "HeaSecReadInfo.dll文件不存在";
                    result["device"] = "江苏医保社保卡读卡器";
                    result["data"] = new JObject
                    {
                        ["expectedPath"] = targetPath,
                        ["programDirectory"] = programDirectory,
                        ["suggestion"] = "请将HeaSecReadInfo.dll文件复制到程序目录"
                    };
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 8002;
                result["message"] = "DLL文件检查异常: " + ex.Message;
                result["device"] = "江苏医保社保卡读卡器";
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 诊断读卡器问题 - 尝试不同的配置组合
        /// </summary>
        /// <returns>诊断结果JSON</returns>
        public static JObject DiagnoseCardReader()
        {
            // The diagnosis runs two real initialize-and-read cycles with different CARD_PASSTYPE
            // values, records every intermediate result, and then derives recommendations from the
            // read results.
            var result = new JObject();
            
            try
            {
                result["device"] = "江苏医保社保卡读卡器";
                result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                var diagnostics = new JObject();
                
                // 1. 检查DLL文件
                var dllCheck = CheckDllExists();
                // The whole CheckDllExists object is embedded, so the diagnosis shows the DLL path
                // and size or the expected location.
                diagnostics["dllStatus"] = dllCheck;
                
                // 2. 检查当前初始化状态
                diagnostics["initStatus"] = new JObject
                {
                    ["isInitialized"] = isInitialized,
                    ["hasConfig"] = currentConfig != null,
                    ["configDetails"] = currentConfig?.ToJson() ?? "未配置"
                };
                
                // 3. 尝试使用不同的CARD_PASSTYPE进行测试（测试后恢复诊断前的配置）
                var savedConfig = isInitialized ? currentConfig : null;
                // The configuration is remembered only when the system was initialized, because
                // the tests below call Initialize and overwrite currentConfig and isInitialized.
                var cardTests = new JObject();
                
                // 3.1 尝试CARD_PASSTYPE=2（不需要PIN验证）
                try
                {
                    // The test config still reads jiangsu_config.txt, so every value except
                    // CARD_PASSTYPE comes from the file or the defaults.
                    var testConfig2 = new JiangSuConfig();
                    testConfig2.CARD_PASSTYPE = "2";
                    
                    // Each test calls the real Initialize; a configuration initialized before
                    // the diagnosis is initialized again after both tests.
                    var initResult2 = Initialize(testConfig2);
                    // The read is in strict mode: if this test's Init failed and nothing was
                    // initialized earlier, the read returns 1002; if an earlier initialization had
                    // succeeded, isInitialized stays true and the read runs against the library's
                    // current state.
                    var readResult2 = ReadSocialCard(false, false);
                    
                    cardTests["noPinTest"] = new JObject
                    {
                        ["config"] = "CARD_PASSTYPE=2（跳过PIN验证）",
                        ["initResult"] = initResult2,
                        ["readResult"] = readResult2
                    };
                }
                catch (Exception ex)
                {
                    // An exception inside a test is recorded under the same key instead of
                    // aborting the diagnosis, so the second test still runs.
                    cardTests["noPinTest"] = new JObject
                    {
                        ["config"] = "CARD_PASSTYPE=2（跳过PIN验证）",
                        ["error"] = ex.Message
                    };
                }
                
                // 3.2 尝试CARD_PASSTYPE=1（需要PIN验证）
                try
                {
                    var testConfig1 = new JiangSuConfig();
                    testConfig1.CARD_PASSTYPE = "1";
                    
                    // Same cycle with CARD_PASSTYPE "1"; the read is again called without
                    // automatic PIN verification.
                    var initResult1 = Initialize(testConfig1);
                    var readResult1 = ReadSocialCard(false, false);
                    
                    cardTests["pinTest"] = new JObject
                    {
                        ["config"] = "CARD_PASSTYPE=1（需要PIN验证）",
                        ["initResult"] = initResult1,
                        ["readResult"] = readResult1
                    };
                }
                catch (Exception ex)
                {
                    cardTests["pinTest"] = new JObject
                    {
                        ["config"] = "CARD_PASSTYPE=1（需要PIN验证）",
                        ["error"] = ex.Message
                    };
                }
                
                // After the tests, a previously initialized configuration is restored through
                // Initialize, whose result is not inspected; with no saved configuration, the
                // state is whatever the last test left, for example initialized with the
                // CARD_PASSTYPE "1" config if its Init succeeded.
                diagnostics["cardTests"] = cardTests;
                if (savedConfig != null)
                {
                    Initialize(savedConfig);
                }
                
                // 4. 分析结果
                var analysis = new JObject();
                var recommendations = new JArray();
                // hasSuccess becomes true if either test's read succeeded, and it alone decides
                // between the normal and abnormal overall status.
                var hasSuccess = false;
                
                // 检查哪种配置成功了
                if (cardTests["noPinTest"] != null && cardTests["noPinTest"]["readResult"] != null)
                {
                    // The exception branch stores no readResult, so the null check above keeps
                    // this cast from reading a missing key.
                    var noPinResult = (JObject)cardTests["noPinTest"]["readResult"];
                    // Only the no-PIN test gets the extra hint for native code -11; a failure with
                    // another code adds no recommendation here.
                    if (noPinResult["success"] != null && (bool)noPinResult["success"])
                    {
                        hasSuccess = true;
                        recommendations.Add("✅ 使用CARD_PASSTYPE=2可以成功读卡");
                    }
                    else if (noPinResult["errorCode"] != null && (int)noPinResult["errorCode"] == -11)
                    {
                        recommendations.Add("⚠️ 错误码-11：请检查社保卡是否正确插入并接触良好");
                    }
                }
                
                if (cardTests["pinTest"] != null && cardTests["pinTest"]["readResult"] != null)
                {
                    // The PIN test contributes only a success line; its failure codes are not
                    // analysed.
                    var pinResult = (JObject)cardTests["pinTest"]["readResult"];
                    if (pinResult["success"] != null && (bool)pinResult["success"])
                    {
                        hasSuccess = true;
                        recommendations.Add("✅ 使用CARD_PASSTYPE=1可以成功读卡");
                    }
                }
                
                // 整体建议
                if (!hasSuccess)
                {
                    // The four candidate causes are added only when neither test read a card.
                    recommendations.Add("❌ 两种模式都无法读卡，可能的原因：");
                    recommendations.Add("  1. 社保卡未正确插入或损坏");
                    recommendations.Add("  2. 读卡器硬件故障或驱动问题");
                    recommendations.Add("  3. 网络配置参数错误");
                    recommendations.Add("  4. DLL文件版本不匹配");
                }
                
                analysis["recommendations"] = recommendations;
                analysis["overallStatus"] = hasSuccess ? "正常" : "异常";
                
                diagnostics["analysis"] = analysis;
                
                result["success"] = true;
                result["code"] = 200;
                result["message"] = "读卡器诊断完成";
                result["data"] = diagnostics;
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 9001;
                result["message"] = "读卡器诊断异常: " + ex.Message;
                result["device"] = "江苏医保社保卡读卡器";
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 离线模式读卡 - 跳过网络检测
        /// </summary>
        /// <returns>读卡结果JSON</returns>
        public static JObject ReadSocialCardOffline()
        {
            // The initialization JSON is built by hand instead of through Initialize, so the DLL
            // presence check and log-directory creation are skipped, and the card is read directly
            // afterwards without a PIN check.
            var result = new JObject();
            
            try
            {
                // 使用本地内网地址配置
                var offlineConfig = new JiangSuConfig();
                // These values are what currentConfig holds after a successful Init below; the
                // JSON actually sent is built separately, so fields such as CARD_PASSTYPE and
                // ORG_ID in currentConfig still come from the file or defaults.
                offlineConfig.IP = "127.0.0.1";
                offlineConfig.PORT = 8080;
                offlineConfig.EC_URL = "";
                offlineConfig.ACCESS_KEY = "";
                offlineConfig.SECRETKEY = "";
                
                // 直接使用本地配置调用DLL，跳过Initialize方法
                var initParam = new
                {
                    IP = "127.0.0.1",
                    PORT = 8080,
                    TIMEOUT = 5,
                    LOG_PATH = offlineConfig.LOG_PATH,
                    CARD_PASSTYPE = "2",
                    EC_URL = "",
                    API_NAME = "",
                    API_VERSION = "",
                    ACCESS_KEY = "",
                    SECRETKEY = "",
                    ORG_ID = "",
                    EXT = "{}",
                    AREA_CODE = ""
                };
                
                // The JSON has the same thirteen keys as JiangSuConfig.ToJson, with TIMEOUT 5,
                // CARD_PASSTYPE "2" and empty service and key fields.
                var initParamJson = JsonConvert.SerializeObject(initParam, Formatting.None);
                var initErrMsg = new StringBuilder(2048);
                
                // 调用Init方法
                var initRet = Init(initParamJson, initErrMsg);
                
                // A successful Init updates the shared state just as Initialize does, so later
                // calls that require initialization proceed with this library state.
                if (initRet == 0)
                {
                    // Init成功，继续读卡
                    isInitialized = true;
                    currentConfig = offlineConfig;
                    
                    // 直接调用ReadCardBas
                    var cardInfo = new StringBuilder(2048);
                    var busiCardInfo = new StringBuilder(8192);
                    
                    // The read follows immediately with fresh 2048 and 8192 character buffers,
                    // matching ReadSocialCard.
                    var readRet = ReadCardBas(cardInfo, busiCardInfo);
                    
                    if (readRet == 0)
                    {
                        // 读卡成功
                        var cardStaticData = cardInfo.ToString();
                        var cardDynamicData = busiCardInfo.ToString();
                        
                        // 使用38号文解析方法
                        var parsedData = Parse38DocumentFormat(cardStaticData, cardDynamicData);
                        
                        result["success"] = true;
                        result["code"] = 200;
                        result["message"] = "离线模式读卡成功";
                        result["device"] = "江苏医保社保卡读卡器（离线模式）";
                        result["data"] = parsedData;
                        result["mode"] = "offline";
                        result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // 添加江苏医保格式参数
                        result["dllErrorMsg"] = "";
                        result["rawCardData"] = cardStaticData;
                        result["rawBusiData"] = cardDynamicData;
                    }
                    else
                    {
                        // 读卡失败
                        result["success"] = false;
                        // Same 2000-range offset as ReadSocialCard, so a return of -11 gives 1989
                        // here too.
                        result["code"] = 2000 + readRet;
                        result["message"] = $"离线模式读卡失败，错误码: {readRet}";
                        result["device"] = "江苏医保社保卡读卡器（离线模式）";
                        result["mode"] = "offline";
                        result["errorCode"] = readRet;
                        // 添加江苏医保格式参数
                        result["dllErrorMsg"] = "";
                        result["rawCardData"] = cardInfo.ToString();
                        result["rawBusiData"] = busiCardInfo.ToString();
                        
                        // 根据错误码提供具体建议
                        if (readRet == -11)
                        {
                            // Only -11 and -1 get a suggestion; other read failures have no
                            // suggestion key.
                            result["suggestion"] = "请检查社保卡是否正确插入读卡器";
                        }
                        else if (readRet == -1)
                        {
                            result["suggestion"] = "读卡器硬件可能未正确连接或驱动问题";
                        }
                    }
                }
                else
                {
                    // Init失败
                    var errorMsg = initErrMsg.ToString();
                    result["success"] = false;
                    // Init failures use the 1000 range, and in that case the shared state is not
                    // changed.
                    result["code"] = 1000 + initRet;
                    result["message"] = $"离线模式初始化失败: {errorMsg}";
                    result["device"] = "江苏医保社保卡读卡器（离线模式）";
                    result["mode"] = "offline";
                    result["errorCode"] = initRet;
                    // 添加江苏医保格式参数
                    result["dllErrorMsg"] = errorMsg;
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                // Code 9999 is used for any exception in this method, including a
                // DllNotFoundException from Init.
                result["code"] = 9999;
                result["message"] = "离线模式异常: " + ex.Message;
                result["device"] = "江苏医保社保卡读卡器（离线模式）";
                result["mode"] = "offline";
                result["exception"] = ex.GetType().Name;
                // 添加江苏医保格式参数
                result["dllErrorMsg"] = "离线模式异常: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 网络配置测试 - 尝试不同的网络配置
        /// </summary>
        /// <returns>测试结果JSON</returns>
        public static JObject TestNetworkConfigurations()
        {
            // Four configurations are tried one after another with real Init and read calls, and
            // each outcome is collected under its own key before a one-line-per-test summary is
            // built.
            var result = new JObject();
            
            try
            {
                var testResults = new JObject();
                
                // 测试1：原始配置（当前配置）
                var originalConfig = new JiangSuConfig();
                // Only the network fields are overridden, so the remaining fields such as
                // CARD_PASSTYPE, ORG_ID and the key fields come from jiangsu_config.txt or the
                // defaults.
                originalConfig.IP = "10.61.165.3";
                originalConfig.PORT = 8086;
                originalConfig.EC_URL = "http://10.61.165.3:8086/localcfc/api/hsecfc/localQrCodeQuery";
                
                // TestSingleConfig calls Init directly and does not set isInitialized or
                // currentConfig, but the library itself is left configured with this test's
                // values.
                var originalTest = TestSingleConfig(originalConfig, "原始配置（10.61.165.3:8086）");
                testResults["originalConfig"] = originalTest;
                
                // 测试2：备用HSM地址
                var hsmConfig = new JiangSuConfig();
                hsmConfig.IP = "10.79.157.29";
                hsmConfig.PORT = 8089;
                hsmConfig.EC_URL = "http://10.79.157.29:8089/encryptionMachine/encryptionMachineBusiness";
                
                var hsmTest = TestSingleConfig(hsmConfig, "HSM配置（10.79.157.29:8089）");
                testResults["hsmConfig"] = hsmTest;
                
                // 测试3：硬编码无效地址（验证是否需要网络）
                var invalidConfig = new JiangSuConfig();
                invalidConfig.IP = "192.168.1.1"; // 无效IP
                invalidConfig.PORT = 9999;        // 无效端口
                invalidConfig.EC_URL = "http://192.168.1.1:9999/invalid";
                
                var invalidTest = TestSingleConfig(invalidConfig, "无效配置（192.168.1.1:9999）");
                testResults["invalidConfig"] = invalidTest;
                
                // 测试4：空网络配置
                var emptyConfig = new JiangSuConfig();
                // PORT 0 and empty strings check how Init behaves when no network information is
                // supplied at all.
                emptyConfig.IP = "";
                emptyConfig.PORT = 0;
                emptyConfig.EC_URL = "";
                emptyConfig.ACCESS_KEY = "";
                emptyConfig.SECRETKEY = "";
                
                var emptyTest = TestSingleConfig(emptyConfig, "空配置");
                testResults["emptyConfig"] = emptyTest;

                // 测试时动态库已按各测试配置初始化，测试后按当前配置重新初始化
                if (isInitialized)
                {
                    // The library was last configured by a test, so a previously initialized
                    // system is restored with currentConfig; a restore failure sets isInitialized
                    // to false while currentConfig is kept, and the error text is discarded.
                    isInitialized = Init(currentConfig.ToJson(), new StringBuilder(2048)) == 0;
                }
                
                result["success"] = true;
                result["code"] = 200;
                result["message"] = "网络配置测试完成";
                result["tests"] = testResults;
                result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                // 分析结果
                var analysisResult = new JArray();
                // Tests are listed in insertion order; TestSingleConfig sets errorCode on every
                // path, so a test whose Init returned -1 shows as its configName followed by error
                // code -1.
                foreach (var item in testResults)
                {
                    var testResult = (JObject)item.Value;
                    var errorCode = testResult["errorCode"]?.ToString() ?? "无";
                    var configName = testResult["configName"]?.ToString() ?? "未知";
                    analysisResult.Add($"{configName}: 错误码 {errorCode}");
                }
                result["analysis"] = analysisResult;
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 9001;
                result["message"] = "网络配置测试异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 测试单个网络配置
        /// </summary>
        /// <param name="config">网络配置</param>
        /// <param name="configName">配置名称</param>
        /// <returns>测试结果</returns>
        private static JObject TestSingleConfig(JiangSuConfig config, string configName)
        {
            // The result carries the configuration used, the Init return and message, and, only
            // when Init succeeded, the read return, so a failure can be attributed to
            // initialization or to the card.
            var result = new JObject();
            result["configName"] = configName;
            // The config JSON is parsed back into a JObject so it nests as an object in the result
            // instead of as an escaped string.
            result["config"] = JObject.Parse(config.ToJson());
            
            try
            {
                // 构造初始化参数
                var initParam = config.ToJson();
                var initErrMsg = new StringBuilder(2048);
                
                // 调用Init方法
                var ret = Init(initParam, initErrMsg);
                
                // The same return and message are stored under two key pairs,
                // initResult/errorMessage and errorCode/dllErrorMsg, so TestNetworkConfigurations
                // and callers using either naming find them.
                result["initResult"] = ret;
                result["errorMessage"] = initErrMsg.ToString();
                
                // 添加错误码和DLL错误信息
                result["errorCode"] = ret;
                result["dllErrorMsg"] = initErrMsg.ToString();
                
                // A read is attempted only after a successful Init, since the library has no valid
                // configuration otherwise; the read return is stored as the raw number.
                if (ret == 0)
                {
                    result["status"] = "初始化成功";
                    
                    // 如果初始化成功，尝试读卡
                    var cardInfo = new StringBuilder(2048);
                    var busiCardInfo = new StringBuilder(8192);
                    
                    var readRet = ReadCardBas(cardInfo, busiCardInfo);
                    result["readResult"] = readRet;
                    result["readStatus"] = readRet == 0 ? "读卡成功" : $"读卡失败，错误码: {readRet}";
                }
                else
                {
                    result["status"] = $"初始化失败，错误码: {ret}";
                }
            }
            catch (Exception ex)
            {
                result["status"] = "测试异常";
                result["error"] = ex.Message;
                // A sentinel code of -999 is set so the summary line still shows a number when the
                // test threw.
                result["errorCode"] = -999;
                result["dllErrorMsg"] = "测试异常: " + ex.Message;
            }
            
            return result;
        }

        #endregion

        #region 电子凭证解码方法

        /// <summary>
        /// 使用江苏医保DLL进行电子凭证解码查询
        /// 支持门诊（0101x）和住院（0201x）业务场景
        /// 文档参考：业务语义指引和问题排查文档（江苏）_V0.9.16.docx
        /// </summary>
        /// <param name="businessType">业务类型（建议提供真实的5位业务编码，如01101-挂号结算，01102-住院入院，对应约130种业务类型）</param>
        /// <param name="operatorId">经办人编码（建议从"经办人"登录界面获取usercode）</param>
        /// <param name="operatorName">经办人姓名（建议从"经办人"登录界面获取username）</param>
        /// <param name="officeId">科室编码（建议提供真实可对应的科室编号）</param>
        /// <param name="officeName">科室名称（建议提供真实可对应的科室名称）</param>
        /// <returns>JObject格式的解码结果</returns>
        public static JObject ReadElectronicCertificate(
            string businessType = "01101",      // 业务类型（参考文档：01101-挂号结算，约130种业务类型）
            string operatorId = "system001",    // 经办人编码（参考文档：从"经办人"登录界面获取usercode）
            string operatorName = "系统管理员",   // 经办人姓名（参考文档：从"经办人"登录界面获取username）
            string officeId = "32760",          // 科室编码
            string officeName = "医保科")        // 科室名称
        {
            // The method builds an "ec.query" request from the current configuration's ORG_ID plus
            // the caller's operator and department values, runs it through EcQuery, and converts
            // the platform's data into the {resultcode,data,resultmsg} shape via BuildEcResult.
            var result = new JObject();

            try
            {
                // 检查初始化状态
                if (!isInitialized)
                {
                    // An uninitialized system is initialized with the default configuration here
                    // instead of failing, so the first e-voucher call may include the DLL check
                    // and Init.
                    var initResult = Initialize();
                    if (!(bool)initResult["success"])
                    {
                        result["success"] = false;
                        result["code"] = 1002;
                        result["message"] = "江苏医保系统未初始化，电子凭证解码失败";
                        result["device"] = "江苏医保电子凭证解码器";
                        result["autoInitError"] = initResult["message"];
                        result["type"] = "qrcode";
                        return result;
                    }
                }

                // 检查配置信息
                if (currentConfig == null)
                {
                    // ORG_ID is read from currentConfig twice below, so a missing configuration is
                    // reported as 1003 rather than surfacing as a null-reference exception.
                    result["success"] = false;
                    result["code"] = 1003;
                    result["message"] = "江苏医保配置信息为空";
                    result["device"] = "江苏医保电子凭证解码器";
                    result["type"] = "qrcode";
                    return result;
                }

                // 构造江苏医保电子凭证解码参数
                var inData = new
                {
                    data = new
                    {
                        orgId = currentConfig.ORG_ID,
                        infno = businessType,          // 业务类型
                        opterCode = operatorId,        // 经办人编码
                        opterName = operatorName,      // 经办人姓名
                        optTerm = officeId,            // 科室编码
                        optTermName = officeName       // 科室名称
                    },
                    apiName = "ec.query",             // 接口名称
                    outIp = currentConfig.ORG_ID       // 定点编号
                };

                // With the defaults the JSON looks like
                // {"data":{"orgId":ORG_ID,"infno":"01101","opterCode":"system001",...},"apiName":"ec.query","outIp":ORG_ID};
                // outIp carries the same ORG_ID value as orgId.
                var inDataJson = JsonConvert.SerializeObject(inData, Formatting.None);

                // 构造输出参数
                var outputData = new StringBuilder(8192);

                // 调用江苏医保电子凭证解码方法
                var ret = EcQuery(inDataJson, outputData);

                // A zero return only means the DLL call completed; the platform's own verdict is
                // the code field inside the returned JSON, checked below.
                if (ret == 0)
                {
                    // 解码成功
                    var responseData = outputData.ToString();
                    
                    // An empty buffer with a zero return is reported separately as 1004, because
                    // JObject.Parse would otherwise throw and be reported as a JSON error.
                    if (string.IsNullOrEmpty(responseData))
                    {
                        result["success"] = false;
                        result["code"] = 1004;
                        result["message"] = "电子凭证解码返回数据为空";
                        result["device"] = "江苏医保电子凭证解码器";
                        result["type"] = "qrcode";
                        return result;
                    }

                    // 解析江苏医保返回的JSON数据
                    var jiangsuData = JObject.Parse(responseData);
                    
                    // 检查DLL层面的结果
                    var code = (int)(jiangsuData["code"] ?? -1);
                    // A missing code key counts as -1, so a response without code becomes a
                    // platform error with code 2000 + (-1) = 1999; a platform code of 0 with data
                    // present is the only success path.
                    if (code == 0)
                    {
                        // DLL调用成功，检查医保平台返回结果
                        var dataToken = jiangsuData["data"];
                        // Success also requires a data node; code 0 without data gives 1005 and
                        // keeps the original response for inspection.
                        if (dataToken != null)
                        {
                            // 成功返回解码后的患者数据
                            result["success"] = true;
                            result["code"] = 200;
                            result["message"] = "江苏医保电子凭证解码成功";
                            result["device"] = "江苏医保电子凭证解码器";
                            result["type"] = "qrcode";
                            result["originalType"] = "jiangsu_ec";
                            result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            
                            // 构建医保系统期望的格式
                            var innerData = BuildEcResult(dataToken);
                            
                            // data and readCardResult are both JSON strings produced from the
                            // BuildEcResult object, not nested objects, so consumers must parse
                            // them again.
                            result["data"] = JsonConvert.SerializeObject(innerData);
                            result["jiangsuOriginalData"] = responseData;
                            result["businessType"] = businessType;
                            result["interfaceVersion"] = "v0.9.9.15";
                            result["readCardResult"] = JsonConvert.SerializeObject(innerData);
                        }
                        else
                        {
                            // 解码成功但无患者数据
                            result["success"] = false;
                            result["code"] = 1005;
                            result["message"] = "电子凭证解码成功，但患者数据为空";
                            result["device"] = "江苏医保电子凭证解码器";
                            result["type"] = "qrcode";
                            result["jiangsuOriginalData"] = responseData;
                        }
                    }
                    else
                    {
                        // DLL调用成功但医保平台返回错误
                        var errorMsg = jiangsuData["message"]?.ToString() ?? "电子凭证解码失败";
                        result["success"] = false;
                        // Platform errors are offset into the 2000 range; a platform code of 500
                        // gives 2500, with the raw code and message also returned separately.
                        result["code"] = 2000 + code;
                        result["message"] = $"江苏医保电子凭证解码失败: {errorMsg}";
                        result["device"] = "江苏医保电子凭证解码器";
                        result["type"] = "qrcode";
                        result["jiangsuErrorCode"] = code;
                        result["jiangsuErrorMessage"] = errorMsg;
                        result["jiangsuOriginalData"] = responseData;
                        result["businessType"] = businessType;
                    }
                }
                else
                {
                    // 解码失败
                    var errorMsg = outputData.ToString();
                    result["success"] = false;
                    // DLL-level failures use the 3000 range; a return of -4 gives 2996, and its
                    // suggestion says the e-voucher has expired.
                    result["code"] = 3000 + ret;
                    result["message"] = $"江苏医保DLL调用失败，错误码: {ret}";
                    result["device"] = "江苏医保电子凭证解码器";
                    result["type"] = "qrcode";
                    result["dllErrorCode"] = ret;
                    result["dllErrorMessage"] = errorMsg;
                    result["businessType"] = businessType;
                    result["suggestion"] = GetEcQueryErrorSuggestion(ret);
                }
            }
            catch (JsonException jsonEx)
            {
                // The JsonException handler has to come before the general one, since C# requires
                // the more specific catch first; unparseable response text lands here as 1006.
                result["success"] = false;
                result["code"] = 1006;
                result["message"] = "电子凭证解码数据解析异常: " + jsonEx.Message;
                result["device"] = "江苏医保电子凭证解码器";
                result["type"] = "qrcode";
                result["exception"] = jsonEx.GetType().Name;
                result["businessType"] = businessType;
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1007;
                result["message"] = "电子凭证解码系统异常: " + ex.Message;
                result["device"] = "江苏医保电子凭证解码器";
                result["type"] = "qrcode";
                result["exception"] = ex.GetType().Name;
                result["businessType"] = businessType;
            }

            return result;
        }

        /// <summary>
        /// 把医保平台返回的电子凭证人员数据转换为医保系统期望的 {resultcode,data,resultmsg} 格式
        /// </summary>
        /// <param name="dataToken">平台返回的data</param>
        /// <returns>转换结果</returns>
        internal static object BuildEcResult(JToken dataToken)
        {
            // 构建内部数据结构
            var patientInfo = new
            {
                cardNo = dataToken["idNo"]?.ToString() ?? "",        // 身份证号码
                name = dataToken["userName"]?.ToString() ?? "",      // 姓名
                idType = dataToken["idType"]?.ToString() ?? "",      // 证件类型
                ecToken = dataToken["ecToken"]?.ToString() ?? "",    // 电子凭证标识
                cardId = dataToken["insuOrg"]?.ToString() ?? "",     // 参保地
                insuredId = dataToken["ecIndexNo"]?.ToString() ?? "", // 电子凭证索引号
                sex = dataToken["gender"]?.ToString() ?? "",        // 性别
                birthday = dataToken["birthday"]?.ToString() ?? "", // 生日
                nation = dataToken["nationality"]?.ToString() ?? "", // 民族
                email = dataToken["email"]?.ToString() ?? "",       // 邮箱号
                extra = dataToken["extra"]?.ToString() ?? ""        // 验签
            };

            // 构建医保系统期望的格式
            return new
            {
                resultcode = 0,
                data = patientInfo,
                resultmsg = "交易成功"
            };
        }

        /// <summary>
        /// 获取科室名称 - 根据业务类型返回对应的科室名称
        /// 注意：调用方应该提供真实的科室信息
        /// </summary>
        /// <param name="businessType">业务类型</param>
        /// <returns>科室名称</returns>
        private static string GetDepartmentNameByBusinessType(string businessType)
        {
            // 提供通用的示例科室名称，调用方应该根据实际业务场景提供真实科室名称
            switch (businessType)
            {
                // Grouped case labels share one department name, and any code not listed,
                // including an empty one, falls to the default department.
                case "01101":
                    return "挂号处";
                case "01201":
                case "01202":
                case "01203":
                case "01204":
                    return "门诊科室";
                case "01301":
                    return "门诊收费处";
                case "01302":
                    return "门诊药房";
                case "01102":
                case "01103":
                case "01104":
                    return "住院处";
                case "02121":
                case "02122":
                    return "药店";
                default:
                    return "医保科";
            }
        }

        /// <summary>
        /// 获取电子凭证解码错误建议
        /// </summary>
        /// <param name="errorCode">错误码</param>
        /// <returns>建议</returns>
        private static string GetEcQueryErrorSuggestion(int errorCode)
        {
            // The advice covers native codes -1 to -5 only; any other code gets the generic
            // device-and-configuration message.
            switch (errorCode)
            {
                case -1:
                    return "网络连接失败，请检查网络连接和医保平台服务状态";
                case -2:
                    return "身份认证失败，请检查ACCESS_KEY和SECRET_KEY配置";
                case -3:
                    return "参数格式错误，请检查业务类型和定点编号配置";
                case -4:
                    return "电子凭证已过期，请提示患者刷新电子凭证";
                case -5:
                    return "参保地不匹配，请确认患者参保地信息";
                default:
                    return "电子凭证解码失败，请检查设备连接和配置信息";
            }
        }

        /// <summary>
        /// 验证业务类型是否有效
        /// </summary>
        /// <param name="businessType">业务类型</param>
        /// <returns>是否有效</returns>
        public static bool IsValidBusinessType(string businessType)
        {
            // The length test rejects null, empty and wrong-length strings before the list lookup,
            // so "0110" and "011010" are false without searching.
            if (string.IsNullOrEmpty(businessType) || businessType.Length != 5)
            {
                return false;
            }

            // 支持的业务类型列表（门诊和住院）
            var validTypes = new string[]
            {
                "01101",
                "01102",
                "01103",
                "01104",
                "01201",
                "01202",
                "01203",
                "01204",
                "01301",
                "01302",
                "01303",
                "01304",
                "01305",
                "02121",
                "02122",
            };

            // Contains on the array compares with the default, case-sensitive string equality, so
            // only exact five-character matches such as "01305" return true.
            return validTypes.Contains(businessType);
        }

        #endregion

        #region 数据解析方法

        /// <summary>
        /// 解析38号文标准格式数据
        /// </summary>
        private static JObject Parse38DocumentFormat(string cardData, string busiData)
        {
            // The static card string is split positionally into named fields, and the
            // business-area string is attached unparsed; errors are reported through an error key
            // instead of an exception.
            var result = new JObject();

            try
            {
                // 38号文格式：地区代码|社会保障号|卡号|卡识别码|姓名|卡复位信息|规范版本号|发卡日期|失效日期|终端机编号|终端设备类型
                var cardFields = cardData.Split('|');
                // Eleven fields are required here, one fewer than ParseStandardCardInfo; a twelfth
                // or later field is ignored, and with fewer than eleven no card field and no error
                // key is set, only format, parseTime and possibly businessInfo.
                if (cardFields.Length >= 11)
                {
                    result["areaCode"] = cardFields[0];           // 地区代码
                    result["socialSecurityNumber"] = cardFields[1]; // 社会保障号
                    result["cardNumber"] = cardFields[2];         // 卡号
                    result["cardId"] = cardFields[3];             // 卡识别码
                    result["name"] = cardFields[4];               // 姓名
                    result["cardResetInfo"] = cardFields[5];      // 卡复位信息
                    result["specVersion"] = cardFields[6];        // 规范版本号
                    result["issueDate"] = FormatDate(cardFields[7]); // 发卡日期
                    result["expireDate"] = FormatDate(cardFields[8]); // 失效日期
                    result["terminalNumber"] = cardFields[9];     // 终端机编号
                    result["terminalDevice"] = cardFields[10];    // 终端设备类型
                }

                // 解析业务区数据
                if (!string.IsNullOrEmpty(busiData))
                {
                    // The business-area data is kept as one raw string because its layout is not
                    // parsed here; an empty string leaves the key out.
                    result["businessInfo"] = busiData;
                }

                result["format"] = "38号文标准格式";
                result["parseTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                // A null cardData makes Split throw, which is reported here instead of propagating
                // to the read methods.
                result["error"] = "数据解析失败: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 解析个人信息数据
        /// </summary>
        private static JObject ParsePersonInfo(string responseData, string mediaType)
        {
            // The format is chosen by content first and mediaType second: text starting with '{'
            // is taken as JSON whatever the medium, otherwise the medium picks the positional
            // layout.
            var result = new JObject();

            try
            {
                // The check is on the first character only, so a response with leading whitespace
                // is not treated as JSON and goes to the mediaType branch.
                if (responseData.StartsWith("{"))
                {
                    // JSON格式数据
                    result = JObject.Parse(responseData);
                }
                else
                {
                    // 根据介质类型解析不同格式的数据
                    switch (mediaType.ToLower())
                    {
                        // Social-card responses reuse the eleven-field layout with no
                        // business-area data, so the result has no businessInfo key.
                        case "socialcard":
                            // 社保卡数据复用38号文解析
                            result = Parse38DocumentFormat(responseData, "");
                            break;
                        case "idcard":
                            // 身份证数据格式解析
                            var idFields = responseData.Split('|');
                            // ID-card strings need at least eight fields in the order number,
                            // name, sex, nation, birth date, address, issue date, valid date; with
                            // fewer fields only mediaType and parseTime are set.
                            if (idFields.Length >= 8)
                            {
                                result["idNumber"] = idFields[0];     // 身份证号
                                result["name"] = idFields[1];         // 姓名
                                result["sex"] = idFields[2];          // 性别
                                result["nation"] = idFields[3];       // 民族
                                result["birthday"] = FormatDate(idFields[4]); // 出生日期
                                result["address"] = idFields[5];      // 地址
                                result["issueDate"] = FormatDate(idFields[6]); // 签发日期
                                result["validDate"] = FormatDate(idFields[7]); // 有效日期
                            }
                            break;
                        // Electronic social-card text has no positional parsing and is returned as
                        // rawData, the same as unknown media.
                        case "electronic":
                        case "esocialcard":
                            // 电子社保卡数据格式解析
                            result["rawData"] = responseData;
                            break;
                        default:
                            result["rawData"] = responseData;
                            break;
                    }
                }

                // These keys are added after parsing, so a JSON response with its own mediaType or
                // parseTime key has those values overwritten.
                result["mediaType"] = mediaType;
                result["parseTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                // If JObject.Parse throws, result is still the empty object from the start, so the
                // error sits beside the raw text and the mediaType and parseTime keys are not
                // added.
                result["error"] = "个人信息解析失败: " + ex.Message;
                result["rawData"] = responseData;
            }

            return result;
        }

        /// <summary>
        /// 格式化日期 YYYYMMDD -> YYYY-MM-DD
        /// </summary>
        private static string FormatDate(string dateStr)
        {
            // Null, empty or shorter values are returned unchanged, so a seven-character value
            // such as 2020011 passes through as is.
            if (string.IsNullOrEmpty(dateStr) || dateStr.Length < 8)
                return dateStr;

            // Only exactly eight digits are reformatted: 20200115 becomes 2020-01-15, while
            // 2020-01-15 (ten characters) or 2020011A stays as given.
            if (dateStr.Length == 8 && dateStr.All(char.IsDigit))
            {
                return dateStr.Substring(0, 4) + "-" + 
                       dateStr.Substring(4, 2) + "-" + 
                       dateStr.Substring(6, 2);
            }

            return dateStr;
        }

        #endregion

        #region 江苏刷脸认证相关方法

        /// <summary>
        /// 江苏刷脸认证器适配方法
        /// 基于政务刷脸实现，使用FaceNationECCode.dll
        /// </summary>
        /// <param name="biztype">业务类型（real_person_identity、eft_certify、agent_identity等）</param>
        /// <returns>符合标准的JSON返回格式</returns>
        public static JObject ReadFace(string biztype)
        {
            // Face authentication is two native calls: the first ("cn.nhsa.ec.auth") returns an
            // authorization number, and getUserInfoByAuthNo exchanges it for identity data whose
            // result is returned directly.
            var result = new JObject();

            try
            {
                // 确保配置已加载
                if (currentConfig == null)
                {
                    // A fresh configuration is loaded when none exists, but isInitialized is left
                    // alone because the face library needs no Init call here.
                    currentConfig = new JiangSuConfig();
                }

                // Step 1-2: 调用NationEcTrans接口获取授权码
                var authData = new
                {
                    bizFlag = biztype,
                    outUrl = "",
                    orgId = currentConfig.FACE_ORG_ID,
                    extra = "",
                    dataType = "",
                    nationalEc = "",
                    token = "",
                    serType = ""
                };

                // The request wraps the authorization fields under inputdata and repeats the
                // FACE_ORG_ID at the top level beside the API name.
                var inData = new
                {
                    inputdata = authData,
                    orgId = currentConfig.FACE_ORG_ID,
                    apiName = "cn.nhsa.ec.auth"
                };

                var inDataJson = JsonConvert.SerializeObject(inData, Formatting.None);

                // 调用刷脸DLL
                var byteArray = new byte[4096];
                // The native function writes its response into the 4096-byte array through a
                // reference to its first element and returns a pointer to an ANSI status string.
                var pointer = NationEcTrans(currentConfig.FACE_SERVICE_URL, inDataJson, ref byteArray[0]);
                // The status string is trimmed and cleared of NUL characters before comparison,
                // and only "0000" counts as success.
                var retString = Marshal.PtrToStringAnsi(pointer).Trim().Replace("\0", "");
                // Unused bytes of the array stay zero and decode to '\0' characters, which Replace
                // removes along with any in the text, leaving only the JSON the library wrote.
                var outData = System.Text.Encoding.Default.GetString(byteArray).Trim().Replace("\0", "");

                // 检查DLL返回码
                if (retString != "0000")
                {
                    // DLL调用失败
                    result.Add("code", 1001);
                    // A non-"0000" status returns immediately with the raw status and response,
                    // and the second call is not attempted.
                    result.Add("message", "DLL调用失败，返回码: " + retString);
                    result.Add("type", "face");
                    result.Add("device", "江苏医保刷脸认证器（NationECCode.dll）");
                    result.Add("businessType", biztype);
                    result.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    result.Add("interfaceVersion", "江苏医保刷脸v1.0（与泰和完全一致）");
                    result.Add("dllReturnCode", retString);
                    result.Add("dllRawResponse", outData);
                    return result;
                }

                // Even after a "0000" status, the platform's own code inside the response decides
                // whether an authorization number was issued; zero means data holds an object with
                // authNo.
                var tempData = JsonConvert.DeserializeObject<ReadCardResult>(outData);

                // Step 3-4: 如果成功获取授权码，调用获取医保身份接口
                if (tempData.code == 0)
                {
                    // 解析获取授权码的返回数据
                    var authResult = JsonConvert.DeserializeObject<FaceAuthData>(tempData.data.ToString());

                    // Step 5: 调用根据authNo获取医保身份接口
                    return getUserInfoByAuthNo(biztype, authResult.authNo);
                }
                else
                {
                    // 获取授权码失败
                    result.Add("code", 1001);
                    // The platform's message is preferred, and a fixed text is used when the
                    // response carried none.
                    result.Add("message", tempData.message ?? "刷脸授权获取失败");
                    result.Add("type", "face");
                    result.Add("device", "江苏医保刷脸认证器（NationECCode.dll）");
                    result.Add("businessType", biztype);
                    result.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    result.Add("interfaceVersion", "江苏医保刷脸v1.0（与泰和完全一致）");
                    result.Add("dllReturnCode", retString);
                    result.Add("dllRawResponse", outData);
                    result.Add("authStep", "第一步：获取授权码失败");
                }
            }
            catch (Exception ex)
            {
                // Errors such as unparseable response JSON or a null member while reading data end
                // here with the same code 1001 as the other face failures, plus the exception type
                // and text.
                result.Add("code", 1001);
                result.Add("message", "江苏医保刷脸操作异常: " + ex.Message);
                result.Add("type", "face");
                result.Add("device", "江苏医保刷脸认证器（NationECCode.dll）");
                result.Add("businessType", biztype);
                result.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                result.Add("interfaceVersion", "江苏医保刷脸v1.0（与泰和完全一致）");
                result.Add("exception", ex.GetType().Name);
                result.Add("exceptionMessage", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// 根据authNo获取医保身份接口
        /// </summary>
        /// <param name="biztype">业务类型</param>
        /// <param name="authNo">授权码</param>
        /// <returns>标准格式的医保身份结果</returns>
        private static JObject getUserInfoByAuthNo(string biztype, string authNo)
        {
            // The second face call sends the same envelope as ReadFace with apiName
            // "cn.nhsa.auth.check" and the authorization number added, and reports the platform's
            // verdict.
            var result = new JObject();

            try
            {
                // 确保配置已加载
                if (currentConfig == null)
                {
                    currentConfig = new JiangSuConfig();
                }

                // 构建获取医保身份的请求参数
                var authData = new
                {
                    bizFlag = biztype,
                    authNo = authNo,
                    outUrl = "",
                    orgId = currentConfig.FACE_ORG_ID,
                    extra = "",
                    dataType = "",
                    nationalEc = "",
                    token = "",
                    serType = ""
                };

                var inData = new
                {
                    inputdata = authData,
                    orgId = currentConfig.FACE_ORG_ID,
                    apiName = "cn.nhsa.auth.check"
                };

                var inDataJson = JsonConvert.SerializeObject(inData, Formatting.None);

                // 调用刷脸DLL获取医保身份
                var byteArray = new byte[4096];
                var pointer = NationEcTrans(currentConfig.FACE_SERVICE_URL, inDataJson, ref byteArray[0]);
                Marshal.PtrToStringAnsi(pointer).Trim().Replace("\0", "");
                var outData = System.Text.Encoding.Default.GetString(byteArray).Trim().Replace("\0", "");

                // 解析返回数据
                var tempData = JsonConvert.DeserializeObject<ReadCardResult>(outData);

                // 根据返回码判断成功或失败
                if (tempData.code == 0)
                {
                    // On success the whole response text is returned under data as a string for
                    // the caller to parse, and sign is present but null.
                    result.Add("code", 200);
                    result.Add("message", "刷脸获取医保身份成功。");
                    result.Add("type", "face");
                    result.Add("data", outData);
                    result.Add("sign", null);
                }
                else
                {
                    // A failed check returns only code and message, without the type and device
                    // keys present in the success and ReadFace results.
                    result.Add("code", 1001);
                    result.Add("message", tempData.message ?? "获取医保身份失败");
                }
            }
            catch (Exception ex)
            {
                result.Add("code", 1001);
                result.Add("message", "获取医保身份异常: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// 刷脸授权数据结构
        /// </summary>
        public class FaceAuthData
        {
            /// <summary>
            /// Only authNo is mapped; other properties in the platform's data are ignored during
            /// deserialization.
            /// </summary>
            public string authNo { get; set; }
        }

        #endregion

        #region 配置类

        /// <summary>
        /// Each new instance reads jiangsu_config.txt in its constructor, with no caching, so every
        /// parameterless Initialize and every diagnostic test sees the file's current contents.
        /// </summary>
        public class JiangSuConfig
        {
            // 通用配置
            public string IP { get; set; }
            public int PORT { get; set; }
            public int TIMEOUT { get; set; }
            public string LOG_PATH { get; set; }

            // 电子凭证配置
            public string EC_URL { get; set; }
            /// <summary>
            /// CARD_PASSTYPE is sent to Init as a string; the diagnostics use "2" for reading
            /// without PIN verification and "1" for reading with it.
            /// </summary>
            public string CARD_PASSTYPE { get; set; }

            // CSB接口配置
            public string API_NAME { get; set; }
            public string API_VERSION { get; set; }
            public string ACCESS_KEY { get; set; }
            public string SECRETKEY { get; set; }
            public string ORG_ID { get; set; }
            public string EXT { get; set; }
            public string AREA_CODE { get; set; }

            // 刷脸专用配置
            public string FACE_SERVICE_URL { get; set; }
            /// <summary>
            /// The two face fields are used only by the face methods and are not part of ToJson, so
            /// they never reach the native Init.
            /// </summary>
            public string FACE_ORG_ID { get; set; }

            public JiangSuConfig()
            {
                // 从外部配置文件加载配置
                LoadFromExternalConfig();
            }

            /// <summary>
            /// File values are preferred; a missing file, or any exception while reading or parsing
            /// it, leads to SetDefaultValues instead.
            /// </summary>
            private void LoadFromExternalConfig()
            {
                try
                {
                    // 获取配置文件路径
                    var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jiangsu_config.txt");
                    
                    if (File.Exists(configPath))
                    {
                        // 尝试从文本配置文件加载
                        try
                        {
                            // A parse failure replaces everything with defaults, including values
                            // already read; for example PORT=abc makes int.Parse throw after IP
                            // was set from the file, and IP is then reset to the default too.
                            LoadFromTextFile(configPath);
                        }
                        catch (Exception)
                        {
                            // 如果文本解析失败，直接使用默认值
                            SetDefaultValues();
                        }
                    }
                    else
                    {
                        // 如果配置文件不存在，使用默认值
                        SetDefaultValues();
                    }
                }
                catch (Exception)
                {
                    SetDefaultValues();
                }
            }

            private void LoadFromTextFile(string configPath)
            {
                // The file is read once in full, then turned into a key-to-value dictionary before
                // any property is assigned.
                var lines = File.ReadAllLines(configPath);
                var configDict = new System.Collections.Generic.Dictionary<string, string>();
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    // Blank lines and lines starting with '#' after trimming are skipped, so
                    // indented comments are ignored as well.
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;
                    
                    // Only the first '=' splits, so a line like A=b=c gives key A and value "b=c";
                    // lines without '=' are ignored, and a repeated key keeps its last value.
                    var parts = trimmedLine.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        configDict[parts[0].Trim()] = parts[1].Trim();
                    }
                }
                
                // Keys are matched case-sensitively, so "ip=..." is not seen and the default is
                // used for IP.
                IP = GetConfigValue(configDict, "IP", "10.61.165.3");
                // The numeric fields are parsed with int.Parse, so a non-numeric value throws and
                // triggers the fallback described above.
                PORT = int.Parse(GetConfigValue(configDict, "PORT", "8086"));
                TIMEOUT = int.Parse(GetConfigValue(configDict, "TIMEOUT", "30"));
                LOG_PATH = GetConfigValue(configDict, "LOG_PATH", @"E:\evvelixProject\readCard\TorreRa\logs\");
                
                EC_URL = GetConfigValue(configDict, "EC_URL", "http://10.58.33.207:10086/localcfc/api/hsecfc/localQrCodeQuery");
                CARD_PASSTYPE = GetConfigValue(configDict, "CARD_PASSTYPE", "2");
                
                API_NAME = GetConfigValue(configDict, "API_NAME", "hssServives");
                API_VERSION = GetConfigValue(configDict, "API_VERSION", "1.0.0");
                ACCESS_KEY = GetConfigValue(configDict, "ACCESS_KEY", "YOUR_ACCESS_KEY");
                SECRETKEY = GetConfigValue(configDict, "SECRETKEY", "YOUR_SECRET_KEY");
                ORG_ID = GetConfigValue(configDict, "ORG_ID", "YOUR_ORG_ID");
                AREA_CODE = GetConfigValue(configDict, "AREA_CODE", "321322");
                EXT = GetConfigValue(configDict, "EXT", "{}");
                
                FACE_SERVICE_URL = GetConfigValue(configDict, "FACE_SERVICE_URL", "http://10.58.33.207:10086/localcfc/api/hsecfc/localQrCodeQuery");
                FACE_ORG_ID = GetConfigValue(configDict, "FACE_ORG_ID", "YOUR_ORG_ID");
            }
            
            private string GetConfigValue(System.Collections.Generic.Dictionary<string, string> configDict, string key, string defaultValue)
            {
                // A present key with an empty value returns the empty string, not the default,
                // because only the key's presence is checked.
                return configDict.ContainsKey(key) ? configDict[key] : defaultValue;
            }

            /// <summary>
            /// The defaults mirror the fallback values in LoadFromTextFile, so a missing file and a
            /// file with missing keys produce the same configuration.
            /// </summary>
            private void SetDefaultValues()
            {
                IP = "10.61.165.3";
                PORT = 8086;
                TIMEOUT = 30;
                LOG_PATH = @"E:\evvelixProject\readCard\TorreRa\logs\";
                EC_URL = "http://10.58.33.207:10086/localcfc/api/hsecfc/localQrCodeQuery";
                CARD_PASSTYPE = "2";
                API_NAME = "hssServives";
                API_VERSION = "1.0.0";
                ACCESS_KEY = "YOUR_ACCESS_KEY";
                SECRETKEY = "YOUR_SECRET_KEY";
                ORG_ID = "YOUR_ORG_ID";
                AREA_CODE = "321322";
                EXT = "{}";
                FACE_SERVICE_URL = "http://10.58.33.207:10086/localcfc/api/hsecfc/localQrCodeQuery";
                FACE_ORG_ID = "YOUR_ORG_ID";
            }

            /// <summary>
            /// 将配置转换为JSON字符串
            /// 对应江苏医保文档 3.1 节 Init方法的pInitInfo参数
            /// </summary>
            public string ToJson()
            {
                // The JSON uses the property names as written, upper case, and keeps PORT and
                // TIMEOUT as numbers; for example PORT 8086 serializes as "PORT":8086, not as a
                // string.
                var config = new
                {
                    IP = this.IP,
                    PORT = this.PORT,
                    TIMEOUT = this.TIMEOUT,
                    LOG_PATH = this.LOG_PATH,
                    EC_URL = this.EC_URL,
                    CARD_PASSTYPE = this.CARD_PASSTYPE,
                    API_NAME = this.API_NAME,
                    API_VERSION = this.API_VERSION,
                    ACCESS_KEY = this.ACCESS_KEY,
                    SECRETKEY = this.SECRETKEY,
                    ORG_ID = this.ORG_ID,
                    EXT = this.EXT,
                    AREA_CODE = this.AREA_CODE
                };

                // Formatting.None yields a single-line JSON string, which is what the native Init
                // receives as its init parameter.
                return JsonConvert.SerializeObject(config, Formatting.None);
            }
            
            /// <summary>
            /// 生成默认的江苏医保配置文件
            /// </summary>
            /// <param name="configPath">配置文件路径</param>
            public static void GenerateDefaultConfigFile(string configPath)
            {
                // The generated lines use the key=value and '#' comment format that
                // LoadFromTextFile parses, with the same keys and default values as
                // SetDefaultValues.
                var configContent = new List<string>
                {
                    "# 江苏医保配置文件",
                    "# 程序优先从外部配置文件读取配置",
                    "# 如果文件不存在或配置项缺失，将使用默认配置",
                    "# 修改此文件中的参数值，程序会自动读取",
                    "# 格式：参数名=参数值",
                    "# 以#开头的行为注释，会被忽略",
                    "# 注意：如果配置项缺失，程序会使用默认值",
                    "",
                    "# 网络配置",
                    "IP=10.61.165.3",
                    "PORT=8086",
                    "TIMEOUT=30",
                    "",
                    "# 日志配置",
                    "LOG_PATH=E:\\evvelixProject\\readCard\\TorreRa\\logs\\",
                    "",
                    "# 电子凭证配置",
                    "EC_URL=http://10.58.33.207:10086/localcfc/api/hsecfc/localQrCodeQuery",
                    "",
                    "# 社保卡验证配置",
                    "CARD_PASSTYPE=2",
                    "",
                    "# CSB接口配置",
                    "API_NAME=hssServives",
                    "API_VERSION=1.0.0",
                    "ACCESS_KEY=YOUR_ACCESS_KEY",
                    "SECRETKEY=YOUR_SECRET_KEY",
                    "",
                    "# 机构配置",
                    "ORG_ID=YOUR_ORG_ID",
                    "AREA_CODE=321322",
                    "EXT={}",
                    "",
                    "# 刷脸配置",
                    "FACE_SERVICE_URL=http://10.58.33.207:10086/localcfc/api/hsecfc/localQrCodeQuery",
                    "FACE_ORG_ID=YOUR_ORG_ID",
                    "",
                    "# 配置说明：",
                    "# 1. 程序优先从外部配置文件读取配置",
                    "# 2. 如果配置文件不存在，程序会使用默认配置",
                    "# 3. 如果配置项缺失，程序会使用默认值",
                    "# 4. 修改参数后保存文件，程序会自动重新加载配置",
                    "# 5. 如果参数值包含特殊字符，请用引号包围",
                    "# 6. 确保日志路径存在且有写入权限",
                    "# 7. 生产环境请修改为实际的服务器地址和参数"
                };
                
                // WriteAllLines creates or overwrites the file at configPath, so calling this on
                // an existing configuration replaces the edited values with the defaults.
                File.WriteAllLines(configPath, configContent);
            }
        }

        #endregion
    }
}
