namespace WeChatProc.ServiceReference1 {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.ServiceSmsSoap")]
    public interface ServiceSmsSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegistEx", ReplyAction="*")]
        RegistExResponse RegistEx(RegistExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/LogOut", ReplyAction="*")]
        LogOutResponse LogOut(LogOutRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegistDetailInfo", ReplyAction="*")]
        RegistDetailInfoResponse RegistDetailInfo(RegistDetailInfoRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetEachFee", ReplyAction="*")]
        GetEachFeeResponse GetEachFee(GetEachFeeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ChargeUp", ReplyAction="*")]
        ChargeUpResponse ChargeUp(ChargeUpRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SendSMS", ReplyAction="*")]
        SendSMSResponse SendSMS(SendSMSRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SendSMS_CY", ReplyAction="*")]
        SendSMS_CYResponse SendSMS_CY(SendSMS_CYRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SendSMSByKey", ReplyAction="*")]
        SendSMSByKeyResponse SendSMSByKey(SendSMSByKeyRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getBalanceGet", ReplyAction="*")]
        double getBalanceGet();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SerialPwdUpd", ReplyAction="*")]
        SerialPwdUpdResponse SerialPwdUpd(SerialPwdUpdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SendSMS_V1", ReplyAction="*")]
        SendSMS_V1Response SendSMS_V1(SendSMS_V1Request request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SendSMSByKey_V1", ReplyAction="*")]
        SendSMSByKey_V1Response SendSMSByKey_V1(SendSMSByKey_V1Request request);
    }
}
