/*
 * SOAP client built on SoapHttpClientProtocol. The constructor loads the default address from
 * application settings, and IMKeyDeliverySuccess sends a wrapped literal request and returns the
 * service's boolean answer.
 */
namespace ZennoZa.IMKeyDeliveryAWS {
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client proxy for the IMKeyDelivery web service; its address comes from the
    /// ZennoZa_IMKeyDeliveryAWS_IMKeyDeliveryService setting unless Url is set.
    /// </summary>
    [WebServiceBinding(Name = "IMKeyDeliveryServiceSoap", Namespace = "http://tempuri.org/")]
    public partial class IMKeyDeliveryService : SoapHttpClientProtocol {

        public IMKeyDeliveryService() {
            this.Url = global::ZennoZa.Properties.Settings.Default.ZennoZa_IMKeyDeliveryAWS_IMKeyDeliveryService;
        }

        [SoapDocumentMethod("http://tempuri.org/IMKeyDeliverySuccess", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool IMKeyDeliverySuccess(string NatCode, int ClinSysID, string Version, string Message, bool Result) {
            // The arguments must keep the order of the service's message parts; the first result
            // is cast to bool.
            object[] results = this.Invoke("IMKeyDeliverySuccess", new object[] { NatCode, ClinSysID, Version, Message, Result });
            return ((bool)(results[0]));
        }
    }
}
