/*
 * Exposes the ID card reader over HTTP routes under readcard/huashi, and every device action
 * forwards to a static method of HuaShiIdCardBusiness. The controller holds no state of its own,
 * so any open connection lives in that business class and is shared by all requests. The JObject
 * each call returns is judged by its "code" field: 200 becomes an Ok response with the object as
 * JSON, and any other value becomes a 400 whose error message is the object's serialized text.
 * Exceptions become a code 1001 object in the same 400 form. The help and health routes return
 * fixed content and never touch the device.
 */
using System;
using System.Web.Http;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    /// <summary>
    /// 华视电子读卡器API控制器
    /// 独立控制器，专门处理华视读卡器，不影响现有SSCard.dll和NationECCode.dll业务
    /// </summary>
    public class HuaShiController : ApiController
    {
        /// <summary>
        /// 初始化华视读卡器
        /// </summary>
        /// <param name="request">包含端口号参数</param>
        /// <returns>初始化结果</returns>
        [HttpPost]
        [Route("readcard/huashi/init")]
        public IHttpActionResult InitHuaShiReader([FromBody] dynamic request)
        {
            // Anything thrown here, including a bad port cast or a result with no "code", is
            // turned into the 1001 error below instead of an unhandled 500.
            try
            {
                // Per the help text, 1-16 address serial ports and 1001-1016 address USB ports, so
                // 1001 is the first USB port and 1003 would be the third.
                int port = 1001; // 默认USB端口1
                // The body is bound as dynamic, so a JSON body arrives as a JObject and a missing
                // "port" property reads as null rather than throwing.
                if (request != null && request.port != null)
                {
                    // Casting the JToken to int throws for a value that cannot convert, and the
                    // catch block then answers with code 1001.
                    port = (int)(request.port);
                }

                var result = HuaShiIdCardBusiness.Initialize(port);
                
                // A missing "code" makes this cast throw, which also ends in the catch block, so a
                // malformed result never reaches Ok.
                if ((int)result["code"] == 200)
                    return Ok(result);
                else
                    return BadRequest(result.ToString());
            }
            catch (Exception ex)
            {
                // Code 1001 here is this controller's own failure marker and is unrelated to port
                // 1001.
                var errorResult = new JObject()
                {
                    ["code"] = 1001,
                    ["message"] = "华视读卡器初始化异常: " + ex.Message,
                    ["device"] = "华视电子身份证读卡器"
                };
                // BadRequest(string) sends the JSON text as an error message string, so clients
                // must parse it again to read "code" and "message".
                return BadRequest(errorResult.ToString());
            }
        }

        /// <summary>
        /// 读取身份证信息（单次读卡）
        /// 使用说明：
        /// 1. 调用此接口后，需要将身份证放置到读卡器上
        /// 2. 读卡完成后会自动返回身份证信息
        /// 3. 如果需要连续读卡，可以在前端循环调用此接口
        /// </summary>
        /// <param name="request">读卡请求参数</param>
        /// <returns>身份证信息</returns>
        [HttpPost]
        [Route("readcard/huashi/readcard")]
        public IHttpActionResult ReadIdCard([FromBody] dynamic request)
        {
            try
            {
                // An empty path is passed through as is, and the business method decides what that
                // means for the photo.
                string savePath = "";
                // False keeps the reader open after the read, which suits callers that read
                // repeatedly without reconnecting.
                bool autoClose = false;
                
                if (request != null)
                {
                    if (request.savePath != null)
                        savePath = (string)(request.savePath);
                    // A non-boolean autoClose value makes this cast throw and is reported as a
                    // 1001 error.
                    if (request.autoClose != null)
                        autoClose = (bool)(request.autoClose);
                }

                // The call blocks this request until the business method returns, so card
                // placement timing is handled inside it.
                var result = HuaShiIdCardBusiness.ReadIdCard(savePath, autoClose);
                
                // Only code 200 counts as success, and every other code from the reader layer maps
                // to a 400.
                if ((int)result["code"] == 200)
                    return Ok(result);
                else
                    return BadRequest(result.ToString());
            }
            catch (Exception ex)
            {
                var errorResult = new JObject()
                {
                    ["code"] = 1001,
                    ["message"] = "华视读卡器读卡异常: " + ex.Message,
                    ["device"] = "华视电子身份证读卡器"
                };
                return BadRequest(errorResult.ToString());
            }
        }

        /// <summary>
        /// 启动连续读卡模式
        /// 连续读卡模式说明：
        /// - 开启后可以持续读取身份证，不需要重新放置卡片
        /// - 避免频繁拿起放下卡片，同一张卡可连续插拔读座
        /// - 建议卡认证循环间隔大于300ms
        /// - 卡放置查询间隔建议大于600ms
        /// </summary>
        /// <param name="request">连续读卡请求参数</param>
        /// <returns>连续读卡启动结果</returns>
        [HttpPost]
        [Route("readcard/huashi/readcard/continuous")]
        public IHttpActionResult ReadIdCardContinuous([FromBody] dynamic request)
        {
            // Parameter handling matches ReadIdCard, and only the business method called differs.
            try
            {
                string savePath = "";
                bool autoClose = false;
                
                if (request != null)
                {
                    if (request.savePath != null)
                        savePath = (string)(request.savePath);
                    if (request.autoClose != null)
                        autoClose = (bool)(request.autoClose);
                }

                var result = HuaShiIdCardBusiness.ReadIdCardContinuous(savePath, autoClose);
                
                if ((int)result["code"] == 200)
                    return Ok(result);
                else
                    return BadRequest(result.ToString());
            }
            catch (Exception ex)
            {
                var errorResult = new JObject()
                {
                    ["code"] = 1001,
                    ["message"] = "华视连续读卡异常: " + ex.Message,
                    ["device"] = "华视电子身份证读卡器"
                };
                return BadRequest(errorResult.ToString());
            }
        }

        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <returns>设备状态信息</returns>
        [HttpGet]
        [Route("readcard/huashi/status")]
        public IHttpActionResult GetDeviceStatus()
        {
            try
            {
                // No request data is needed, and any reconnect or auto-initialisation happens
                // inside the business class.
                var result = HuaShiIdCardBusiness.GetDeviceStatus();
                
                if ((int)result["code"] == 200)
                    return Ok(result);
                else
                    return BadRequest(result.ToString());
            }
            catch (Exception ex)
            {
                var errorResult = new JObject()
                {
                    ["code"] = 1001,
                    ["message"] = "获取华视设备状态异常: " + ex.Message,
                    ["device"] = "华视电子身份证读卡器"
                };
                return BadRequest(errorResult.ToString());
            }
        }

        /// <summary>
        /// 关闭读卡器
        /// </summary>
        /// <returns>关闭结果</returns>
        [HttpPost]
        [Route("readcard/huashi/close")]
        public IHttpActionResult CloseReader()
        {
            try
            {
                // Unlike the other routes, the result's code is never checked, so a failed close
                // still returns 200 with that result.
                var result = HuaShiIdCardBusiness.Close();
                return Ok(result);
            }
            catch (Exception ex)
            {
                var errorResult = new JObject()
                {
                    ["code"] = 1001,
                    ["message"] = "关闭华视读卡器异常: " + ex.Message,
                    ["device"] = "华视电子身份证读卡器"
                };
                return BadRequest(errorResult.ToString());
            }
        }

        /// <summary>
        /// 获取API帮助信息
        /// </summary>
        /// <returns>API使用说明</returns>
        [HttpGet]
        [Route("readcard/huashi/help")]
        public IHttpActionResult GetApiHelp()
        {
            // The help document is static, so any route, parameter or default changed in this
            // controller must be updated here by hand.
            var help = new JObject()
            {
                ["device"] = "华视电子身份证读卡器",
                ["version"] = "V3.3.0.7",
                ["manufacturer"] = "深圳华视电子读写设备有限公司",
                ["apis"] = new JArray()
                {
                    new JObject()
                    {
                        // The init example shows a JSON body carrying only "port", and omitting
                        // "port" falls back to the same 1001 default.
                        ["method"] = "POST",
                        ["url"] = "/readcard/huashi/init",
                        ["description"] = "初始化华视读卡器",
                        ["parameters"] = new JObject()
                        {
                            ["port"] = "端口号：1-16为串口COM1-COM16，1001-1016为USB口1-16"
                        },
                        ["example"] = new JObject()
                        {
                            ["port"] = 1001
                        }
                    },
                    new JObject()
                    {
                        ["method"] = "POST",
                        ["url"] = "/readcard/huashi/readcard",
                        ["description"] = "读取身份证信息",
                        ["parameters"] = new JObject()
                        {
                            ["savePath"] = "照片保存路径（可选）",
                            ["autoClose"] = "读卡后是否自动关闭连接（可选，默认false，URL调用建议true）"
                        },
                        ["example"] = new JObject()
                        {
                            ["savePath"] = "C:/photos",
                            ["autoClose"] = true
                        }
                    },
                    new JObject()
                    {
                        ["method"] = "POST",
                        ["url"] = "/readcard/huashi/readcard/continuous",
                        ["description"] = "连续读卡模式（不需要重新放置卡片）",
                        ["parameters"] = new JObject()
                        {
                            ["savePath"] = "照片保存路径（可选）",
                            ["autoClose"] = "读卡后是否自动关闭连接（可选，默认false，URL调用建议true）"
                        }
                    },
                    new JObject()
                    {
                        ["method"] = "GET",
                        ["url"] = "/readcard/huashi/status",
                        ["description"] = "获取设备状态"
                    },
                    new JObject()
                    {
                        ["method"] = "POST",
                        ["url"] = "/readcard/huashi/close",
                        ["description"] = "关闭读卡器连接"
                    }
                },
                ["supportedCards"] = new JArray()
                {
                    "居民身份证",
                    "外国人永久居留证", 
                    "港澳台居民居住证",
                    "新版外国人居留证"
                },
                ["returnFields"] = new JObject()
                {
                    ["name"] = "姓名",
                    ["sex"] = "性别",
                    ["nation"] = "民族",
                    ["birthday"] = "出生日期",
                    ["idCode"] = "身份证号",
                    ["address"] = "地址",
                    ["department"] = "签发机关",
                    ["startDate"] = "有效开始日期",
                    ["endDate"] = "有效截止日期",
                    ["sexCode"] = "性别代码",
                    ["nationCode"] = "民族代码",
                    ["certType"] = "证件类别"
                },
                ["notes"] = new JArray()
                {
                    "华视读卡器独立于医保业务，不影响SSCard.dll和NationECCode.dll的使用",
                    "支持自动初始化：首次调用readcard/continuous/status时会自动初始化设备",
                    "支持异常自愈：设备异常时会自动重置，下次调用时重新初始化",
                    "手动初始化：可选择手动调用init接口指定特定端口",
                    "需要部署termb.dll、sdtapi.dll、WltRs.dll、SysInfo.dll四个DLL文件",
                    "卡认证循环间隔建议大于300ms",
                    "查询卡片放置状态间隔建议大于600ms",
                    "连续读卡模式可避免频繁拿起放下卡片",
                    "现在使用起来和SSCard.dll一样简单：直接调用readcard即可"
                }
            };

            // This route does no device I/O and cannot fail except on serialization, which is why
            // it has no try block.
            return Ok(help);
        }

        /// <summary>
        /// 简化的健康检查接口
        /// </summary>
        /// <returns>系统状态</returns>
        [HttpGet]
        [Route("readcard/huashi/health")]
        public IHttpActionResult HealthCheck()
        {
            // The timestamp uses local server time in a fixed 24-hour format, and the status text
            // is constant rather than checked against the reader.
            var result = new JObject()
            {
                ["service"] = "华视电子读卡器API",
                ["status"] = "运行中",
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["version"] = "1.0.0"
            };
            
            return Ok(result);
        }

        /// <summary>
        /// 简化的URL直接调用接口（解决URL调用阻塞问题）
        /// 使用方式：直接在浏览器输入URL或使用GET请求
        /// 示例：/readcard/huashi/simple?action=readcard
        /// </summary>
        /// <param name="action">操作类型：init, readcard, close, status, continuous</param>
        /// <param name="port">端口号（仅init操作需要）</param>
        /// <returns>操作结果</returns>
        [HttpGet]
        [Route("readcard/huashi/simple")]
        public IHttpActionResult SimpleCall(string action = "readcard", int port = 1001)
        {
            try
            {
                JObject result;
                
                // A null action takes the null-conditional path into the default case, and
                // lowercasing lets "INIT" or "ReadCard" match as well.
                switch (action?.ToLower())
                {
                    case "init":
                        // Only this case uses the port parameter, which defaults to 1001 when the
                        // query string omits it.
                        result = HuaShiIdCardBusiness.Initialize(port);
                        break;
                    case "readcard":
                        // Reads from a plain GET always close the connection afterwards and pass
                        // an empty save path, because a query string carries no body options.
                        result = HuaShiIdCardBusiness.ReadIdCard("", true);
                        break;
                    case "continuous":
                        // Continuous mode here is also forced to close after reading, which
                        // differs from the POST route's default of false.
                        result = HuaShiIdCardBusiness.ReadIdCardContinuous("", true);
                        break;
                    case "status":
                        result = HuaShiIdCardBusiness.GetDeviceStatus();
                        break;
                    case "close":
                        result = HuaShiIdCardBusiness.Close();
                        break;
                    // An unknown action gets code 1001 and so falls into the BadRequest branch
                    // below. A null action shows as an empty name in the message.
                    default:
                        result = new JObject()
                        {
                            ["code"] = 1001,
                            ["message"] = "不支持的操作：" + action + "，支持的操作：init、readcard、continuous、status、close",
                            ["device"] = "华视电子身份证读卡器"
                        };
                        break;
                }
                
                // The same 200 check is applied to every case, including close, so a failed close
                // here returns 400 even though the POST close route would return 200.
                if ((int)result["code"] == 200)
                    return Ok(result);
                else
                    return BadRequest(result.ToString());
            }
            catch (Exception ex)
            {
                // Exceptions from any of the switch cases end up here with one generic message, so
                // which action failed must be read from the request.
                var errorResult = new JObject()
                {
                    ["code"] = 1001,
                    ["message"] = "华视读卡器操作异常: " + ex.Message,
                    ["device"] = "华视电子身份证读卡器"
                };
                return BadRequest(errorResult.ToString());
            }
        }
    }
}
