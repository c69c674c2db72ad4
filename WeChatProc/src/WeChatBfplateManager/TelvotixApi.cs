/*
 * Generic data classes for TELVOTIX request and response packets, with the payload type chosen per
 * call through P and R, plus the image upload payload and its result.
 */
using System.Collections.Generic;

namespace WeChatBfplateManager
{
    /// <summary>
    /// TELVOTIX平台请求包
    /// </summary>
    public class TelvotixApiParam<P>
    {
        public string timestamp;
        public string format;
        public P data;
    }

    /// <summary>
    /// TELVOTIX平台返回包，RetCode为"0"成功
    /// </summary>
    public class TelvotixApiResult<R>
    {
        public string RetCode;
        public string RetMsg;
        public R Data;
    }

    /// <summary>
    /// 上传的图片：文件名与Base64内容(files节点不参与签名)
    /// </summary>
    public class UploadFileBase64Info
    {
        public string fileName;
        public List<string> files;
    }

    /// <summary>
    /// 上传后的图片地址
    /// </summary>
    public class UploadFileBase64Result
    {
        public List<string> fileUrls;
    }
}
