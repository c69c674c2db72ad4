/*
 * Uploads base64-encoded files to a configured image API by sending signed JSON requests.
 * uploadFileBase64 builds the endpoint URL from TelvotixApiBaseUrl and passes the file list to
 * apiBaseRequest. apiBaseRequest wraps the payload with a timestamp and format, serializes it,
 * signs it with MakeSign using ApiAppSecret, and sends it through TELVOTIXManager. It then
 * deserializes the reply into a TelvotixApiResult. Base URL and secret are read lazily from app
 * settings into static fields that all calls share.
 */
using BFLogFactory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using WeChatBfplateManager;

namespace WeChatProc.TELVOTIXImgageProc
{
    public class TELVOTIXImageProc
    {
		/// <summary>
		/// Stays empty until the setting exists, so while the key is missing the getter rereads
		/// configuration on every access.
		/// </summary>
		static string api_BaseUrl = string.Empty;
		static string api_format = "json";
		static string api_appSecret = string.Empty;

		public static string TelvotixApiBaseUrl
		{
			get
			{
				if (string.IsNullOrEmpty(api_BaseUrl))
				{
					if (ConfigurationManager.AppSettings["TelvotixUploadImageUrl"] != null)
					{
						api_BaseUrl = ConfigurationManager.AppSettings["TelvotixUploadImageUrl"].ToString();
					}
				}
				return api_BaseUrl;
			}
		}

		public static string ApiAppSecret
		{
			get
			{
				if (string.IsNullOrEmpty(api_appSecret))
				{
					if (ConfigurationManager.AppSettings["TelvotixUploadImageScrect"] != null)
					{
						api_appSecret = ConfigurationManager.AppSettings["TelvotixUploadImageScrect"].ToString();
					}
				}
				return api_appSecret;
			}
		}

		/// <summary>
		/// 通用平台API请求方法
		/// </summary>
		/// <typeparam name="R">Data实体</typeparam>
		/// <param name="apiUrl">服务地址</param>
		/// <param name="paramInfo">参数</param>
		/// <param name="rMsg">返回信息</param>
		/// <returns>DATA实体</returns>
		public static TelvotixApiResult<R> apiBaseRequest<P, R>(string apiUrl, P paramInfo
			, out string rMsg, Boolean isPostmethod = true)
		{
			rMsg = string.Empty;
			TelvotixApiResult<R> r_data = null;
			try
			{
				// Missing input is reported through rMsg with a null result rather than by
				// throwing.
				if (string.IsNullOrEmpty(apiUrl) || paramInfo == null)
				{
					rMsg = "服务地址和参数不可以为空";
					return r_data;
				}
				// The local-time timestamp is part of the signed JSON, so the signature changes
				// every second even for identical data.
				String timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				var apiparam = new TelvotixApiParam<P>()
				{
					timestamp = timeStamp,
					format = api_format,
					data = paramInfo
				};
				// The signature is computed over this exact string, which is also the request
				// body; changing the body after signing would make the verify code mismatch.
				String bufferParam = JsonConvert.SerializeObject(apiparam);
				//生成加密串
				String api_verifycode = MakeSign(bufferParam, ApiAppSecret);
				// http://{Host}:{Port}/{Uri}/{version}?source={source}&dest={dest}&verifycode={verifycode}
				// 头部拼接
				String httpHead = apiUrl +
					((apiUrl.Substring(apiUrl.Length - 1, 1) == "/") ? "?" : "?") +
					"source=TELVOTIX" +
					"&dest=TELVOTIX" +
					"&verifycode=" + api_verifycode.ToUpper();
				//提交应用json数据
				String contentType = "application/json";
				String responseData = string.Empty;
				WeChatSendMassage.WriteDataLog("TELVOTIXImageProc.apiBaseRequest-Request" + httpHead + bufferParam);

				if (isPostmethod)
				{
					// rMsg is overwritten here by the transport call's message.
					responseData = TELVOTIXManager.RequestPostData(httpHead, bufferParam, out rMsg, contentType);
				}
				else
				{
					responseData = TELVOTIXManager.RequestGetData(httpHead, bufferParam, out rMsg); ;
				}
				WeChatSendMassage.WriteDataLog("TELVOTIXImageProc.apiBaseRequest-Respone" + httpHead + responseData + rMsg);
				// An empty response leaves r_data null, so the caller gets null with only the
				// transport message.
				if (!string.IsNullOrEmpty(responseData))
				{
					r_data = JsonConvert.DeserializeObject<TelvotixApiResult<R>>(responseData);

				}
			}
			catch (Exception ex)
			{
				// Any failure, including JSON deserialization, yields null plus the exception
				// message.
				r_data = null;
				rMsg = ex.Message;
				WeChatSendMassage.WriteDataLog("TELVOTIXImageProc.apiBaseRequest-Exception" + paramInfo +ex);
			}
			return r_data;
		}

