namespace WeChatProc.ServiceReference1 {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ServiceSmsSoapClient : System.ServiceModel.ClientBase<WeChatProc.ServiceReference1.ServiceSmsSoap>, WeChatProc.ServiceReference1.ServiceSmsSoap {
        
        public ServiceSmsSoapClient() {
        }
        
        public ServiceSmsSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServiceSmsSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceSmsSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceSmsSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.RegistExResponse WeChatProc.ServiceReference1.ServiceSmsSoap.RegistEx(WeChatProc.ServiceReference1.RegistExRequest request) {
            return base.Channel.RegistEx(request);
        }
        
        public string RegistEx(string _softwareSerialNo, string _key, string _serialpass) {
            WeChatProc.ServiceReference1.RegistExRequest inValue = new WeChatProc.ServiceReference1.RegistExRequest();
            inValue.Body = new WeChatProc.ServiceReference1.RegistExRequestBody();
            inValue.Body._softwareSerialNo = _softwareSerialNo;
            inValue.Body._key = _key;
            inValue.Body._serialpass = _serialpass;
            WeChatProc.ServiceReference1.RegistExResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).RegistEx(inValue);
            return retVal.Body.RegistExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.LogOutResponse WeChatProc.ServiceReference1.ServiceSmsSoap.LogOut(WeChatProc.ServiceReference1.LogOutRequest request) {
            return base.Channel.LogOut(request);
        }
        
        public string LogOut(string _softwareSerialNo, string _key) {
            WeChatProc.ServiceReference1.LogOutRequest inValue = new WeChatProc.ServiceReference1.LogOutRequest();
            inValue.Body = new WeChatProc.ServiceReference1.LogOutRequestBody();
            inValue.Body._softwareSerialNo = _softwareSerialNo;
            inValue.Body._key = _key;
            WeChatProc.ServiceReference1.LogOutResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).LogOut(inValue);
            return retVal.Body.LogOutResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.RegistDetailInfoResponse WeChatProc.ServiceReference1.ServiceSmsSoap.RegistDetailInfo(WeChatProc.ServiceReference1.RegistDetailInfoRequest request) {
            return base.Channel.RegistDetailInfo(request);
        }
        
        public string RegistDetailInfo(string _eName, string _linkName, string _phoneNum, string _mobile, string _email, string _fax, string _address, string _postcode) {
            WeChatProc.ServiceReference1.RegistDetailInfoRequest inValue = new WeChatProc.ServiceReference1.RegistDetailInfoRequest();
            inValue.Body = new WeChatProc.ServiceReference1.RegistDetailInfoRequestBody();
            inValue.Body._eName = _eName;
            inValue.Body._linkName = _linkName;
            inValue.Body._phoneNum = _phoneNum;
            inValue.Body._mobile = _mobile;
            inValue.Body._email = _email;
            inValue.Body._fax = _fax;
            inValue.Body._address = _address;
            inValue.Body._postcode = _postcode;
            WeChatProc.ServiceReference1.RegistDetailInfoResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).RegistDetailInfo(inValue);
            return retVal.Body.RegistDetailInfoResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.GetEachFeeResponse WeChatProc.ServiceReference1.ServiceSmsSoap.GetEachFee(WeChatProc.ServiceReference1.GetEachFeeRequest request) {
            return base.Channel.GetEachFee(request);
        }
        
        public double GetEachFee(string _softwareSerialNo, string _key) {
            WeChatProc.ServiceReference1.GetEachFeeRequest inValue = new WeChatProc.ServiceReference1.GetEachFeeRequest();
            inValue.Body = new WeChatProc.ServiceReference1.GetEachFeeRequestBody();
            inValue.Body._softwareSerialNo = _softwareSerialNo;
            inValue.Body._key = _key;
            WeChatProc.ServiceReference1.GetEachFeeResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).GetEachFee(inValue);
            return retVal.Body.GetEachFeeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.ChargeUpResponse WeChatProc.ServiceReference1.ServiceSmsSoap.ChargeUp(WeChatProc.ServiceReference1.ChargeUpRequest request) {
            return base.Channel.ChargeUp(request);
        }
        
        public string ChargeUp(string softwareSerialNo, string key, string cardNo, string cardPass) {
            WeChatProc.ServiceReference1.ChargeUpRequest inValue = new WeChatProc.ServiceReference1.ChargeUpRequest();
            inValue.Body = new WeChatProc.ServiceReference1.ChargeUpRequestBody();
            inValue.Body.softwareSerialNo = softwareSerialNo;
            inValue.Body.key = key;
            inValue.Body.cardNo = cardNo;
            inValue.Body.cardPass = cardPass;
            WeChatProc.ServiceReference1.ChargeUpResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).ChargeUp(inValue);
            return retVal.Body.ChargeUpResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.SendSMSResponse WeChatProc.ServiceReference1.ServiceSmsSoap.SendSMS(WeChatProc.ServiceReference1.SendSMSRequest request) {
            return base.Channel.SendSMS(request);
        }
        
        public string SendSMS(string _sendTime, string _mobiles, string _smsContent) {
            WeChatProc.ServiceReference1.SendSMSRequest inValue = new WeChatProc.ServiceReference1.SendSMSRequest();
            inValue.Body = new WeChatProc.ServiceReference1.SendSMSRequestBody();
            inValue.Body._sendTime = _sendTime;
            inValue.Body._mobiles = _mobiles;
            inValue.Body._smsContent = _smsContent;
            WeChatProc.ServiceReference1.SendSMSResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).SendSMS(inValue);
            return retVal.Body.SendSMSResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.SendSMS_CYResponse WeChatProc.ServiceReference1.ServiceSmsSoap.SendSMS_CY(WeChatProc.ServiceReference1.SendSMS_CYRequest request) {
            return base.Channel.SendSMS_CY(request);
        }
        
