/*
 * Reads a social security card or an ID card through SSCard.dll and returns a JObject with code
 * 200 and a ^-separated standard string, or code 1001 and a message. Each public method passes its
 * DLL read function and an index mapping to Read. Read initialises the reader once per process
 * with the SsCardUrl and SsCardUser settings, calls the function, splits its |-separated output
 * and joins the mapped fields again with ^.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TorreRa
{
    /// <summary>
    /// 国家医保读卡器业务逻辑类
    /// 使用 SSCard.dll 读取社保卡和身份证
    /// </summary>
    class SsCardBusiness
    {
        #region DLL函数声明

        /// <summary>
        /// 初始化读卡器
        /// </summary>
        /// <param name="pUrl">医保服务地址</param>
        /// <param name="pUser">用户</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("SSCard.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int Init(string pUrl, string pUser);

        /// <summary>
        /// 读社保卡基本信息
        /// </summary>
        /// <param name="pOutBuff">区划代码|社会保障号码|卡号|卡识别码|姓名|卡复位信息|规范版本|发卡日期|卡有效期|终端机编号|终端设备号|，失败时为错误信息</param>
        /// <param name="nOutBuffLen">pOutBuff长度</param>
        /// <param name="pSignBuff">签名信息</param>
        /// <param name="nSignBuffLen">pSignBuff长度</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("SSCard.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadCardBas(StringBuilder pOutBuff, int nOutBuffLen, StringBuilder pSignBuff, int nSignBuffLen);

        /// <summary>
        /// 读身份证
        /// </summary>
        /// <param name="pOutBuff">公民身份号码|姓名|性别|民族|出生日期|住址|签发机关|有效期起始|有效期截止|照片Base64，失败时为错误信息</param>
        /// <param name="nOutBuffLen">pOutBuff长度</param>
        /// <param name="pSignBuff">签名信息</param>
        /// <param name="nSignBuffLen">pSignBuff长度</param>
        /// <returns>0-成功 非0-失败</returns>
        [DllImport("SSCard.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadSFZ(StringBuilder pOutBuff, int nOutBuffLen, StringBuilder pSignBuff, int nSignBuffLen);

        #endregion

        #region 读卡功能

        /// <summary>
        /// 读取社保卡，data为社保卡标准格式：
        /// 卡号^姓名^身份证号^性别^民族^出生日期^户籍地址^签发日期^有效期^签发机关^照片^描述^医疗保障号
        /// </summary>
        /// <returns>读卡结果</returns>
        public static JObject ReadSiCard()
        {
            // In the device order (region|SSN|card no|card id|name|…), index 2 is the card number,
            // 4 the name and 1 the social security number, which is used as the ID number. The 13
            // entries give 13 fields, and issue date 20200101 and expiry 20300101 land in fields 7
            // and 8.
            return Read(ReadCardBas, "社保卡", f => new string[] {
                f[2],   // 0: 卡号
                f[4],   // 1: 姓名
                f[1],   // 2: 身份证号（社会保障号码）
                "", "", "", "",
                f[7],   // 7: 签发日期（发卡日期）
                f[8],   // 8: 有效期（卡有效期）
                "", "", "", ""
            });
        }

        /// <summary>
        /// 读取身份证，data为身份证标准格式：
        /// 卡号^姓名^性别^民族^出生日期^户籍地址^签发机关^有效期^照片^描述^医疗保障号
        /// </summary>
        /// <returns>读卡结果</returns>
        public static JObject ReadIdCard()
        {
            // The validity start and end are joined without a separator, so 20200101 and 20400101
            // become 2020010120400101 in field 7.
            return Read(ReadSFZ, "身份证", f => new string[] {
                f[0],           // 0: 卡号（公民身份号码）
                f[1],           // 1: 姓名
                f[2],           // 2: 性别
                f[3],           // 3: 民族
                f[4],           // 4: 出生日期
                f[5],           // 5: 户籍地址
                f[6],           // 6: 签发机关
                f[7] + f[8],    // 7: 有效期（起始+截止）
                f[9],           // 8: 照片（Base64）
                "",             // 9: 描述
                ""              // 10: 医疗保障号
            });
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 读卡函数的形式（ReadCardBas、ReadSFZ）
        /// </summary>
        private delegate int ReadFunction(StringBuilder pOutBuff, int nOutBuffLen, StringBuilder pSignBuff, int nSignBuffLen);

        /// <summary>
        /// Static and shared by every read, it is set only after Init returns 0, so a failed init
        /// is tried again on the next read.
        /// </summary>
        private static bool initialized = false; // 读卡器初始化状态标志

        /// <summary>
        /// 初始化（仅一次）后调用读卡函数，把以|分隔的返回值转换为以^分隔的标准格式
        /// </summary>
        private static JObject Read(ReadFunction read, string cardName, Func<string[], string[]> toStandard)
        {
            JObject result = new JObject();
            try
            {
                if (!initialized)
                {
                    int initRet = Init(ConfigurationManager.AppSettings["SsCardUrl"], ConfigurationManager.AppSettings["SsCardUser"]);
                    if (initRet != 0)
                    {
                        result.Add("code", 1001);
                        result.Add("message", "读卡器初始化失败，返回码: " + initRet);
                        return result;
                    }
                    initialized = true;
                }

                // The capacities are passed as the lengths the DLL may write, and on a non-zero
                // return outBuff holds the device's error text, which becomes the message.
                StringBuilder outBuff = new StringBuilder(65536);
                StringBuilder signBuff = new StringBuilder(8192);
                int ret = read(outBuff, outBuff.Capacity, signBuff, signBuff.Capacity);
                if (ret != 0)
                {
                    result.Add("code", 1001);
                    result.Add("message", outBuff.ToString());
                    return result;
                }

                result.Add("code", 200);
                result.Add("message", cardName + "读取成功");
                // If the output has fewer fields than the mapping indexes, an
                // IndexOutOfRangeException is thrown, and the catch reports it as 1001 with its
                // message.
                result.Add("data", string.Join("^", toStandard(outBuff.ToString().Split('|'))));
            }
            catch (Exception ex)
            {
                result.Add("code", 1001);
                result.Add("message", ex.Message);
            }
            return result;
        }

        #endregion
    }
}
