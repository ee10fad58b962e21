// Proxies SOAP do NfseWS do SIGP (document/literal, wrapped), como uma referência web os gera.
// Contrato, servido também pelo stand-in stubs/sigp:
//   namespace do serviço: http://nfse.abrasf.org.br; SOAPAction: ""
//   pedido:   <Operacao><nfseCabecMsg>cabeçalho</nfseCabecMsg><nfseDadosMsg>xml ABRASF 2.04</nfseDadosMsg></Operacao>
//   resposta: <OperacaoResponse><outputXML>xml ABRASF 2.04</outputXML></OperacaoResponse>
//   Operacao: RecepcionarLoteRpsSincrono, ConsultarNfseRps, CancelarNfse
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_sigp
{
    /// <summary>
    /// Nothing in this class sets Url, so a caller assigns the endpoint on the instance before
    /// invoking any operation.
    /// </summary>
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = NS)]
    public class NfseWS : SoapHttpClientProtocol
    {
        private const string NS = "http://nfse.abrasf.org.br";

        /// <summary>
        /// In wrapped literal style, both strings go into the request as escaped text in child
        /// elements, not as nested XML, so the ABRASF document is carried as a character string.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke returns the response parts as an object array; element 0 holds the outputXML
            // text, cast to string.
            return (string)Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfseRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Same mapping as RecepcionarLoteRpsSincrono, differing only in the operation name.
            return (string)Invoke("ConsultarNfseRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}

namespace proxy_sigp_homolog
{
    /// <summary>
    /// Inherits all three operations and the binding unchanged, so it uses the same SOAP contract
    /// as proxy_sigp.NfseWS.
    /// </summary>
    public class NfseWS : proxy_sigp.NfseWS
    {
    }
}