        public string SendSMS_CY(string _sendTime, string _mobiles, string _smsContent, string _loginName, string _loginCode) {
            WeChatProc.ServiceReference1.SendSMS_CYRequest inValue = new WeChatProc.ServiceReference1.SendSMS_CYRequest();
            inValue.Body = new WeChatProc.ServiceReference1.SendSMS_CYRequestBody();
            inValue.Body._sendTime = _sendTime;
            inValue.Body._mobiles = _mobiles;
            inValue.Body._smsContent = _smsContent;
            inValue.Body._loginName = _loginName;
            inValue.Body._loginCode = _loginCode;
            WeChatProc.ServiceReference1.SendSMS_CYResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).SendSMS_CY(inValue);
            return retVal.Body.SendSMS_CYResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.SendSMSByKeyResponse WeChatProc.ServiceReference1.ServiceSmsSoap.SendSMSByKey(WeChatProc.ServiceReference1.SendSMSByKeyRequest request) {
            return base.Channel.SendSMSByKey(request);
        }
        
        public string SendSMSByKey(string _softwareSerialNo, string _key, string _sendTime, string _mobiles, string _smsContent) {
            WeChatProc.ServiceReference1.SendSMSByKeyRequest inValue = new WeChatProc.ServiceReference1.SendSMSByKeyRequest();
            inValue.Body = new WeChatProc.ServiceReference1.SendSMSByKeyRequestBody();
            inValue.Body._softwareSerialNo = _softwareSerialNo;
            inValue.Body._key = _key;
            inValue.Body._sendTime = _sendTime;
            inValue.Body._mobiles = _mobiles;
            inValue.Body._smsContent = _smsContent;
            WeChatProc.ServiceReference1.SendSMSByKeyResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).SendSMSByKey(inValue);
            return retVal.Body.SendSMSByKeyResult;
        }
        
        public double getBalanceGet() {
            return base.Channel.getBalanceGet();
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.SerialPwdUpdResponse WeChatProc.ServiceReference1.ServiceSmsSoap.SerialPwdUpd(WeChatProc.ServiceReference1.SerialPwdUpdRequest request) {
            return base.Channel.SerialPwdUpd(request);
        }
        
        public string SerialPwdUpd(string softwareSerialNo, string key, string serialPwd, string serialPwdNew) {
            WeChatProc.ServiceReference1.SerialPwdUpdRequest inValue = new WeChatProc.ServiceReference1.SerialPwdUpdRequest();
            inValue.Body = new WeChatProc.ServiceReference1.SerialPwdUpdRequestBody();
            inValue.Body.softwareSerialNo = softwareSerialNo;
            inValue.Body.key = key;
            inValue.Body.serialPwd = serialPwd;
            inValue.Body.serialPwdNew = serialPwdNew;
            WeChatProc.ServiceReference1.SerialPwdUpdResponse retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).SerialPwdUpd(inValue);
            return retVal.Body.SerialPwdUpdResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.SendSMS_V1Response WeChatProc.ServiceReference1.ServiceSmsSoap.SendSMS_V1(WeChatProc.ServiceReference1.SendSMS_V1Request request) {
            return base.Channel.SendSMS_V1(request);
        }
        
        public string SendSMS_V1(string _sendTime, string _mobiles, string _smsContent, string ActionCode, string IP) {
            WeChatProc.ServiceReference1.SendSMS_V1Request inValue = new WeChatProc.ServiceReference1.SendSMS_V1Request();
            inValue.Body = new WeChatProc.ServiceReference1.SendSMS_V1RequestBody();
            inValue.Body._sendTime = _sendTime;
            inValue.Body._mobiles = _mobiles;
            inValue.Body._smsContent = _smsContent;
            inValue.Body.ActionCode = ActionCode;
            inValue.Body.IP = IP;
            WeChatProc.ServiceReference1.SendSMS_V1Response retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).SendSMS_V1(inValue);
            return retVal.Body.SendSMS_V1Result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WeChatProc.ServiceReference1.SendSMSByKey_V1Response WeChatProc.ServiceReference1.ServiceSmsSoap.SendSMSByKey_V1(WeChatProc.ServiceReference1.SendSMSByKey_V1Request request) {
            return base.Channel.SendSMSByKey_V1(request);
        }
        
        public string SendSMSByKey_V1(string _softwareSerialNo, string _key, string _sendTime, string _mobiles, string _smsContent, string ActionCode, string IP) {
            WeChatProc.ServiceReference1.SendSMSByKey_V1Request inValue = new WeChatProc.ServiceReference1.SendSMSByKey_V1Request();
            inValue.Body = new WeChatProc.ServiceReference1.SendSMSByKey_V1RequestBody();
            inValue.Body._softwareSerialNo = _softwareSerialNo;
            inValue.Body._key = _key;
            inValue.Body._sendTime = _sendTime;
            inValue.Body._mobiles = _mobiles;
            inValue.Body._smsContent = _smsContent;
            inValue.Body.ActionCode = ActionCode;
            inValue.Body.IP = IP;
            WeChatProc.ServiceReference1.SendSMSByKey_V1Response retVal = ((WeChatProc.ServiceReference1.ServiceSmsSoap)(this)).SendSMSByKey_V1(inValue);
            return retVal.Body.SendSMSByKey_V1Result;
        }
    }
}
