/*
 * Exposes six remote operations as typed methods on top of SoapHttpClientProtocol.Invoke. Each
 * method sends its two string arguments as the nfseCabecMsg and nfseDadosMsg elements of a
 * document/literal request and returns the string from the reply's outputXML element. The XML
 * documents travel as escaped text inside those strings, so their own schema namespace never
 * appears at the SOAP level. The class keeps no state of its own, and the endpoint comes from the
 * inherited Url property.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// SOAP 1.1 client of the SimplISS ABRASF 2.03 web service (document/literal, wrapped). Each
// operation takes the header and the request XML and returns the reply XML of outputXML.
namespace proxy_prod
{
    /// <summary>
    /// NS serves as the binding, request and response namespace, so the operation wrapper elements
    /// and their parameter elements are all qualified with it.
    /// </summary>
    [WebServiceBinding(Namespace = NS)]
    public class NfseService : SoapHttpClientProtocol
    {
        private const string NS = "http://nfse.abrasf.org.br";

        [SoapDocumentMethod(RequestNamespace = NS, ResponseNamespace = NS)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfseRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke finds the operation by this method's name, so the string must match the C#
            // method name. It returns the reply values with the return value at index 0, and a
            // SOAP fault surfaces as a SoapException thrown from here.
            return (string)Invoke("ConsultarNfseRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(RequestNamespace = NS, ResponseNamespace = NS)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfseFaixa(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfseFaixa", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(RequestNamespace = NS, ResponseNamespace = NS)]
        [return: XmlElement("outputXML")]
        public string GerarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("GerarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(RequestNamespace = NS, ResponseNamespace = NS)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("RecepcionarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(RequestNamespace = NS, ResponseNamespace = NS)]
        [return: XmlElement("outputXML")]
        public string ConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(RequestNamespace = NS, ResponseNamespace = NS)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
