/*
 * Wraps the native Termb.dll card-reader API in static methods that each return a JObject with an
 * integer "code" field: 200 for success, 1001 for failure, plus a message and data. Initialize
 * opens a port and records it in the shared static fields initialized and currentPort. ReadIdCard,
 * ReadIdCardContinuous and GetDeviceStatus reopen that stored port themselves whenever the flag is
 * false, and Close and the exception handlers clear the flag again. A read runs card
 * authentication and then CVR_Read_FPContent, and only after that returns 1 are the field getters
 * called; they take no card argument. Photos are fetched first as binary JPG or BMP data converted
 * to Base64, then through the library's own Base64 getters, and they can also be written as image
 * files to a folder.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    /// <summary>
    /// 华视身份证读卡器业务逻辑类
    /// 支持华视Termb.dll动态库的身份证读取功能
    /// </summary>
    class HuaShiIdCardBusiness
    {
        #region DLL函数声明

        /// <summary>
        /// Each import below returns an int status, and every caller in this class treats 1 as
        /// success and any other value as failure; if Termb.dll cannot be loaded, the first call
        /// throws and the calling method's catch block turns that into a code 1001 result.
        /// </summary>
        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_InitComm(int Port);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_Authenticate();

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_AuthenticateForNoJudge();

        /// <summary>
        /// Called only from the photo retry in ReadIdCard, always with the argument 1.
        /// </summary>
        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_Read_Content(int active);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_Read_FPContent();

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_CloseComm();

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_GetStatus();

        /// <summary>
        /// The text getters fill a caller-allocated StringBuilder, with its capacity passed in
        /// strLen by reference; GetStringData ignores the length written back and trims the text
        /// instead.
        /// </summary>
        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPeopleName(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPeopleSex(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPeopleNation(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPeopleBirthday(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPeopleIDCode(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPeopleAddress(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetDepartment(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetStartDate(StringBuilder strTmp, ref int strLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetEndDate(StringBuilder strTmp, ref int strLen);

        /// <summary>
        /// The byte getters write into a caller-allocated array and report the written length
        /// through pLen; callers copy or decode only the first pLen bytes.
        /// </summary>
        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetBMPData(byte[] pData, ref int pLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetJpgData(byte[] jpgData, ref int pLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetSexCode(byte[] sexData, ref int pLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetNationCode(byte[] nationData, ref int pLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetCertType(byte[] certData, ref int pLen);

        /// <summary>
        /// This import has no length argument, so the 256-character StringBuilder that
        /// GetDeviceStatus allocates is the only size the library gets.
        /// </summary>
        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CVR_GetSAMID(StringBuilder SAMID);

        /// <summary>
        /// The Base64 getters hand back Base64 text as bytes, which GetIdCardPhotoBase64 decodes
        /// with Encoding.Default.
        /// </summary>
        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int Getbase64BMPData(byte[] pData, ref int pLen);

        [DllImport("Termb.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int Getbase64JpgData(byte[] pData, ref int pLen);

        #endregion

        #region 设备初始化和连接管理

        /// <summary>
        /// 初始化华视读卡器
        /// </summary>
        /// <param name="port">端口号，1001为USB端口1，1002为USB端口2，1-16为COM1-COM16</param>
        /// <returns>初始化结果</returns>
        public static JObject Initialize(int port = 1001)
        {
            JObject result = new JObject();
            try
            {
                // The port is stored before the native call, so even a failed attempt changes the
                // port that later automatic re-initialisation uses.
                currentPort = port; // 保存当前端口号

                // CVR_InitComm returns 1 on success; any other value is turned into text by
                // GetInitErrorMessage, e.g. 2 becomes the port-open failure text, and the raw
                // value is returned in errorCode.
                int ret = CVR_InitComm(port);
                if (ret == 1)
                {
                    initialized = true;
                    result.Add("code", 200);
                    result.Add("message", "华视读卡器初始化成功，端口: " + GetPortDescription(port));
                    result.Add("port", port);
                    result.Add("device", "华视电子身份证读卡器");
                }
                else
                {
                    initialized = false;
                    result.Add("code", 1001);
                    result.Add("message", GetInitErrorMessage(ret));
                    result.Add("errorCode", ret);
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as the library failing to load, leaves the flag false so
                // the next read tries again; this branch adds no errorCode.
                initialized = false;
                result.Add("code", 1001);
                result.Add("message", "初始化异常: " + ex.Message);
            }

            return result;
        }

        #endregion

        #region 身份证读取功能

        /// <summary>
        /// 读取身份证信息（带自动关闭选项）
        /// </summary>
        /// <param name="savePath">照片保存路径（可选）</param>
        /// <param name="autoClose">读卡完成后是否自动关闭连接（可选，默认false）</param>
        /// <returns>身份证信息</returns>
        public static JObject ReadIdCard(string savePath = "", bool autoClose = false)
        {
            if (!initialized)
            {
                // A read on an uninitialized reader reopens the port last given to Initialize
                // (USB port 1, 1001, before any), also after Close or an exception cleared the flag.
                JObject initResult = Initialize(currentPort); // 使用上次的端口，默认USB端口1
                // Initialize adds an integer code in all three of its branches, so this cast
                // always finds the key; a failed init object is passed back to the caller
                // unchanged.
                if ((int)initResult["code"] != 200)
                {
                    return initResult;
                }
            }

            JObject result = new JObject();
            try
            {
                // 检查设备状态
                int status = CVR_GetStatus();
                // The device status must be 1 before any card access; on failure the initialized
                // flag is left set, so the next call skips re-initialisation.
                if (status != 1)
                {
                    result.Add("code", 1001);
                    result.Add("message", "读卡器设备状态异常");
                    return result;
                }

                // 寻卡认证
                int authRet = CVR_Authenticate();
                // Authentication must pass before reading; a value such as 2 is reported through
                // GetAuthErrorMessage as a card-search failure, with the raw value in errorCode.
                if (authRet != 1)
                {
                    result.Add("code", 1001);
                    result.Add("message", GetAuthErrorMessage(authRet));
                    result.Add("errorCode", authRet);
                    return result;
                }

                // 读取身份证
                int readRet = CVR_Read_FPContent();
                // CVR_Read_FPContent must return 1 before GetIdCardInformation runs, because the
                // field getters it calls take no card argument.
                if (readRet != 1)
                {
                    result.Add("code", 1001);
                    result.Add("message", GetReadErrorMessage(readRet));
                    result.Add("errorCode", readRet);
                    return result;
                }

                // 获取身份证信息
                JObject idCardInfo = GetIdCardInformation();

                // 如果没有照片数据，尝试使用CVR_Read_Content重新读取
                if (idCardInfo["photoBase64"] == null || string.IsNullOrEmpty(idCardInfo["photoBase64"].ToString()))
                {
                    // When the first pass produced no photo, the card is read again with
                    // CVR_Read_Content(1) and only the photo fields are replaced; the text and
                    // code fields from the first read stay as they were.
                    Console.WriteLine("使用CVR_Read_Content重新读取以获取照片数据...");

                    // 重新读取以获取照片
                    if (CVR_Read_Content(1) == 1)
                    {
                        Console.WriteLine("CVR_Read_Content读取成功，重新获取照片数据");

                        // 重新获取照片数据
                        string photoBase64 = GetIdCardPhotoBase64();
                        // A result of 50 characters or fewer is not accepted, so hasPhoto stays
                        // false and photoBase64 stays empty from the first pass.
                        if (!string.IsNullOrEmpty(photoBase64) && photoBase64.Length > 50)
                        {
                            // The indexer is used instead of Add because photoBase64 and hasPhoto
                            // already exist from the first pass; the indexer overwrites them and
                            // creates photoFormat and photoSize, which that pass did not add.
                            idCardInfo["photoBase64"] = photoBase64;
                            idCardInfo["hasPhoto"] = true;

                            // 检测照片格式
                            if (photoBase64.StartsWith("/9j/"))
                            {
                                // The prefix checks are the same as in GetIdCardInformation: the
                                // leading Base64 characters are matched to a format name, with
                                // UNKNOWN for anything else.
                                idCardInfo["photoFormat"] = "JPEG";
                            }
                            else if (photoBase64.StartsWith("iVBORw0KGgo"))
                            {
                                idCardInfo["photoFormat"] = "PNG";
                            }
                            else if (photoBase64.StartsWith("Qk") || photoBase64.StartsWith("BM"))
                            {
                                idCardInfo["photoFormat"] = "BMP";
                            }
                            else
                            {
                                idCardInfo["photoFormat"] = "UNKNOWN";
                            }

                            // photoSize is the Base64 text length, not the image byte count; e.g.
                            // a 3000-byte image gives 4000 characters.
                            idCardInfo["photoSize"] = photoBase64.Length;
                        }
                    }
                }

                // 保存照片（如果指定了路径）
                if (!string.IsNullOrEmpty(savePath))
                {
                    // SaveIdCardPhoto fetches the images from the library again instead of using
                    // photoBase64, and it catches all of its own exceptions, so a bad path does
                    // not turn a successful read into an error.
                    SaveIdCardPhoto(savePath);
                }

                result.Add("code", 200);
                result.Add("type", "huashi_idcard"); // 设备类型标识
                result.Add("message", "华视读卡器读取身份证成功");
                result.Add("data", idCardInfo);
                result.Add("device", "华视电子身份证读卡器");

                // 如果启用自动关闭，在返回结果前关闭连接
                if (autoClose)
                {
                    // Close clears the initialized flag, so the next read reopens the same port.
                    Close();
                    // The result object returned by Close is discarded; only these two fixed
                    // fields tell the caller that the connection was closed.
                    result.Add("autoClose", true);
                    result.Add("closeMessage", "读卡完成后已自动关闭连接");
                }
            }
            catch (Exception ex)
            {
                // 读取异常时重置状态，确保下次能重新初始化
                initialized = false;
                result.Add("code", 1001);
                result.Add("message", "读取身份证异常: " + ex.Message + "（设备将在下次使用时自动重新初始化）");
            }

            return result;
        }

        /// <summary>
        /// 连续读卡模式（不进行身份卡认证判断）
        /// </summary>
        /// <param name="savePath">照片保存路径（可选）</param>
        /// <param name="autoClose">读卡完成后是否自动关闭连接（可选，默认false）</param>
        /// <returns>身份证信息</returns>
        public static JObject ReadIdCardContinuous(string savePath = "", bool autoClose = false)
        {
            // Same lazy re-initialisation on the stored port as in ReadIdCard.
            if (!initialized)
            {
                JObject initResult = Initialize(currentPort); // 使用上次的端口，默认USB端口1
                if ((int)initResult["code"] != 200)
                {
                    return initResult;
                }
            }

            JObject result = new JObject();
            try
            {
                // 连续读卡认证（不进行身份卡判断）
                int authRet = CVR_AuthenticateForNoJudge();
                // Unlike ReadIdCard, this method does no CVR_GetStatus check first, and an
                // authentication failure gets neither a code-specific message nor errorCode.
                if (authRet != 1)
                {
                    result.Add("code", 1001);
                    result.Add("message", "连续读卡认证失败");
                    return result;
                }

                // 读取身份证
                int readRet = CVR_Read_FPContent();
                // A read failure is turned into text by GetReadErrorMessage, but errorCode is not
                // added here.
                if (readRet != 1)
                {
                    result.Add("code", 1001);
                    result.Add("message", GetReadErrorMessage(readRet));
                    return result;
                }

                // 获取身份证信息
                JObject idCardInfo = GetIdCardInformation();

                // 保存照片（如果指定了路径）
                if (!string.IsNullOrEmpty(savePath))
                {
                    // No CVR_Read_Content photo retry happens in this mode, so a read without a
                    // photo returns hasPhoto false.
                    SaveIdCardPhoto(savePath);
                }

                result.Add("code", 200);
                // This type value differs from the one ReadIdCard sets, so callers can tell which
                // mode produced the data.
                result.Add("type", "huashi_idcard_continuous"); // 连续读卡模式设备类型
                result.Add("message", "华视读卡器连续读取身份证成功");
                result.Add("data", idCardInfo);
                result.Add("device", "华视电子身份证读卡器");

                // 如果启用自动关闭，在返回结果前关闭连接
                if (autoClose)
                {
                    // As in ReadIdCard, the result of Close is dropped and the next read reopens
                    // the stored port.
                    Close();
                    result.Add("autoClose", true);
                    result.Add("closeMessage", "读卡完成后已自动关闭连接");
                }
            }
            catch (Exception ex)
            {
                // 读取异常时重置状态，确保下次能重新初始化
                initialized = false;
                result.Add("code", 1001);
                result.Add("message", "连续读取身份证异常: " + ex.Message + "（设备将在下次使用时自动重新初始化）");
            }

            return result;
        }

        /// <summary>
        /// 获取身份证完整信息
        /// </summary>
        /// <returns>身份证信息对象</returns>
        private static JObject GetIdCardInformation()
        {
            // Every key below is always added, with an empty string for any field the library did
            // not return; photoFormat and photoSize are the exceptions and appear only when a
            // photo was found.
            JObject info = new JObject();

            // 基本信息
            info.Add("name", GetStringData("name"));
            info.Add("sex", GetStringData("sex"));
            info.Add("nation", GetStringData("nation"));
            info.Add("birthday", GetStringData("birthday"));
            info.Add("idCode", GetStringData("idCode"));
            info.Add("address", GetStringData("address"));
            info.Add("department", GetStringData("department"));
            info.Add("startDate", GetStringData("startDate"));
            info.Add("endDate", GetStringData("endDate"));

            // 代码信息
            info.Add("sexCode", GetCodeData("sexCode"));
            info.Add("nationCode", GetCodeData("nationCode"));
            info.Add("certType", GetCodeData("certType"));

            // 照片信息
            string photoBase64 = GetIdCardPhotoBase64();
            info.Add("photoBase64", photoBase64);
            info.Add("hasPhoto", !string.IsNullOrEmpty(photoBase64));

            if (!string.IsNullOrEmpty(photoBase64))
            {
                // 检测照片格式
                if (photoBase64.StartsWith("/9j/"))
                {
                    info.Add("photoFormat", "JPEG");
                }
                else if (photoBase64.StartsWith("iVBORw0KGgo"))
                {
                    info.Add("photoFormat", "PNG");
                }
                else if (photoBase64.StartsWith("Qk") || photoBase64.StartsWith("BM"))
                {
                    info.Add("photoFormat", "BMP");
                }
                else
                {
                    info.Add("photoFormat", "UNKNOWN");
                }

                // Length of the Base64 text; e.g. a 2000-byte image gives 2668.
                info.Add("photoSize", photoBase64.Length);
            }

            return info;
        }

        /// <summary>
        /// 获取字符串格式的数据
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <returns>字段值</returns>
        private static string GetStringData(string fieldName)
        {
            try
            {
                // A 512-character buffer is passed with len set to 512; the library's returned
                // length is not used, and the text is trimmed of surrounding whitespace instead.
                StringBuilder data = new StringBuilder(512);
                int len = 512;
                int result = 0;

                // An unknown field name returns an empty string without calling the library, so a
                // misspelt key in GetIdCardInformation simply yields an empty field.
                switch (fieldName)
                {
                    case "name":
                        result = GetPeopleName(data, ref len);
                        break;
                    case "sex":
                        result = GetPeopleSex(data, ref len);
                        break;
                    case "nation":
                        result = GetPeopleNation(data, ref len);
                        break;
                    case "birthday":
                        result = GetPeopleBirthday(data, ref len);
                        break;
                    case "idCode":
                        result = GetPeopleIDCode(data, ref len);
                        break;
                    case "address":
                        result = GetPeopleAddress(data, ref len);
                        break;
                    case "department":
                        result = GetDepartment(data, ref len);
                        break;
                    case "startDate":
                        result = GetStartDate(data, ref len);
                        break;
                    case "endDate":
                        result = GetEndDate(data, ref len);
                        break;
                    default:
                        return "";
                }

                // Any status other than 1 gives an empty string, so a failed getter and an empty
                // field look the same to callers.
                return result == 1 ? data.ToString().Trim() : "";
            }
            catch
            {
                // Marshalling or native exceptions also give an empty string, so one bad field
                // does not fail the whole read.
                return "";
            }
        }

        /// <summary>
        /// 获取代码格式的数据
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <returns>字段值</returns>
        private static string GetCodeData(string fieldName)
        {
            try
            {
                // len starts as the 32-byte capacity; after the call it holds the number of bytes
                // the library wrote, which bounds the decode below.
                byte[] data = new byte[32];
                int len = data.Length;
                int result = 0;

                switch (fieldName)
                {
                    case "sexCode":
                        result = GetSexCode(data, ref len);
                        break;
                    case "nationCode":
                        result = GetNationCode(data, ref len);
                        break;
                    case "certType":
                        result = GetCertType(data, ref len);
                        break;
                    default:
                        return "";
                }

                // Only the first len bytes are decoded with Encoding.Default, then NUL characters
                // are stripped from both ends; e.g. bytes 0x31, 0x00 with len 2 give "1".
                return result == 1 ? Encoding.Default.GetString(data, 0, len).Trim('\0') : "";
            }
            catch
            {
                // Exceptions give an empty code field rather than failing the read.
                return "";
            }
        }

        /// <summary>
        /// 获取照片BASE64编码
        /// </summary>
        /// <returns>照片BASE64编码</returns>
        private static string GetIdCardPhotoBase64()
        {
            try
            {
                // Attempts run in this order: binary JPG, then BMP through GetPhotoBase64Fallback,
                // then the library's Base64 JPG, then Base64 BMP. The first result that passes its
                // checks is returned, and if every attempt fails the result is an empty string,
                // never null.
                Console.WriteLine("开始获取照片BASE64编码...");

                // 优先尝试备用方法（获取JPG二进制数据并转换为BASE64）
                Console.WriteLine("优先尝试备用方法获取二进制数据...");
                string fallbackResult = GetPhotoBase64Fallback();
                // The binary result must be longer than 50 characters and must not consist only of
                // 'A'; e.g. 39 zero bytes encode to 52 'A' characters, which is long enough but
                // still rejected.
                if (!string.IsNullOrEmpty(fallbackResult) && fallbackResult.Length > 50)
                {
                    // 检查是否不是全部字符都是'A'（全零数据）
                    bool allZero = true;
                    foreach (char c in fallbackResult)
                    {
                        if (c != 'A')
                        {
                            allZero = false;
                            break;
                        }
                    }

                    if (!allZero)
                    {
                        Console.WriteLine($"备用方法成功，返回长度: {fallbackResult.Length}");
                        return fallbackResult;
                    }
                }

                // 备用方法失败，尝试直接获取BASE64
                Console.WriteLine("备用方法失败，尝试直接获取BASE64...");

                // 尝试获取JPG格式照片的BASE64
                byte[] jpgData = new byte[77724];
                // jpgLen goes in as the buffer capacity and comes back as the length the library
                // actually wrote.
                int jpgLen = jpgData.Length;

                Console.WriteLine($"尝试调用Getbase64JpgData，缓冲区大小: {jpgLen}");
                int result = Getbase64JpgData(jpgData, ref jpgLen);
                Console.WriteLine($"Getbase64JpgData返回: {result}, 数据长度: {jpgLen}");

                // The length must be positive as well as the status being 1, because a zero length
                // would decode to nothing.
                if (result == 1 && jpgLen > 0)
                {
                    // The Base64 text is decoded over the reported length with Encoding.Default
                    // and stripped of NULs; it is returned without being decoded as Base64.
                    string jpgBase64 = Encoding.Default.GetString(jpgData, 0, jpgLen).Trim('\0');
                    Console.WriteLine($"JPG BASE64长度: {jpgBase64.Length}, 前20字符: {(jpgBase64.Length > 20 ? jpgBase64.Substring(0, 20) : jpgBase64)}");
                    // The text must be longer than 10 characters and must not repeat a single
                    // character; e.g. twelve 'A' characters in a row are rejected.
                    if (!string.IsNullOrEmpty(jpgBase64) && jpgBase64.Length > 10)
                    {
                        // 检查是否不是全部字符都是相同的
                        bool allSame = true;
                        char first = jpgBase64[0];
                        foreach (char c in jpgBase64)
                        {
                            if (c != first)
                            {
                                allSame = false;
                                break;
                            }
                        }

                        if (!allSame)
                        {
                            return jpgBase64;
                        }
                    }
                }

                // 尝试获取BMP格式照片的BASE64
                byte[] bmpData = new byte[77724];
                int bmpLen = bmpData.Length;

                Console.WriteLine($"尝试调用Getbase64BMPData，缓冲区大小: {bmpLen}");
                // result is reused; the JPG outcome no longer matters once the code reaches this
                // point.
                result = Getbase64BMPData(bmpData, ref bmpLen);
                Console.WriteLine($"Getbase64BMPData返回: {result}, 数据长度: {bmpLen}");

                // Same length, decoding and repeated-character checks as the JPG branch above.
                if (result == 1 && bmpLen > 0)
                {
                    string bmpBase64 = Encoding.Default.GetString(bmpData, 0, bmpLen).Trim('\0');
                    Console.WriteLine($"BMP BASE64长度: {bmpBase64.Length}, 前20字符: {(bmpBase64.Length > 20 ? bmpBase64.Substring(0, 20) : bmpBase64)}");
                    if (!string.IsNullOrEmpty(bmpBase64) && bmpBase64.Length > 10)
                    {
                        // 检查是否不是全部字符都是相同的
                        bool allSame = true;
                        char first = bmpBase64[0];
                        foreach (char c in bmpBase64)
                        {
                            if (c != first)
                            {
                                allSame = false;
                                break;
                            }
                        }

                        if (!allSame)
                        {
                            return bmpBase64;
                        }
                    }
                }

                // Reached when all four attempts have failed or been rejected; callers get an
                // empty string and set hasPhoto false.
                Console.WriteLine("所有方法都未能获取到有效的照片数据");
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取照片BASE64编码异常: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// 备用照片获取方法（先获取二进制数据再转换为BASE64）
        /// </summary>
        /// <returns>照片BASE64编码</returns>
        private static string GetPhotoBase64Fallback()
        {
            try
            {
                Console.WriteLine("开始备用照片获取方法...");

                // 尝试获取JPG格式的二进制数据
                byte[] jpgData = new byte[38862];
                // jpgLen is in/out: the buffer capacity going in, the image length coming back.
                int jpgLen = jpgData.Length;

                Console.WriteLine($"尝试调用GetJpgData，缓冲区大小: {jpgLen}");
                int result = GetJpgData(jpgData, ref jpgLen);
                Console.WriteLine($"GetJpgData返回: {result}, 数据长度: {jpgLen}");

                // Only the first jpgLen bytes are copied out, so Convert.ToBase64String encodes
                // exactly the image and not the unused tail of the buffer.
                if (result == 1 && jpgLen > 0)
                {
                    // 创建实际大小的数组
                    byte[] actualJpgData = new byte[jpgLen];
                    Array.Copy(jpgData, actualJpgData, jpgLen);

                    // 转换为BASE64
                    string jpgBase64 = Convert.ToBase64String(actualJpgData);
                    Console.WriteLine($"JPG备用方法成功，BASE64长度: {jpgBase64.Length}, 前20字符: {(jpgBase64.Length > 20 ? jpgBase64.Substring(0, 20) : jpgBase64)}");
                    // A JPG success returns at once, so BMP is tried only when the JPG getter
                    // fails or reports zero length.
                    return jpgBase64;
                }

                // 如果JPG失败，尝试BMP格式
                byte[] bmpData = new byte[38862];
                int bmpLen = bmpData.Length;

                Console.WriteLine($"尝试调用GetBMPData，缓冲区大小: {bmpLen}");
                result = GetBMPData(bmpData, ref bmpLen);
                Console.WriteLine($"GetBMPData返回: {result}, 数据长度: {bmpLen}");

                if (result == 1 && bmpLen > 0)
                {
                    // 创建实际大小的数组
                    byte[] actualBmpData = new byte[bmpLen];
                    Array.Copy(bmpData, actualBmpData, bmpLen);

                    // 转换为BASE64
                    string bmpBase64 = Convert.ToBase64String(actualBmpData);
                    Console.WriteLine($"BMP备用方法成功，BASE64长度: {bmpBase64.Length}, 前20字符: {(bmpBase64.Length > 20 ? bmpBase64.Substring(0, 20) : bmpBase64)}");
                    return bmpBase64;
                }

                // Both getters failed or reported zero length; GetIdCardPhotoBase64 then falls
                // through to the library's Base64 getters.
                Console.WriteLine("备用照片获取方法：所有尝试都失败");
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"备用照片获取方法异常: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// 保存身份证照片
        /// </summary>
        /// <param name="savePath">保存路径</param>
        private static void SaveIdCardPhoto(string savePath)
        {
            try
            {
                // 确保目录存在
                if (!System.IO.Directory.Exists(savePath))
                {
                    // CreateDirectory also creates missing parent folders; a path that names an
                    // existing file, or that cannot be written, throws and ends the save silently
                    // in the catch below.
                    System.IO.Directory.CreateDirectory(savePath);
                }

                // 保存BMP格式照片
                byte[] bmpData = new byte[38862];
                int bmpLen = bmpData.Length;
                // Both formats are written whenever both getters succeed, as separate files whose
                // names carry the local time to the second.
                if (GetBMPData(bmpData, ref bmpLen) == 1 && bmpLen > 0)
                {
                    string bmpPath = System.IO.Path.Combine(savePath, $"idcard_photo_{DateTime.Now:yyyyMMddHHmmss}.bmp");
                    byte[] actualBmpData = new byte[bmpLen];
                    Array.Copy(bmpData, actualBmpData, bmpLen);
                    System.IO.File.WriteAllBytes(bmpPath, actualBmpData);
                }

                // 保存JPG格式照片
                byte[] jpgData = new byte[38862];
                int jpgLen = jpgData.Length;
                if (GetJpgData(jpgData, ref jpgLen) == 1 && jpgLen > 0)
                {
                    // The JPG name takes its own DateTime.Now, so if the clock passes a second
                    // boundary between the two writes, the .bmp and .jpg timestamps differ.
                    string jpgPath = System.IO.Path.Combine(savePath, $"idcard_photo_{DateTime.Now:yyyyMMddHHmmss}.jpg");
                    byte[] actualJpgData = new byte[jpgLen];
                    Array.Copy(jpgData, actualJpgData, jpgLen);
                    System.IO.File.WriteAllBytes(jpgPath, actualJpgData);
                }
            }
            catch (Exception)
            {
                // 保存照片失败时不影响主流程
            }
        }

        #endregion

        #region 设备状态和清理

        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <returns>设备状态信息</returns>
        public static JObject GetDeviceStatus()
        {
            JObject result = new JObject();
            try
            {
                if (!initialized)
                {
                    // Asking for the status also opens the reader on the port last given to
                    // Initialize (1001 before any) when it is not yet initialized.
                    JObject initResult = Initialize(currentPort);
                    // Here a failed init is wrapped in a new object that keeps only the init
                    // message, as initError, and not the native errorCode.
                    if ((int)initResult["code"] != 200)
                    {
                        result.Add("code", 1001);
                        result.Add("message", "设备未初始化且初始化失败");
                        result.Add("initialized", false);
                        result.Add("initError", initResult["message"].ToString());
                        return result;
                    }
                }

                // Code 200 is returned whatever CVR_GetStatus yields; callers must read
                // deviceStatus or statusCode to tell whether the reader itself is working.
                int status = CVR_GetStatus();
                result.Add("code", 200);
                result.Add("initialized", true);
                result.Add("port", currentPort);
                result.Add("portDescription", GetPortDescription(currentPort));
                result.Add("deviceStatus", status == 1 ? "正常" : "异常");
                result.Add("statusCode", status);
                result.Add("device", "华视电子身份证读卡器");

                // 获取SAM ID
                StringBuilder samId = new StringBuilder(256);
                // samId is added only when the call returns 1, so the key is missing otherwise.
                if (CVR_GetSAMID(samId) == 1)
                {
                    result.Add("samId", samId.ToString().Trim());
                }
            }
            catch (Exception ex)
            {
                // 设备状态检查异常时重置状态
                initialized = false;
                // Clearing the flag makes the next read or status call reopen the stored port.
                result.Add("code", 1001);
                result.Add("message", "获取设备状态异常: " + ex.Message + "（设备将在下次使用时自动重新初始化）");
            }

            return result;
        }

        /// <summary>
        /// 关闭读卡器连接
        /// </summary>
        /// <returns>关闭结果</returns>
        public static JObject Close()
        {
            JObject result = new JObject();
            try
            {
                // When not initialized, no native call is made and code 200 is still returned, so
                // repeat calls just return this message.
                if (initialized)
                {
                    // The flag is cleared whatever CVR_CloseComm returns; its raw value is passed
                    // back as closeResult.
                    int ret = CVR_CloseComm();
                    initialized = false;

                    result.Add("code", 200);
                    result.Add("message", "华视读卡器连接已关闭");
                    result.Add("closeResult", ret);
                }
                else
                {
                    result.Add("code", 200);
                    result.Add("message", "华视读卡器未初始化，无需关闭");
                }
            }
            catch (Exception ex)
            {
                // If CVR_CloseComm throws, the flag stays set because the assignment after it
                // never runs.
                result.Add("code", 1001);
                result.Add("message", "关闭连接异常: " + ex.Message);
            }

            return result;
        }

        #endregion

        #region 状态变量和辅助方法

        /// <summary>
        /// Static, so every caller in the process shares one flag and one port; the read methods
        /// and GetDeviceStatus test it before touching the device.
        /// </summary>
        private static bool initialized = false; // 设备初始化状态标志
        /// <summary>
        /// Defaults to 1001, which GetPortDescription renders as USB1, and is overwritten by every
        /// Initialize call, whether it succeeds or not.
        /// </summary>
        private static int currentPort = 1001; // 当前使用的端口号

        /// <summary>
        /// 获取端口描述
        /// </summary>
        /// <param name="port">端口号</param>
        /// <returns>端口描述</returns>
        private static string GetPortDescription(int port)
        {
            // e.g. 3 gives COM3, 1002 gives USB2, and 500 falls through to the generic label.
            if (port >= 1 && port <= 16)
            {
                return $"COM{port}";
            }
            else if (port >= 1001 && port <= 1016)
            {
                return $"USB{port - 1000}";
            }
            else
            {
                return $"端口{port}";
            }
        }

        /// <summary>
        /// 获取初始化错误消息
        /// </summary>
        /// <param name="errorCode">错误代码</param>
        /// <returns>错误消息</returns>
        private static string GetInitErrorMessage(int errorCode)
        {
            // Only 2, -1 and -2 have their own texts; case 1 is not reached from Initialize, which
            // calls this method only when the return value is not 1.
            switch (errorCode)
            {
                case 1:
                    return "初始化成功";
                case 2:
                    return "端口打开失败，请检查读卡器连接";
                case -1:
                    return "未知错误";
                case -2:
                    return "动态库加载失败，请检查termb.dll文件";
                default:
                    return $"初始化失败，错误代码: {errorCode}";
            }
        }

        /// <summary>
        /// 获取认证错误消息
        /// </summary>
        /// <param name="errorCode">错误代码</param>
        /// <returns>错误消息</returns>
        private static string GetAuthErrorMessage(int errorCode)
        {
            // Case 1 is not reached from ReadIdCard, which calls this only on a non-1 value; 0, 2,
            // 3 and 4 have their own texts, and other values are shown as a number.
            switch (errorCode)
            {
                case 1:
                    return "卡片认证成功";
                case 2:
                    return "寻卡失败，请重新放置卡片";
                case 3:
                    return "选卡失败，请重新放置卡片";
                case 4:
                    return "未连接读卡器，请检查设备";
                case 0:
                    return "动态库未加载";
                default:
                    return $"卡片认证失败，错误代码: {errorCode}";
            }
        }

        /// <summary>
        /// 获取读取错误消息
        /// </summary>
        /// <param name="errorCode">错误代码</param>
        /// <returns>错误消息</returns>
        private static string GetReadErrorMessage(int errorCode)
        {
            // Used by both read methods; 0, 4 and 99 have their own messages, and other values are
            // shown as a number.
            switch (errorCode)
            {
                case 1:
                    return "读卡成功";
                case 0:
                    return "读身份证失败，请重新尝试";
                case 4:
                    return "身份证读卡器未连接";
                case 99:
                    return "动态库未加载";
                default:
                    return $"读卡失败，错误代码: {errorCode}";
            }
        }

        #endregion
    }
}
