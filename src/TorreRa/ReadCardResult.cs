namespace TorreRa
{
    /// <summary>
    /// 医保电子凭证/刷脸接口（NationEcTrans）返回结果
    /// 字段名与返回的JSON保持一致
    /// </summary>
    public class ReadCardResult
    {
        /// <summary>
        /// 返回码，0为成功
        /// </summary>
        public int code { get; set; }

        /// <summary>
        /// 返回信息
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 返回数据
        /// </summary>
        public object data { get; set; }
    }
}