		/// <summary>
		/// 生成私钥验证
		/// </summary>
		/// <param name="paramJsonStr"></param>
		/// <param name="appsecret"></param>
		/// <returns></returns>
		public static String MakeSign(String paramJsonStr, String appsecret)
		{
			String sign_result = string.Empty;
			if (string.IsNullOrEmpty(paramJsonStr) || string.IsNullOrEmpty(appsecret))
			{
				return sign_result;
			}
			//去除files节点内容
			Regex regex = new Regex("\\s*,\"files\"\\s*:\\s*\\[\\s*\\S+\\]", RegexOptions.IgnoreCase);
			paramJsonStr = regex.Replace(paramJsonStr, "");

			//拼接签名串
			StringBuilder util = new StringBuilder();
			// The string to sign is secret + JSON + secret, MD5-hashed as UTF-8; empty JSON or
			// secret returns an empty sign instead.
			util.Append(appsecret);
			util.Append(paramJsonStr);

			util.Append(appsecret);
			sign_result = TELVOTIXManager.GetMD5(util.ToString(), "UTF-8");

			return sign_result;

		}

		/// <summary>
		/// 上传图片
		/// </summary>
		/// <param name="uploadFileInfoList"></param>
		/// <param name="fileServerList"></param>
		/// <param name="rMsg"></param>
		/// <returns></returns>
		public static Boolean uploadFileBase64(List<UploadFileBase64Info> uploadFileInfoList
			, out UploadFileBase64Result fileServerList, out string rMsg)
		{
			rMsg = string.Empty;
			fileServerList = null;
			Boolean flag = false;
			// An empty list is rejected before any network call.
			if (uploadFileInfoList == null || uploadFileInfoList.Count == 0)
			{
				rMsg = "文件数据缺失！";
				return flag;
			}

			try
			{
				// 头部拼接
				String httpHead = TelvotixApiBaseUrl + "/api" + "/file" + "/uploadFileBase64";
				TelvotixApiResult<UploadFileBase64Result> result = apiBaseRequest<List<UploadFileBase64Info>, UploadFileBase64Result>(httpHead, uploadFileInfoList
					, out rMsg);

				// Only RetCode "0" counts as success. Other codes return the service's RetMsg,
				// while a null result keeps the message from apiBaseRequest.
				if (result == null || result.RetCode != "0")
				{
					flag = false;
					rMsg = result == null ? rMsg : result.RetMsg;
				}
				else
				{
					flag = true;
					fileServerList = result.Data;
				}

			}
			catch (Exception ex)
			{
				flag = false;
				// Exception details go only to the log; the caller sees a generic busy message.
				rMsg = "服务器繁忙，请稍后重试!";
				fileServerList = null;
				WeChatSendMassage.WriteDataLog("TELVOTIXImageProc.uploadFileBase64-Exception" + uploadFileInfoList +ex);
			}

			return flag;
		}
	}


}
