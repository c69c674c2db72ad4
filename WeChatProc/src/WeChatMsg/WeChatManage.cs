/*
 * Validates a mobile number and sends it a six-digit SMS verification code for coupon checks.
 * PromSendMsg checks the number with IsNull and then IsTelePhone, then calls the SMS SOAP service.
 * It hands the code back through sendYZm so the caller can compare it with what the user enters
 * later.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace WeChatProc.WeChatMsg
{
    //封闭微信验证信息.接受微信发送的验证信息
    public class WeChatSendIdentifyCode
    {
        #region 验证手机格式
        /// <summary>
        /// 验证合法手机
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static bool IsTelePhone(string strInput)
        {
            // Trim lets surrounding spaces pass. The pattern needs exactly 11 digits starting with
            // 1, so "1" followed by ten digits passes, while a "+86" prefix or a 10-digit number
            // fails. A null input throws here, which is why PromSendMsg checks IsNull first.
            string tel = strInput.Trim();
            Regex rx = new Regex("^1\\d{10}$");
            Match ma = rx.Match(tel);
            //返回是否验证
            return ma.Success;
        }
        /// <summary>
        /// 验证空值
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool IsNull(string input)
        {
            return string.IsNullOrEmpty(input);
        }
        #endregion
        #region 优惠发送验证码
        /// <summary>
        /// 优惠券验证的发送验证码
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="openId"></param>
        /// <param name="SJHM"></param>
        /// <returns></returns>
        public static bool PromSendMsg(out string msg, string openId , string SJHM, out string sendYZm)
        {
            msg = string.Empty;
            string yanzheng = string.Empty;
            sendYZm = string.Empty;
            //判断是否为空
            if (!IsNull(SJHM))
            {
                //判断手机号码是否符合规则
                if (!IsTelePhone(SJHM))
                {
                    msg = "手机号不符合规则";
                    return false;
                }
            }
            else
            {
                msg = "手机号不能为空";
                return false;
            }
            if(msg.Length==0)
            {
                //获取方式
                ServiceReference1.ServiceSmsSoapClient ser = new ServiceReference1.ServiceSmsSoapClient();

                //发送短信：6位验证码，短信服务返回"0"为成功
                yanzheng = new Random().Next(100000, 1000000).ToString();
                // Random.Next excludes its upper bound, so the code lies in 100000–999999 and
                // always has six digits.
                if (ser.SendSMS_CY(string.Empty, SJHM, "您的验证码是" + yanzheng, "YOUR_SMS_ACCOUNT", "YOUR_SMS_PASSWORD") == "0")
                {
                    // sendYZm stays empty on failure, so callers should only use it when the
                    // method returns true.
                    sendYZm = yanzheng;
                }
                else
                {
                    msg = "验证码发送失败";
                }
                // Nothing here catches errors, so an exception from SendSMS_CY propagates to the
                // caller before Close runs.
                ser.Close();

                return msg.Length == 0 ? true : false;
            }
            else
            {
                return false;
            }
            
        }
        #endregion
    }
}
