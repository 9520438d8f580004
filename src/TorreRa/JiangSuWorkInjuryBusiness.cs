/*
 * Wraps a native work-injury insurance interface library. Named requests become JSON messages, and
 * the library's JSON replies become uniform JObject results with success, code and message keys.
 * Initialize finds the library, copying it into the program directory if needed, and calls
 * Si_INIT. On success it stores the configuration and sets the initialized flag that every
 * transaction checks. ProcessWorkInjuryTransaction maps the name to a code, initializes on demand
 * and signs in automatically when no sign-in number is held. It then builds the message, calls
 * Si_Busi, parses the reply and lets PostProcessTransaction update the shared sign-in state. All
 * state lives in static fields, so callers in one process share one configuration, sign-in
 * session, message counter and record table, and the batch, full-visit, retry, status, health and
 * reversal helpers all run through that one transaction path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    /// <summary>
    /// 江苏工伤联网业务处理类
    /// 实现各种工伤联网交易功能，包括登记、处方上报、结算、对账等
    /// </summary>
    public class JiangSuWorkInjuryBusiness
    {
        #region DLL导入声明

        /// <summary>
        /// 系统初始化函数
        /// </summary>
        /// <param name="pErrMsg">返回错误信息</param>
        /// <returns>0=成功，其他值=失败错误码</returns>
        [DllImport("JSSiInterface.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int Si_INIT(StringBuilder pErrMsg);

        /// <summary>
        /// 数据交换函数，所有交易通过此函数完成
        /// </summary>
        /// <param name="inputdata">JSON格式输入数据</param>
        /// <param name="outputdata">JSON格式输出数据</param>
        /// <returns>0=成功，其他值=失败</returns>
        [DllImport("JSSiInterface.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int Si_Busi(string inputdata, StringBuilder outputdata);

        #endregion

        #region 业务方法

        /// <summary>
        /// 系统初始化
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static JObject Initialize(WorkInjuryConfig config = null)
        {
            // Every exit path fills this one object, so the debug_init_step value left in it shows
            // how far initialization got before it returned or failed.
            var result = new JObject();

            // The outer catch turns any exception not handled below into code 1001 with the full
            // exception text, for example CreateDirectory failing on a null or invalid LogPath.
            try
            {
                // 调试：初始化开始
                result["debug_init_step"] = "开始初始化";

                // 准备初始化配置
                if (config == null)
                {
                    // A null config falls back to the WorkInjuryConfig defaults, and that instance
                    // is what becomes currentConfig if Si_INIT succeeds.
                    config = new WorkInjuryConfig();
                }

                result["debug_init_step"] = "配置准备完成";

                // 检查DLL文件是否存在
                var dllCheckResult = CheckDllExists();
                result["debug_dll_check"] = dllCheckResult;
                
                // When the search fails, the check's own JObject (code 8001 or 8002) is returned
                // in place of result, so none of the debug keys written so far reach the caller.
                if (!(bool)dllCheckResult["success"])
                {
                    return dllCheckResult;
                }

                result["debug_init_step"] = "DLL检查通过";

                // 确保日志目录存在
                if (!System.IO.Directory.Exists(config.LogPath))
                {
                    // A relative LogPath, such as the default, is resolved against the process's
                    // current directory, which need not be the program directory where the library
                    // is looked for.
                    System.IO.Directory.CreateDirectory(config.LogPath);
                }

                result["debug_init_step"] = "日志目录准备完成";

                // 调用初始化函数
                StringBuilder errMsg = new StringBuilder(4096);
                result["debug_init_step"] = "准备调用Si_INIT";
                
                // Declared outside the try so the value can be tested after the native call's
                // exception handlers have had their chance to return.
                int initResult;
                
                try
                {
                    // 在调用前检查DLL文件状态
                    result["debug_init_step"] = "检查DLL加载状态";
                    // The library is checked again at the fixed program-directory path because
                    // that is where CheckDllExists leaves it, either found there or copied there
                    // from a search path.
                    string dllPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JSSiInterface.dll");
                    
                    if (!System.IO.File.Exists(dllPath))
                    {
                        result["success"] = false;
                        result["code"] = 2004;
                        result["message"] = "DLL文件不存在: " + dllPath;
                        result["device"] = "江苏工伤联网接口";
                        result["debug_init_step"] = "DLL文件不存在";
                        // Code 2004 comes back when the file is not at this path even though
                        // CheckDllExists reported success, for example if it was removed in
                        // between.
                        return result;
                    }
                    
                    result["debug_dll_path"] = dllPath;
                    // Recording the path and size in the result lets a caller confirm which copy
                    // of the library was about to be loaded.
                    result["debug_dll_size"] = new System.IO.FileInfo(dllPath).Length;
                    result["debug_init_step"] = "DLL文件检查通过，准备调用Si_INIT";
                }
                catch (Exception checkEx)
                {
                    result["success"] = false;
                    result["code"] = 2005;
                    result["message"] = "DLL文件检查异常: " + checkEx.Message;
                    result["device"] = "江苏工伤联网接口";
                    result["debug_init_step"] = "DLL文件检查异常";
                    result["debug_error"] = checkEx.Message;
                    return result;
                }

                try
                {
                    // The call time and measured duration let a slow or hanging native
                    // initialization be told apart from a fast failure when the returned result is
                    // inspected.
                    result["debug_init_step"] = "即将调用Si_INIT - 这里可能发生异常";
                    
                    // 记录调用时间戳用于诊断
                    DateTime actualCallTime = DateTime.Now;
                    result["debug_si_init_call_time"] = actualCallTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    
                    // Si_INIT writes its error text into errMsg, whose 4096-character capacity
                    // sets the buffer size handed to native code. The library is loaded on the
                    // first native call, so a missing file, a missing dependency or a missing
                    // export shows up here as an exception rather than a return code.
                    initResult = Si_INIT(errMsg);
                    
                    // 记录结束时间
                    DateTime callEndTime = DateTime.Now;
                    var timeSpan = callEndTime - actualCallTime;
                    
                    result["debug_init_step"] = "Si_INIT调用完成";
                    result["debug_dll_result"] = initResult;
                    result["debug_dll_errmsg"] = errMsg.ToString();
                    result["debug_si_init_duration"] = $"{timeSpan.TotalMilliseconds}ms";
                    result["debug_si_init_return_time"] = callEndTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                catch (AccessViolationException avEx)
                {
                    // With HandleProcessCorruptedStateExceptions on this method, the .NET
                    // Framework delivers an access violation raised inside native code to this
                    // catch instead of ending the process, and it is reported as 2001.
                    result["success"] = false;
                    result["code"] = 2001;
                    result["message"] = "DLL访问冲突异常 - 可能是DLL版本不匹配或依赖缺失";
                    result["device"] = "江苏工伤联网接口";
                    result["exception"] = "AccessViolationException";
                    result["debug_init_step"] = "Si_INIT调用发生访问冲突";
                    result["debug_error"] = avEx.Message;
                    return result;
                }
                catch (System.DllNotFoundException dllNotFoundEx)
                {
                    // Code 2002 covers the library itself or one of the libraries it depends on
                    // failing to load.
                    result["success"] = false;
                    result["code"] = 2002;
                    result["message"] = "找不到JSSiInterface.dll或其依赖库";
                    result["device"] = "江苏工伤联网接口";
                    result["exception"] = "DllNotFoundException";
                    result["debug_init_step"] = "Si_INIT调用时DLL未找到";
                    result["debug_error"] = dllNotFoundEx.Message;
                    return result;
                }
                catch (System.EntryPointNotFoundException entryEx)
                {
                    // Code 2003 means the library loaded but exports no function under the name
                    // Si_INIT with the declared calling convention.
                    result["success"] = false;
                    result["code"] = 2003;
                    result["message"] = "DLL中找不到Si_INIT函数入口点";
                    result["device"] = "江苏工伤联网接口";
                    result["exception"] = "EntryPointNotFoundException";
                    result["debug_init_step"] = "Si_INIT函数入口点未找到";
                    result["debug_error"] = entryEx.Message;
                    return result;
                }

                // Zero is the only success value. Only this branch sets isInitialized and
                // currentConfig, so after a failed first attempt the flag stays false and the next
                // transaction tries to initialize again.
                if (initResult == 0)
                {
                    // 初始化成功
                    isInitialized = true;
                    // Storing the config is what enables logging. Until a first successful
                    // initialization, LogInfo and LogError find currentConfig null and write
                    // nothing, including the failure line this method logs below.
                    currentConfig = config;

                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "江苏工伤联网系统初始化成功";
                    result["device"] = "江苏工伤联网接口";
                    result["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    result["version"] = config.InterfaceVersion;
                    result["dllErrorMsg"] = errMsg.ToString();
                    result["debug_init_step"] = "初始化成功";
                    result["config"] = new JObject
                    {
                        ["fixmedinsCode"] = config.FixmedinsCode,
                        ["fixmedinsName"] = config.FixmedinsName,
                        ["interfaceVersion"] = config.InterfaceVersion
                    };

                    LogInfo($"系统初始化成功，版本: {config.InterfaceVersion}");
                }
                else
                {
                    string errorMessage = errMsg.ToString();
                    
                    result["success"] = false;
                    // The result code uses the absolute value, so -3 and 3 both become 1003;
                    // errorCode keeps the signed native value so the two can still be told apart.
                    result["code"] = 1000 + Math.Abs(initResult);
                    result["message"] = $"江苏工伤联网系统初始化失败: {errorMessage}";
                    result["device"] = "江苏工伤联网接口";
                    result["errorCode"] = initResult;
                    result["dllErrorMsg"] = errorMessage;
                    result["debug_init_step"] = "初始化失败";

                    // On a first failed attempt currentConfig is still null, so this line reaches
                    // no log file and the returned JObject is the only record of the error.
                    LogError($"系统初始化失败，错误码: {initResult}, 错误信息: {errorMessage}");
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1001;
                result["message"] = "江苏工伤联网系统初始化异常: " + ex.Message;
                result["device"] = "江苏工伤联网接口";
                result["exception"] = ex.GetType().Name;
                result["debug_init_step"] = "捕获到异常";
                result["debug_exception_details"] = ex.ToString();
                LogError($"系统初始化异常: {ex}");
            }

            return result;
        }

        /// <summary>
        /// 工伤交易统一处理
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static JObject ProcessWorkInjuryTransaction(
            string transactionName,
            object businessParams = null,
            string identifyMode = "1",
            string qrCodeInfo = "",
            string operatorId = "",
            string operatorName = "")
        {
            var result = new JObject();
            // Declared outside the try so the exception handlers can still attach the message that
            // was built before a later step failed.
            object transformedParams = null;

            try
            {
                // 将方法名映射为交易码
                string transactionCode = GetTransactionCode(transactionName);
                // An empty code means the name was neither a four-digit code nor a known English
                // or Chinese name. This check runs before initialization, so an unknown name never
                // causes a call to Si_INIT.
                if (string.IsNullOrEmpty(transactionCode))
                {
                    result["success"] = false;
                    result["code"] = 1002;
                    result["message"] = "不支持的交易类型: " + transactionName;
                    result["device"] = "江苏工伤联网接口";
                    return result;
                }

                // 检查初始化状态
                if (!isInitialized)
                {
                    // Lazy initialization always uses the default WorkInjuryConfig. A caller that
                    // needs its own institution code, operator defaults or log path must call
                    // Initialize with that config before the first transaction.
                    var initResult = Initialize();
                    if (!(bool)initResult["success"])
                    {
                        result["success"] = false;
                        result["code"] = 1003;
                        result["message"] = "江苏工伤联网系统未初始化";
                        result["device"] = "江苏工伤联网接口";
                        result["autoInitError"] = initResult["message"];
                        return result;
                    }
                }

                // 自动处理签到逻辑：除9001(签到)、9002(签退)外，其他交易需要先签到
                if (transactionCode != "9001" && transactionCode != "9002")
                {
                    // 检查当前是否已签到：参数中的sign_no优先，否则用已保存的签到流水号
                    string transactionSignNo = currentSignNo;
                    
                    // 安全地访问sign_no参数
                    if (businessParams is JObject jObjectParams && jObjectParams["sign_no"] != null)
                    {
                        // A sign_no key in a JObject is used only when present and non-null. Its
                        // value only decides whether an automatic sign-in happens, because the
                        // header built later takes sign_no from currentSignNo, not from these
                        // parameters.
                        transactionSignNo = jObjectParams["sign_no"].ToString();
                    }
                    // 处理动态对象或具名类型
                    else if (businessParams != null)
                    {
                        // For other objects, a public sign_no property is read by reflection. A
                        // property that exists but holds null or an empty string forces a sign-in
                        // even when one is stored, while a missing property keeps the stored
                        // number.
                        var signNoProperty = businessParams.GetType().GetProperty("sign_no");
                        if (signNoProperty != null)
                        {
                            transactionSignNo = signNoProperty.GetValue(businessParams)?.ToString();
                        }
                    }
                    
                    if (string.IsNullOrEmpty(transactionSignNo))
                    {
                        // 执行签到
                        var signInResult = ProcessWorkInjuryTransaction("SignIn", null);
                        // The nested call maps to 9001, which skips this block, so the recursion
                        // stops after one level. By the time it returns, its
                        // PostProcessTransaction has already put the new number into
                        // currentSignNo.
                        if (!(bool)signInResult["success"])
                        {
                            result["success"] = false;
                            result["code"] = 1004;
                            result["message"] = "自动签到失败，无法进行业务交易";
                            result["device"] = "江苏工伤联网接口";
                            result["signInError"] = signInResult["message"];
                            return result;
                        }
                        
                        // 获取签到信息 - 动态类型处理
                        var signInData = signInResult["data"];
                        // The number is read from the top level of the sign-in reply's data, which
                        // ParseTransactionOutput sets to the whole parsed output; if the key is
                        // absent, it becomes an empty string.
                        var signNo = signInData?["sign_no"]?.ToString() ?? "";
                        
                        // 更新或创建业务参数 - 动态类型处理
                        if (businessParams is JObject jBusinessParams)
                        {
                            // This changes the caller's own JObject, and the value then travels
                            // inside the business payload. Anonymous-type properties are get-only,
                            // so CanWrite is false for them and nothing is written back.
                            jBusinessParams["sign_no"] = signNo;
                        }
                        else if (businessParams != null)
                        {
                            var signNoProperty = businessParams.GetType().GetProperty("sign_no");
                            if (signNoProperty != null && signNoProperty.CanWrite)
                            {
                                signNoProperty.SetValue(businessParams, signNo);
                            }
                        }
                    }
                }

                // 准备输入参数
                transformedParams = BuildTransactionInput(
                    transactionCode,
                    businessParams,
                    identifyMode,
                    qrCodeInfo,
                    operatorId,
                    operatorName
                );

                // 序列化为JSON
                string inputJson = JsonConvert.SerializeObject(transformedParams, Newtonsoft.Json.Formatting.None);
                
                // 准备输出缓冲区
                StringBuilder outputBuffer = new StringBuilder(40000);

                // 添加调试代码：保存DLL输入JSON格式信息，用于排查问题
                result["debug_input_json"] = inputJson;
                // On the normal path these debug keys are lost: result is replaced below by the
                // object that ParseTransactionOutput builds. Only the native-call failure returns
                // carry them out.
                result["debug_transaction_step"] = "准备调用Si_Busi";
                
                // 安全调用Si_Busi，可能会抛出AccessViolationException
                int callResult;
                // The 40000-character capacity given to outputBuffer is the space Si_Busi has for
                // its reply, and Si_Busi's return code is kept separately from the reply text.
                try
                {
                    // 调用交易处理函数
                    callResult = Si_Busi(inputJson, outputBuffer);
                    result["debug_transaction_step"] = "Si_Busi调用完成";
                    result["debug_dll_result"] = callResult;
                }
                catch (AccessViolationException avEx)
                {
                    // Codes 2011 to 2013 mirror Initialize's 2001 to 2003. They add the
                    // transaction code and the message as built, so the failing request can be
                    // inspected or resent.
                    result["success"] = false;
                    result["code"] = 2011;
                    result["message"] = $"交易{transactionName} DLL访问冲突异常";
                    result["device"] = "江苏工伤联网接口";
                    result["exception"] = "AccessViolationException";
                    result["debug_transaction_step"] = "Si_Busi调用发生访问冲突";
                    result["debug_error"] = avEx.Message;
                    result["transactionCode"] = transactionCode;
                    if (transformedParams != null)
                    {
                        result["transformed_parameters"] = JToken.FromObject(transformedParams);
                    }
                    return result;
                }
                catch (System.DllNotFoundException dllNotFoundEx)
                {
                    result["success"] = false;
                    result["code"] = 2012;
                    result["message"] = $"交易{transactionName} 找不到JSSiInterface.dll";
                    result["device"] = "江苏工伤联网接口";
                    result["exception"] = "DllNotFoundException";
                    result["debug_transaction_step"] = "Si_Busi调用时DLL未找到";
                    result["debug_error"] = dllNotFoundEx.Message;
                    result["transactionCode"] = transactionCode;
                    if (transformedParams != null)
                    {
                        result["transformed_parameters"] = JToken.FromObject(transformedParams);
                    }
                    return result;
                }
                catch (System.EntryPointNotFoundException entryEx)
                {
                    result["success"] = false;
                    result["code"] = 2013;
                    result["message"] = $"交易{transactionName} DLL中找不到Si_Busi函数入口点";
                    result["device"] = "江苏工伤联网接口";
                    result["exception"] = "EntryPointNotFoundException";
                    result["debug_transaction_step"] = "Si_Busi函数入口点未找到";
                    result["debug_error"] = entryEx.Message;
                    result["transactionCode"] = transactionCode;
                    if (transformedParams != null)
                    {
                        result["transformed_parameters"] = JToken.FromObject(transformedParams);
                    }
                    return result;
                }

                // 添加调试代码：保存DLL输出JSON格式信息
                string outputJson = outputBuffer.ToString();
                // The reply text is kept here only until the next step replaces result;
                // ParseTransactionOutput copies it again as rawOutput on the paths where it parses
                // or rejects it.
                result["debug_output_json"] = outputJson;

                // 解析返回结果
                result = ParseTransactionOutput(outputJson, callResult, transactionCode);

                // 后处理
                PostProcessTransaction(transactionCode, result);

                // 包含完整数据信息
                if (transformedParams != null)
                {
                    // transformed_parameters holds the message as sent, including the generated
                    // msgid, which is the key that ReverseTransactionByRecord later looks up.
                    result["transformed_parameters"] = JToken.FromObject(transformedParams);
                }

                // Written only because currentConfig is set after the successful initialization
                // checked above; the logged value is the parsed success flag, not the native
                // return code.
                LogInfo($"交易 {transactionName}({transactionCode}) 完成，结果: {result["success"]}");
            }
            catch (Exception ex)
            {
                // Failures in code mapping, message building, serialization or post-processing
                // land here as 1005. Keys already on result stay, whether they are debug keys or
                // those of the parsed reply.
                result["success"] = false;
                result["code"] = 1005;
                result["message"] = "工伤联网交易异常: " + ex.Message;
                result["device"] = "江苏工伤联网接口";
                result["exception"] = ex.GetType().Name;
                result["transactionName"] = transactionName;
                // 包含完整数据信息
                if (transformedParams != null)
                {
                    result["transformed_parameters"] = JToken.FromObject(transformedParams);
                }
                LogError($"交易 {transactionName} 异常: {ex.Message}");
            }

            return result;
        }

        #endregion

        #region 核心辅助方法

        /// <summary>
        /// 构建交易输入数据
        /// </summary>
        private static object BuildTransactionInput(
            string transactionCode,
            object businessParams,
            string identifyMode,
            string qrCodeInfo,
            string operatorId,
            string operatorName)
        {
            // 生成消息ID
            string msgId = GenerateMessageId();

            // 准备基础信息
            var baseInputData = new
            {
                infno = transactionCode,
                msgid = msgId,
                recer_sys_code = currentConfig.ReceiverSysCode,
                infver = currentConfig.InterfaceVersion,
                opter_type = currentConfig.OperatorType,
                opter = string.IsNullOrEmpty(operatorId) ? currentConfig.DefaultOperator : operatorId,
                opter_name = string.IsNullOrEmpty(operatorName) ? currentConfig.DefaultOperatorName : operatorName,
                inf_time = DateTime.Now.ToString("yyyyMMddHHmmss"),
                fixmedins_code = currentConfig.FixmedinsCode,
                fixmedins_name = currentConfig.FixmedinsName,
                sign_no = transactionCode == "9001" ? "" : currentSignNo, // 非签到交易使用签到流水号
                idfi_mode = identifyMode,
                qrcode_info = qrCodeInfo
            };

            // 根据交易类型构建特定的输入数据
            object transformedParams = BuildSpecialTransactionInput(baseInputData, transactionCode, businessParams);
            
            // 保存消息ID用于追踪
            SaveMessageId(msgId, transactionCode);

            // The header's sign_no is empty for sign-in (9001) and currentSignNo otherwise. Empty
            // operatorId or operatorName fall back to the config defaults, and inf_time is the
            // local time as yyyyMMddHHmmss. currentConfig must be set first;
            // ProcessWorkInjuryTransaction ensures this by initializing. Every message built gets
            // its id recorded by SaveMessageId, even if Si_Busi later fails.
            return transformedParams;
        }

        /// <summary>
        /// 根据交易类型构建特定的输入参数
        /// </summary>
        private static object BuildSpecialTransactionInput(
            dynamic baseInputData,
            string transactionCode,
            object businessParams)
        {
            // baseInputData arrives as an anonymous object typed dynamic, so each field is looked
            // up by name at run time, and a misspelled name fails only when that case runs.
            switch (transactionCode)
            {
                // Prescription upload puts the parameters under prescriptionData and sends the
                // identification mode under the key id_no instead of idfi_mode. A null parameter
                // object serializes as an empty JSON array.
                case "2204": // 处方上报
                    return new
                    {
                        infno = baseInputData.infno,
                        msgid = baseInputData.msgid,
                        recer_sys_code = baseInputData.recer_sys_code,
                        infver = baseInputData.infver,
                        opter_type = baseInputData.opter_type,
                        opter = baseInputData.opter,
                        opter_name = baseInputData.opter_name,
                        inf_time = baseInputData.inf_time,
                        fixmedins_code = baseInputData.fixmedins_code,
                        fixmedins_name = baseInputData.fixmedins_name,
                        sign_no = baseInputData.sign_no,
                        id_no = baseInputData.idfi_mode,
                        qrcode_info = baseInputData.qrcode_info,
                        // 处方业务参数
                        prescriptionData = businessParams ?? new object[0]
                    };
                    
                // Exam-detail upload uses the same layout as 2204, with examData in place of
                // prescriptionData.
                case "8105": // 线上体检结算信息及明细信息上传
                    return new
                    {
                        infno = baseInputData.infno,
                        msgid = baseInputData.msgid,
                        recer_sys_code = baseInputData.recer_sys_code,
                        infver = baseInputData.infver,
                        opter_type = baseInputData.opter_type,
                        opter = baseInputData.opter,
                        opter_name = baseInputData.opter_name,
                        inf_time = baseInputData.inf_time,
                        fixmedins_code = baseInputData.fixmedins_code,
                        fixmedins_name = baseInputData.fixmedins_name,
                        sign_no = baseInputData.sign_no,
                        id_no = baseInputData.idfi_mode,
                        qrcode_info = baseInputData.qrcode_info,
                        // 体检业务参数
                        examData = businessParams ?? new object[0]
                    };
                    
                // Every other code, sign-in and sign-out included, keeps idfi_mode and nests the
                // caller's parameters under businessData; a null value serializes as an empty JSON
                // object.
                default:
                    return new
                    {
                        infno = baseInputData.infno,
                        msgid = baseInputData.msgid,
                        recer_sys_code = baseInputData.recer_sys_code,
                        infver = baseInputData.infver,
                        opter_type = baseInputData.opter_type,
                        opter = baseInputData.opter,
                        opter_name = baseInputData.opter_name,
                        inf_time = baseInputData.inf_time,
                        fixmedins_code = baseInputData.fixmedins_code,
                        fixmedins_name = baseInputData.fixmedins_name,
                        sign_no = baseInputData.sign_no,
                        idfi_mode = baseInputData.idfi_mode,
                        qrcode_info = baseInputData.qrcode_info,
                        // 使用方法参数，保持原始结构
                        businessData = businessParams ?? new { }
                    };
            }
        }

        /// <summary>
        /// 解析交易输出结果
        /// </summary>
        private static JObject ParseTransactionOutput(string outputJson, int dllResult, string transactionCode)
        {
            // Every path through this method sets success, which PostProcessTransaction and
            // ProcessWorkInjuryTransaction read with a direct bool cast.
            var result = new JObject();

            try
            {
                // 检查DLL调用结果
                if (dllResult != 0)
                {
                    // A nonzero Si_Busi return is reported as 2000 plus its absolute value, so -5
                    // gives 2005; the reply text is kept as rawOutput but not parsed.
                    result["success"] = false;
                    result["code"] = 2000 + Math.Abs(dllResult);
                    result["message"] = $"DLL调用失败，错误码: {dllResult}";
                    result["device"] = "江苏工伤联网接口";
                    result["dllErrorCode"] = dllResult;
                    result["transactionCode"] = transactionCode;
                    result["rawOutput"] = outputJson;
                    return result;
                }

                // 解析输出JSON
                if (string.IsNullOrEmpty(outputJson))
                {
                    // This path and the two catches below set neither device nor transactionCode,
                    // unlike the success and business-failure results.
                    result["success"] = false;
                    result["code"] = 2001;
                    result["message"] = "交易返回数据为空";
                    return result;
                }

                // JObject.Parse needs an object at the top level. An array or malformed text
                // throws a JsonException subclass, which the first catch reports as 2002 with the
                // raw text.
                JObject outputData = JObject.Parse(outputJson);
                
                // 解析返回值
                string infCode = outputData["infcode"]?.ToString() ?? "";
                string errMsg = outputData["err_msg"]?.ToString() ?? "";
                string warnMsg = outputData["warn_msg"]?.ToString() ?? "";

                // Only the exact string "0" counts as success; a missing infcode becomes an empty
                // string and goes to the failure branch.
                if (infCode == "0")
                {
                    // 交易成功
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = string.IsNullOrEmpty(warnMsg) ? "交易成功" : warnMsg;
                    // data is the whole reply object, not a nested field, so callers read fields
                    // such as sign_no, visit_no or pre_settle_id from its top level.
                    result["data"] = outputData;
                    result["transactionCode"] = transactionCode;
                    result["infRefMsgId"] = outputData["inf_refmsgid"];
                    result["refMsgTime"] = outputData["refmsg_time"];
                    result["respondTime"] = outputData["respond_time"];
                    result["warnMsg"] = warnMsg;
                }
                else
                {
                    // 交易失败
                    result["success"] = false;
                    // infcode must parse as an int: "-1" and "1" both give 3001. An empty or
                    // non-numeric infcode throws FormatException, which the general catch reports
                    // as 2003 without rawOutput.
                    result["code"] = 3000 + Math.Abs(int.Parse(infCode));
                    result["message"] = string.IsNullOrEmpty(errMsg) ? "交易失败" : errMsg;
                    result["transactionCode"] = transactionCode;
                    result["businessErrorCode"] = infCode;
                    result["businessErrorMsg"] = errMsg;
                }

                result["rawOutput"] = outputJson;
            }
            catch (JsonException ex)
            {
                result["success"] = false;
                result["code"] = 2002;
                result["message"] = "返回数据解析失败: " + ex.Message;
                result["rawOutput"] = outputJson;
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 2003;
                result["message"] = "输出解析异常: " + ex.Message;
                // Only the exception type name is kept here; the raw reply is not attached on this
                // path.
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 交易后处理逻辑
        /// </summary>
        private static void PostProcessTransaction(string transactionCode, JObject result)
        {
            // 签到成功后保存签到信息
            if (transactionCode == "9001" && (bool)result["success"])
            {
                // The top-level sign_no of the reply replaces currentSignNo, even with an empty
                // string when it is absent, which makes the next business call sign in again.
                var signInData = result["data"];
                if (signInData != null)
                {
                    // 保存签到信息
                    currentSignNo = signInData["sign_no"]?.ToString() ?? "";
                    // 优先使用服务器返回的签到时间
                    string signTimeStr = signInData["sign_time"]?.ToString() ?? "";
                    // sign_time is used only when it has exactly 14 characters and parses as
                    // yyyyMMddHHmmss. Any other value falls back to local time, which is logged
                    // but not reported in the result.
                    if (!string.IsNullOrEmpty(signTimeStr) && signTimeStr.Length == 14)
                    {
                        try
                        {
                            signInTime = DateTime.ParseExact(signTimeStr, "yyyyMMddHHmmss", null);
                        }
                        catch
                        {
                            signInTime = DateTime.Now;
                            LogError("服务器返回的签到时间格式错误: " + signTimeStr + "，使用本地时间");
                        }
                    }
                    else
                    {
                        signInTime = DateTime.Now;
                        LogInfo($"服务器未返回签到时间，使用本地时间: {signInTime:yyyy-MM-dd HH:mm:ss}");
                    }
                    // The operator recorded is the config default, not the operatorId passed to
                    // the sign-in call.
                    signInOperator = currentConfig?.DefaultOperator ?? "";
                    LogInfo($"签到成功，流水号: {currentSignNo}, 时间: {signInTime:yyyy-MM-dd HH:mm:ss}");
                }
            }
            
            // 签退成功后清理签到信息
            if (transactionCode == "9002" && (bool)result["success"])
            {
                // Clearing currentSignNo makes the next business transaction sign in again
                // automatically. signInTime returns to MinValue, which the status methods show as
                // null.
                currentSignNo = "";
                signInTime = DateTime.MinValue;
                signInOperator = "";
                string signOutTimeStr = DateTime.Now.ToString("yyyyMMddHHmmss");
                LogInfo($"签退成功，时间: {signOutTimeStr}");
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 将方法名映射为交易码
        /// </summary>
        private static string GetTransactionCode(string transactionName)
        {
            // A null or empty name maps to an empty code, which the caller reports as 1002. Any
            // four-character all-digit name, such as "2207" or "0000", passes through unchecked
            // against the tables; char.IsDigit also accepts other Unicode decimal digits.
            if (string.IsNullOrEmpty(transactionName))
                return "";

            // 如果已经是4位数字，直接返回
            if (transactionName.Length == 4 && transactionName.All(char.IsDigit))
                return transactionName;

            // 映射表
            if (TransactionMapping.ContainsKey(transactionName))
                return TransactionMapping[transactionName];

            // 中英文匹配
            var chineseMapping = new Dictionary<string, string>
            {
                {"签到", "9001"}, {"签退", "9002"}, {"读卡", "1101"}, 
                {"登记", "2201"}, {"结算", "2207"}, {"撤销", "2208"}, 
                {"冲正", "2209"}, {"预结算", "2206"}, {"处方上报", "2204"},
                {"处方撤销", "2205"}, {"总额对账", "1320"}, {"明细对账", "1321"}, 
                {"批量下载", "1301"}
            };

            // Both tables use the default case-sensitive comparer, so "signin" maps to nothing.
            // The Chinese table is rebuilt on every call and names fewer transactions than
            // TransactionMapping.
            if (chineseMapping.ContainsKey(transactionName))
                return chineseMapping[transactionName];

            return "";
        }

        /// <summary>
        /// 生成交易流水号：6位医疗机构编码 + 14位时间戳 + 4位流水号
        /// </summary>
        private static string GenerateMessageId()
        {
            // The lock makes the counter update atomic, so callers within the same second get
            // different sequence numbers, up to 10000 per second before an id can repeat.
            lock (sequenceLock)
            {
                // Without a config the eight-character default "XX000000" is used, and the branch
                // below cuts it to "XX0000".
                string prefix = currentConfig?.FixmedinsCode ?? "XX000000";

                // 医疗机构编码截取或补齐为6位
                if (prefix.Length > 6)
                {
                    // Longer codes keep their first six characters, so "H12345678" becomes
                    // "H12345"; shorter ones are right-padded with zeros, so "A1" becomes
                    // "A10000".
                    prefix = prefix.Substring(0, 6);
                }
                else
                {
                    prefix = prefix.PadRight(6, '0');
                }

                // 获取当前时间戳（14位）
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");

                // 4位流水号，循环使用
                sequenceCounter = (sequenceCounter + 1) % 10000;
                // The counter starts at 0, so the first id ends in "0001". After "9999" it wraps
                // to "0000", giving a 24-character id: 6 code characters, 14 timestamp digits and
                // 4 sequence digits.
                string sequence = sequenceCounter.ToString("D4");

                // 生成格式：医疗机构编码(6位) + 时间戳(14位) + 流水号(4位) = 24位
                return prefix + timestamp + sequence;
            }
        }

        /// <summary>
        /// 保存消息ID用于追踪
        /// </summary>
        private static void SaveMessageId(string msgId, string transactionCode)
        {
            // OperatorId is taken from the config default, not from the operator passed with the
            // transaction.
            var record = new TransactionRecord
            {
                MessageId = msgId,
                TransactionCode = transactionCode,
                TransactionTime = DateTime.Now,
                OperatorId = currentConfig?.DefaultOperator ?? ""
            };

            // Assigning by key means a repeated message id replaces the earlier record instead of
            // throwing.
            transactionRecords[msgId] = record;

            // 清理7天前的记录
            var expireTime = DateTime.Now.AddDays(-7);
            // Pruning runs on every save and scans the whole table. Records last at most seven
            // days, and only for the life of the process, because the table is static and in
            // memory.
            var expiredKeys = transactionRecords
                .Where(kv => kv.Value.TransactionTime < expireTime)
                .Select(kv => kv.Key)
                .ToList();

            foreach (var key in expiredKeys)
            {
                transactionRecords.Remove(key);
            }
        }

        /// <summary>
        /// 检查DLL文件是否存在
        /// </summary>
        private static JObject CheckDllExists()
        {
            // Every path returns a JObject with success set, which Initialize and HealthCheck read
            // with a direct bool cast.
            var result = new JObject();
            
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var dllPath = System.IO.Path.Combine(baseDir, "JSSiInterface.dll");
                
                // 首先检查程序目录
                if (System.IO.File.Exists(dllPath))
                {
                    // A library already in the program directory passes without copying, and its
                    // size and modification time are returned for diagnosis.
                    var fileInfo = new System.IO.FileInfo(dllPath);
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "JSSiInterface.dll文件检查通过";
                    result["device"] = "江苏工伤联网接口";
                    result["data"] = new JObject
                    {
                        ["dllPath"] = dllPath,
                        ["fileSize"] = fileInfo.Length,
                        ["lastModified"] = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["programDirectory"] = baseDir
                    };
                    
                    return result;
                }
                
                // 如果程序目录没有，检查常见的bin等多个目录
                string[] searchPaths = {
                    System.IO.Path.Combine(baseDir, "bin", "x86", "Release", "JSSiInterface.dll"),
                    System.IO.Path.Combine(baseDir, "bin", "Debug", "JSSiInterface.dll"),
                    System.IO.Path.Combine(baseDir, "bin", "Release", "JSSiInterface.dll"),
                    System.IO.Path.Combine(baseDir, "TorreRa", "bin", "x86", "Release", "JSSiInterface.dll"),
                    System.IO.Path.Combine(baseDir, "TorreRa", "bin", "Debug", "JSSiInterface.dll"),
                    System.IO.Path.Combine(baseDir, "..", "TorreRa", "bin", "x86", "Release", "JSSiInterface.dll")
                };
                
                // The candidate paths are tried in order and the first existing file wins; the
                // ".." entry reaches a sibling folder of the program directory.
                string foundPath = null;
                foreach (var path in searchPaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        foundPath = path;
                        break;
                    }
                }
                
                // The found file is copied over the program-directory path with overwrite allowed,
                // so Initialize finds it there. A copy failure, such as missing write permission,
                // lands in the catch as 8002.
                if (foundPath != null)
                {
                    // 将DLL复制到程序目录
                    System.IO.File.Copy(foundPath, dllPath, true);
                    var fileInfo = new System.IO.FileInfo(dllPath);
                    
                    result["success"] = true;
                    result["code"] = 200;
                    result["message"] = "JSSiInterface.dll文件已复制到位";
                    result["device"] = "江苏工伤联网接口";
                    result["data"] = new JObject
                    {
                        ["sourcePath"] = foundPath,
                        ["targetPath"] = dllPath,
                        ["fileSize"] = fileInfo.Length,
                        ["lastModified"] = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                }
                else
                {
                    // Code 8001 lists every searched path joined by "; " so the caller can see
                    // where the file was expected.
                    result["success"] = false;
                    result["code"] = 8001;
                    result["message"] = "找不到JSSiInterface.dll文件";
                    result["device"] = "江苏工伤联网接口";
                    result["data"] = new JObject
                    {
                        ["searchedPaths"] = string.Join("; ", searchPaths),
                        ["programDirectory"] = baseDir,
                        ["suggestion"] = "请确保JSSiInterface.dll文件在程序目录或bin/x86/Release目录中"
                    };
                }
            }
            catch (Exception ex)
            {
                // Code 8002 covers exceptions from the existence checks, the file info reads or
                // the copy.
                result["success"] = false;
                result["code"] = 8002;
                result["message"] = "DLL文件检查异常: " + ex.Message;
                result["device"] = "江苏工伤联网接口";
                result["exception"] = ex.GetType().Name;
            }
            
            return result;
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        private static void LogInfo(string message)
        {
            // Lines are appended to one file per local day, named workinjury_ plus yyyyMMdd,
            // shared by INFO and ERROR entries. Any failure, such as a log directory removed after
            // initialization, is swallowed so logging never changes a result.
            try
            {
                if (currentConfig != null)
                {
                    string logFile = System.IO.Path.Combine(
                        currentConfig.LogPath, 
                        $"workinjury_{DateTime.Now:yyyyMMdd}.log");
                    
                    string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [INFO] {message}{Environment.NewLine}";
                    System.IO.File.AppendAllText(logFile, logLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        private static void LogError(string message)
        {
            // Same file and swallowing rules as LogInfo, with an ERROR tag; nothing is written
            // while currentConfig is null.
            try
            {
                if (currentConfig != null)
                {
                    string logFile = System.IO.Path.Combine(
                        currentConfig.LogPath, 
                        $"workinjury_{DateTime.Now:yyyyMMdd}.log");
                    
                    string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [ERROR] {message}{Environment.NewLine}";
                    System.IO.File.AppendAllText(logFile, logLine);
                }
            }
            catch { }
        }

        #endregion

        #region 增强功能方法

        /// <summary>
        /// 批量上传处方明细 - 支持大批量处方分批上传
        /// </summary>
        /// <param name="prescriptions">处方明细数组</param>
        /// <param name="patientId">人员就诊标识</param>
        /// <param name="visitNo">就诊流水号</param>
        /// <returns>批量上传结果</returns>
        public static JObject BatchUploadPrescriptions(object[] prescriptions, string patientId = "", string visitNo = "")
        {
            var result = new JObject();
            var batchResults = new JArray();
            
            try
            {
                // A null or empty array returns 1006 before any initialization, sign-in or
                // message-id generation takes place.
                if (prescriptions == null || prescriptions.Length == 0)
                {
                    result["success"] = false;
                    result["code"] = 1006;
                    result["message"] = "处方明细不能为空";
                    return result;
                }

                // 每50条记录一批进行上传
                const int batchSize = 50;
                // The batch count rounds up: 120 prescriptions give 3 batches of 50, 50 and 20,
                // and exactly 50 give one batch.
                int totalBatches = (int)Math.Ceiling((double)prescriptions.Length / batchSize);
                int successCount = 0;
                int failureCount = 0;

                for (int i = 0; i < totalBatches; i++)
                {
                    // Skip and Take slice the array in order, so batch i holds items i*50 up to
                    // i*50+49, fewer in the last batch.
                    var currentBatch = prescriptions.Skip(i * batchSize).Take(batchSize).ToArray();
                    
                    // serial_no is the one-based batch number as a string, so the receiving side
                    // sees "1", "2", "3" for three batches.
                    var uploadParams = new
                    {
                        patient_id = patientId,
                        visit_no = visitNo,
                        serial_no = (i + 1).ToString(),
                        prescriptions = currentBatch
                    };

                    // The parameters are an anonymous object with no sign_no property, so each
                    // batch uses the stored sign-in, signing in first only when there is none.
                    var batchResult = ProcessWorkInjuryTransaction("UploadPrescription", uploadParams);
                    
                    // A failed batch does not stop the loop; later batches are still sent, and
                    // each outcome is only counted and recorded.
                    if ((bool)batchResult["success"])
                    {
                        successCount++;
                    }
                    else
                    {
                        failureCount++;
                    }

                    batchResults.Add(new JObject
                    {
                        ["batchNo"] = i + 1,
                        ["itemCount"] = currentBatch.Length,
                        ["success"] = batchResult["success"],
                        ["message"] = batchResult["message"],
                        ["code"] = batchResult["code"]
                    });
                }

                // The overall result succeeds only if every batch succeeded; otherwise the code is
                // 1007 and batchResults shows which batches failed.
                result["success"] = failureCount == 0;
                result["code"] = failureCount == 0 ? 200 : 1007;
                result["message"] = $"批量上传完成，成功{successCount}批，失败{failureCount}批";
                result["data"] = new JObject
                {
                    ["totalBatches"] = totalBatches,
                    ["totalItems"] = prescriptions.Length,
                    ["successCount"] = successCount,
                    ["failureCount"] = failureCount,
                    ["batchResults"] = batchResults
                };
            }
            catch (Exception ex)
            {
                // An exception partway through drops the per-batch results gathered so far; only
                // the message and exception type are returned.
                result["success"] = false;
                result["code"] = 1008;
                result["message"] = "批量上传异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 完整的工伤联网业务流程 - 自动化工伤就医流程
        /// </summary>
        /// <param name="patientInfo">患者信息</param>
        /// <param name="feeDetails">费用明细</param>
        /// <returns>完整流程结果</returns>
        public static JObject CompleteWorkInjuryProcess(object patientInfo = null, object[] feeDetails = null)
        {
            // processSteps collects a summary of each step, and every return path attaches it so
            // the caller can see where the flow stopped.
            var result = new JObject();
            var processSteps = new JArray();

            try
            {
                // 步骤1：读卡验证
                var readCardResult = ProcessWorkInjuryTransaction("ReadCard");
                // ReadCard is sent with no parameters, so its businessData serializes as an empty
                // object.
                processSteps.Add(new JObject
                {
                    ["step"] = 1,
                    ["name"] = "读卡",
                    ["success"] = readCardResult["success"],
                    ["message"] = readCardResult["message"],
                    ["data"] = readCardResult["data"]
                });

                // A read-card or registration failure ends the flow immediately; these early
                // returns carry success, message and processSteps but no code key.
                if (!(bool)readCardResult["success"])
                {
                    result["success"] = false;
                    result["message"] = "读卡失败，流程终止";
                    result["processSteps"] = processSteps;
                    return result;
                }

                // 步骤2：入院登记
                var registrationParams = patientInfo ?? new
                {
                    med_type = "1",
                    dept_code = "001",
                    dept_name = "内科",
                    ordr_doctor = "DOC001",
                    ordr_doctor_name = "张医生"
                };

                // When patientInfo is null, the fixed sample department and doctor values above
                // are sent as the registration parameters.
                var registrationResult = ProcessWorkInjuryTransaction("RegisterPatient", registrationParams);
                processSteps.Add(new JObject
                {
                    ["step"] = 2,
                    ["name"] = "登记",
                    ["success"] = registrationResult["success"],
                    ["message"] = registrationResult["message"],
                    ["data"] = registrationResult["data"]
                });

                if (!(bool)registrationResult["success"])
                {
                    result["success"] = false;
                    result["message"] = "登记失败，流程终止";
                    result["processSteps"] = processSteps;
                    return result;
                }

                // 步骤3：预结算（如果有费用明细）
                if (feeDetails != null && feeDetails.Length > 0)
                {
                    // visit_no is read from the top level of the registration reply; if absent, an
                    // empty string is sent to pre-settlement and settlement.
                    var visitNo = registrationResult["data"]?["visit_no"]?.ToString() ?? "";
                    var preSettleParams = new
                    {
                        visit_no = visitNo,
                        fee_details = feeDetails
                    };

                    var preSettleResult = ProcessWorkInjuryTransaction("PreSettle", preSettleParams);
                    processSteps.Add(new JObject
                    {
                        ["step"] = 3,
                        ["name"] = "预结算",
                        ["success"] = preSettleResult["success"],
                        ["message"] = preSettleResult["message"],
                        ["data"] = preSettleResult["data"]
                    });

                    // A failed pre-settlement skips settlement but does not end the flow; the
                    // failure is recorded only as step 3.
                    if ((bool)preSettleResult["success"])
                    {
                        // 步骤4：正式结算
                        var settleParams = new
                        {
                            visit_no = visitNo,
                            pre_settle_id = preSettleResult["data"]?["pre_settle_id"]?.ToString() ?? ""
                        };

                        // pre_settle_id comes from the top level of the pre-settlement reply. The
                        // settlement result is recorded as step 4 but not checked.
                        var settleResult = ProcessWorkInjuryTransaction("Settle", settleParams);
                        processSteps.Add(new JObject
                        {
                            ["step"] = 4,
                            ["name"] = "结算",
                            ["success"] = settleResult["success"],
                            ["message"] = settleResult["message"],
                            ["data"] = settleResult["data"]
                        });
                    }
                }

                // Success here means only that read card and registration succeeded; steps 3 and 4
                // report their outcome only in processSteps. With no fee details, the flow ends
                // after registration.
                result["success"] = true;
                result["code"] = 200;
                result["message"] = "工伤就医流程完成";
                result["processSteps"] = processSteps;
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1009;
                result["message"] = "工伤就医流程异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
                result["processSteps"] = processSteps;
            }

            return result;
        }

        /// <summary>
        /// 智能重试机制 - 针对网络异常等情况自动重试
        /// </summary>
        /// <param name="transactionName">交易名称</param>
        /// <param name="businessParams">业务参数</param>
        /// <param name="maxRetries">最大重试次数</param>
        /// <param name="baseDelayMs">基础延迟毫秒数</param>
        /// <returns>交易结果</returns>
        public static JObject SmartRetryTransaction(string transactionName, object businessParams = null, 
            int maxRetries = 3, int baseDelayMs = 1000)
        {
            var result = new JObject();
            var attempts = new JArray();

            // Every failure is retried, whatever its code. maxRetries counts all attempts
            // including the first, so a value of zero or less makes no attempt and goes straight
            // to the failure result.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                var transactionResult = ProcessWorkInjuryTransaction(transactionName, businessParams);
                
                attempts.Add(new JObject
                {
                    ["attempt"] = attempt,
                    ["success"] = transactionResult["success"],
                    ["message"] = transactionResult["message"],
                    ["code"] = transactionResult["code"],
                    ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                });

                if ((bool)transactionResult["success"])
                {
                    // On success the transaction's own result is returned, with retryInfo added to
                    // show how many attempts it took.
                    result = transactionResult;
                    result["retryInfo"] = new JObject
                    {
                        ["totalAttempts"] = attempt,
                        ["success"] = true,
                        ["retryAttempts"] = attempts
                    };
                    return result;
                }

                // 如果不是最后一次尝试，则等待后重试
                if (attempt < maxRetries)
                {
                    // The delay doubles each time: with baseDelayMs 1000 and maxRetries 3, the
                    // waits are 1000 ms after the first attempt and 2000 ms after the second, and
                    // none after the last. Thread.Sleep blocks the calling thread.
                    int delayMs = baseDelayMs * (int)Math.Pow(2, attempt - 1); // 指数退避
                    System.Threading.Thread.Sleep(delayMs);
                }
            }

            // 所有重试都失败了
            result["success"] = false;
            // After the last failure, the final attempt's own result is not returned; only the
            // per-attempt summaries in retryAttempts remain.
            result["code"] = 1010;
            result["message"] = $"交易{transactionName}经过{maxRetries}次重试后仍然失败";
            result["retryInfo"] = new JObject
            {
                ["totalAttempts"] = maxRetries,
                ["success"] = false,
                ["retryAttempts"] = attempts
            };

            return result;
        }

        /// <summary>
        /// 获取交易统计信息
        /// </summary>
        /// <returns>统计信息</returns>
        public static JObject GetTransactionStatistics()
        {
            var result = new JObject();

            try
            {
                // Min and Max are guarded by the count check because both throw on an empty
                // sequence. signedIn is derived from a non-empty currentSignNo, and configuration
                // is null before the first successful initialization.
                var stats = new JObject
                {
                    ["currentTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["systemStatus"] = new JObject
                    {
                        ["initialized"] = isInitialized,
                        ["signedIn"] = !string.IsNullOrEmpty(currentSignNo),
                        ["signInTime"] = signInTime == DateTime.MinValue ? null : signInTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["currentSignNo"] = currentSignNo,
                        ["signInOperator"] = signInOperator
                    },
                    ["transactionRecords"] = new JObject
                    {
                        ["totalCount"] = transactionRecords.Count,
                        ["oldestRecord"] = transactionRecords.Count > 0 ? transactionRecords.Values.Min(r => r.TransactionTime).ToString("yyyy-MM-dd HH:mm:ss") : null,
                        ["newestRecord"] = transactionRecords.Count > 0 ? transactionRecords.Values.Max(r => r.TransactionTime).ToString("yyyy-MM-dd HH:mm:ss") : null
                    },
                    ["configuration"] = currentConfig == null ? null : new JObject
                    {
                        ["fixmedinsCode"] = currentConfig.FixmedinsCode,
                        ["fixmedinsName"] = currentConfig.FixmedinsName,
                        ["interfaceVersion"] = currentConfig.InterfaceVersion,
                        ["logPath"] = currentConfig.LogPath
                    }
                };

                result["success"] = true;
                result["code"] = 200;
                result["message"] = "统计信息获取成功";
                result["data"] = stats;
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1011;
                result["message"] = "获取统计信息异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 系统健康检查
        /// </summary>
        /// <returns>健康检查结果</returns>
        public static JObject HealthCheck()
        {
            var result = new JObject();
            var checks = new JObject();

            try
            {
                // 检查DLL文件
                var dllCheck = CheckDllExists();
                // Running this check may itself copy the library into the program directory, as
                // CheckDllExists does when it finds it on a search path.
                checks["dllStatus"] = new JObject
                {
                    ["success"] = dllCheck["success"],
                    ["message"] = dllCheck["message"]
                };

                // 检查初始化状态
                checks["initStatus"] = new JObject
                {
                    ["initialized"] = isInitialized,
                    ["hasConfig"] = currentConfig != null
                };

                // 检查签到状态
                checks["signInStatus"] = new JObject
                {
                    ["signedIn"] = !string.IsNullOrEmpty(currentSignNo),
                    ["signNo"] = currentSignNo,
                    ["signInTime"] = signInTime == DateTime.MinValue ? null : signInTime.ToString("yyyy-MM-dd HH:mm:ss")
                };

                // 检查交易连接
                if (isInitialized)
                {
                    // The connection test is a real sign-in transaction. On success it replaces
                    // currentSignNo and signInTime, so a health check starts a new sign-in
                    // session.
                    var testResult = ProcessWorkInjuryTransaction("SignIn");
                    checks["connectionTest"] = new JObject
                    {
                        ["success"] = testResult["success"],
                        ["message"] = testResult["message"]
                    };
                }
                else
                {
                    checks["connectionTest"] = new JObject
                    {
                        ["success"] = false,
                        ["message"] = "系统未初始化，无法测试连接"
                    };
                }

                // 检查日志目录
                if (currentConfig != null)
                {
                    // pathExists is the only value here read from the disk; logStatus is left out
                    // entirely while currentConfig is null.
                    checks["logStatus"] = new JObject
                    {
                        ["pathExists"] = System.IO.Directory.Exists(currentConfig.LogPath),
                        ["logPath"] = currentConfig.LogPath,
                        ["writable"] = true
                    };
                }

                // 整体健康状态
                bool overallHealth = (bool)checks["dllStatus"]["success"] && 
                                   (bool)checks["initStatus"]["initialized"];

                // Overall health looks only at the library check and the initialized flag, not at
                // the connection test. success is true even when the system is reported as having
                // problems.
                result["success"] = true;
                result["code"] = 200;
                result["message"] = overallHealth ? "系统健康状态良好" : "系统存在问题";
                result["data"] = new JObject
                {
                    ["overallHealth"] = overallHealth,
                    ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["checks"] = checks
                };
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1012;
                result["message"] = "健康检查异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 获取当前签到状态 - 供外部程序查询签到信息
        /// </summary>
        /// <returns>签到状态结果</returns>
        public static JObject GetSignInStatus()
        {
            // sessionDuration is whole minutes since sign-in, truncated, so 90.7 minutes gives
            // "90分钟". It is null while signInTime is MinValue.
            var result = new JObject();

            try
            {
                result["success"] = true;
                result["code"] = 200;
                result["message"] = "签到状态获取成功";
                result["data"] = new JObject
                {
                    ["signedIn"] = !string.IsNullOrEmpty(currentSignNo),
                    ["signNo"] = currentSignNo,
                    ["signInTime"] = signInTime == DateTime.MinValue ? null : signInTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["signInOperator"] = signInOperator,
                    ["sessionDuration"] = signInTime == DateTime.MinValue ? null : ((int)(DateTime.Now - signInTime).TotalMinutes).ToString() + "分钟"
                };
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1013;
                result["message"] = "获取签到状态异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        /// <summary>
        /// 冲正交易 - 对原交易进行冲正处理
        /// </summary>
        /// <param name="originalMessageId">原交易消息ID</param>
        /// <returns>冲正结果</returns>
        public static JObject ReverseTransactionByRecord(string originalMessageId)
        {
            var result = new JObject();

            try
            {
                // Only ids built in this process within the last seven days can be found. A null
                // id makes ContainsKey throw, which is reported as 1015.
                if (!transactionRecords.ContainsKey(originalMessageId))
                {
                    result["success"] = false;
                    result["code"] = 1014;
                    result["message"] = $"找不到原交易记录: {originalMessageId}";
                    return result;
                }

                var originalRecord = transactionRecords[originalMessageId];
                var reverseParams = new
                {
                    fixmedins_setl_id = originalMessageId,
                    orig_infno = originalRecord.TransactionCode,
                    orig_trans_time = originalRecord.TransactionTime.ToString("yyyyMMddHHmmss"),
                    reverse_reason = "系统冲正"
                };

                // The reversal goes through the normal transaction path as code 2209, so it gets
                // and records its own new message id, and its result is returned as-is.
                result = ProcessWorkInjuryTransaction("ReverseTransaction", reverseParams);

                if ((bool)result["success"])
                {
                    LogInfo($"冲正交易成功，原交易ID: {originalMessageId}");
                }
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["code"] = 1015;
                result["message"] = "冲正交易异常: " + ex.Message;
                result["exception"] = ex.GetType().Name;
            }

            return result;
        }

        #endregion

        #region 静态字段

        /// <summary>
        /// Set true only by a successful Initialize and never reset here;
        /// ProcessWorkInjuryTransaction initializes on demand while it is false.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// Null until the first successful Initialize. BuildTransactionInput reads it without a
        /// null check, and both log methods write nothing while it is null.
        /// </summary>
        private static WorkInjuryConfig currentConfig = null;
        /// <summary>
        /// An empty value means no active sign-in. A successful 9001 sets it from the reply, a
        /// successful 9002 clears it, and any business transaction finding it empty signs in first.
        /// </summary>
        private static string currentSignNo = "";
        
        // 签到相关状态信息
        private static DateTime signInTime = DateTime.MinValue;
        /// <summary>
        /// Holds the config's default operator from the last successful sign-in, and is cleared on
        /// sign-out.
        /// </summary>
        private static string signInOperator = "";
        
        // 交易记录，用于冲正等功能
        private static readonly Dictionary<string, TransactionRecord> transactionRecords = new Dictionary<string, TransactionRecord>();

        // 序列号管理
        private static int sequenceCounter = 0;
        /// <summary>
        /// Guards only sequenceCounter inside GenerateMessageId; the record table and sign-in
        /// fields are read and written without it.
        /// </summary>
        private static readonly object sequenceLock = new object();

        // 交易码映射表
        private static readonly Dictionary<string, string> TransactionMapping = new Dictionary<string, string>
        {
            // 系统管理类
            {"SignIn", "9001"}, {"SignOut", "9002"},
            
            // 就诊管理类
            {"ReadCard", "1101"}, {"RegisterPatient", "2201"}, {"CancelRegister", "2202"}, 
            {"ModifyRegister", "2203"}, {"UploadPrescription", "2204"}, {"CancelPrescription", "2205"}, 
            {"PreSettle", "2206"}, {"Settle", "2207"}, {"CancelSettle", "2208"},
            {"ReverseTransaction", "2209"},
            
            // 线上体检类
            {"QueryExamSchedule", "8101"}, {"UpdateExamSchedule", "8102"}, 
            {"QueryExamReservation", "8103"}, {"ExamRegister", "8104"}, 
            {"UploadExamDetail", "8105"}, {"QueryExamSettle", "8106"}, 
            {"QueryExamDetail", "8107"}, {"ConfirmExamResult", "8108"}, 
            {"QuerySupplementCard", "8109"},
            
            // 转诊管理类
            {"UploadReferral", "2301"}, {"QueryReferral", "2302"}, {"CancelReferral", "2303"},
            
            // 对账管理类
            {"TotalAccount", "1320"}, {"DetailAccount", "1321"},
            
            // 批次管理类
            {"BatchDownload", "1301"},
            
            // 信息查询类
            {"QueryFeeDetail", "9103"}, {"QueryPrescriptionDetail", "9104"}, {"QueryRecentVisit", "9105"}
        };

        // 交易记录私有类
        private class TransactionRecord
        {
            /// <summary>
            /// One entry per generated message id, written by SaveMessageId and kept up to seven
            /// days; ReverseTransactionByRecord reads TransactionCode and TransactionTime from it.
            /// </summary>
            public string MessageId { get; set; }
            public string TransactionCode { get; set; }
            public DateTime TransactionTime { get; set; }
            public string OperatorId { get; set; }
        }

        #endregion

        #region 配置类

        /// <summary>
        /// 工伤联网配置
        /// </summary>
        public class WorkInjuryConfig
        {
            /// <summary>
            /// 医疗机构编码（fixmedins_code）
            /// </summary>
            public string FixmedinsCode { get; set; } = "XX000000";

            /// <summary>
            /// 医疗机构名称（fixmedins_name）
            /// </summary>
            public string FixmedinsName { get; set; } = "示例医院";

            /// <summary>
            /// 接收系统代码（recer_sys_code）
            /// </summary>
            public string ReceiverSysCode { get; set; } = "JSYTH";

            /// <summary>
            /// 接口版本（infver）
            /// </summary>
            public string InterfaceVersion { get; set; } = "V2.1";

            /// <summary>
            /// 经办人类型（opter_type）
            /// </summary>
            public string OperatorType { get; set; } = "1";

            /// <summary>
            /// 默认经办人ID（opter）
            /// </summary>
            public string DefaultOperator { get; set; } = "001";

            /// <summary>
            /// 默认经办人姓名（opter_name）
            /// </summary>
            public string DefaultOperatorName { get; set; } = "系统管理员";

            /// <summary>
            /// 日志路径
            /// </summary>
            public string LogPath { get; set; } = "logs/workinjury/";
        }

        #endregion

        #region 业务参数类

        /// <summary>
        /// 工伤联网交易请求参数
        /// </summary>
        public class WorkInjuryTransactionRequest
        {
            /// <summary>
            /// 交易码
            /// </summary>
            public string TransactionCode { get; set; }

            /// <summary>
            /// 业务数据（具体的交易参数）
            /// </summary>
            public object BusinessParams { get; set; }

            /// <summary>
            /// 身份识别方式
            /// </summary>
            public string IdentifyMode { get; set; } = "1";

            /// <summary>
            /// 二维码信息
            /// </summary>
            public string QrCodeInfo { get; set; } = "";

            /// <summary>
            /// 当前操作人ID
            /// </summary>
            public string OperatorId { get; set; } = "";

            /// <summary>
            /// 当前操作人姓名
            /// </summary>
            public string OperatorName { get; set; } = "";
        }

        #endregion
    }
}
