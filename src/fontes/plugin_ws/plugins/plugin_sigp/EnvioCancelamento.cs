/*
 * Sends RPS lots to the SIGP web service synchronously and cancels NFS-e there. Each request is
 * converted to the nfse_sigp types and turned into XML by Serializa. It then goes with CABECALHO
 * to a SOAP proxy that CriaNfseWS points at the given URL and environment. A lot reply holding
 * CompNfse is saved to disk under its protocol, reduced to an ABRASF EnviarLoteRpsResposta, and
 * leaves its protocol in the protocolo field. Other replies have their messages copied out, and a
 * caught exception becomes an E99 reply from RespostaExcecao.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;
using nfsecomum;
using Funcoes;

namespace plugins
{
    public partial class plugin_sigp
    {
        /// <summary>
        /// Only the web call is retried. With tentativa 1 and tentativas 3, failures on calls 1 and
        /// 2 recurse; on call 3 the filter no longer matches and the outer catch answers E99.
        /// </summary>
        private void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativa, int tentativas, ref string resposta)
        {
            Log.WriteLine("plugin_sigp BeltaroEnviarLoteRpsSincrono " + VERSAO + " tentativa " + tentativa + " de " + tentativas);
            // Conversion and serialization run outside every try, so their exceptions reach the
            // caller rather than an E99 reply, and they are redone on each retry.
            string xmlNFSe = Serializa(ConverteEnviarLoteRpsEnvio(envio));
            try
            {
                string retorno;
                try
                {
                    retorno = CriaNfseWS(envio.Ambiente, url, certificado).RecepcionarLoteRpsSincrono(CABECALHO, xmlNFSe);
                }
                catch (Exception e) when (tentativa < tentativas)
                {
                    Log.WriteLine("[EnviarLoteRpsResposta] \n" + e.Message);
                    // The nested call fills resposta and logs it, so this level returns at once.
                    BeltaroEnviarLoteRpsSincrono(envio, url, certificado, tentativa + 1, tentativas, ref resposta);
                    return;
                }
                Log.WriteLine("RESPOSTA\r\n" + retorno);
                XmlDocument docRetorno = FunGenericas.CriaXmlDocument(retorno);
                // Any CompNfse anywhere in the reply counts as success.
                if (docRetorno.GetElementsByTagName("CompNfse", "*").Count > 0)
                {
                    // If Protocolo, NumeroLote or DataRecebimento is missing, the [0] lookup is
                    // null and InnerText throws, which the outer catch turns into E99.
                    protocolo = docRetorno.GetElementsByTagName("Protocolo", "*")[0].InnerText;
                    string arquivo = CaminhoArquivoLote(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, protocolo);
                    // File.WriteAllText does not create folders, so the lot's directory is made
                    // first; the raw reply is stored whole.
                    Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
                    File.WriteAllText(arquivo, retorno);
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<NumeroLote>" + docRetorno.GetElementsByTagName("NumeroLote", "*")[0].InnerText + "</NumeroLote>" +
                        "<DataRecebimento>" + docRetorno.GetElementsByTagName("DataRecebimento", "*")[0].InnerText + "</DataRecebimento>" +
                        "<Protocolo>" + protocolo + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    XmlNodeList mensagemRetorno = docRetorno.GetElementsByTagName("MensagemRetorno", "*");
                    StringBuilder sb = new StringBuilder("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>");
                    foreach (XmlNode nodeMsg in mensagemRetorno)
                    {
                        // Codigo and Mensagem are taken by position as the first two children.
                        // Item(2) is null when Correcao is absent, and AppendFormat writes that
                        // null as empty text.
                        sb.AppendFormat("<MensagemRetorno><Codigo>{0}</Codigo><Mensagem>{1}</Mensagem><Correcao>{2}</Correcao></MensagemRetorno>", nodeMsg.ChildNodes.Item(0).InnerText, nodeMsg.ChildNodes.Item(1).InnerText, nodeMsg.ChildNodes.Item(2)?.InnerText);
                    }
                    if (mensagemRetorno.Count == 0)
                    {
                        // A reply with neither notes nor messages still yields one message, so the
                        // list is never empty.
                        sb.Append("<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Retorno vazio da prefeitura</Mensagem><Correcao>Verificar log</Correcao></MensagemRetorno>");
                    }
                    resposta = sb.Append("</ListaMensagemRetorno></EnviarLoteRpsResposta>").ToString();
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("[EnviarLoteRpsResposta] \n" + e.Message);
                resposta = RespostaExcecao("EnviarLoteRpsResposta", e.Message);
            }
            Log.WriteLine("RESPOSTA\r\n" + resposta);
        }

        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigp BeltaroCancelarNfse " + VERSAO);
            string xmlNFSe = Serializa(ConverteCancelarNfseEnvio(envio));
            try
            {
                // The service's reply is returned as received, without reshaping or retry.
                resposta = CriaNfseWS(envio.Ambiente, url, certificado).CancelarNfse(CABECALHO, xmlNFSe);
            }
            catch (Exception e)
            {
                Log.WriteLine("[CancelarNfseResposta] \n" + e.Message);
                resposta = RespostaExcecao("CancelarNfseResposta", e.Message);
            }
            Log.WriteLine("RESPOSTA\r\n" + resposta);
        }

        private static proxy_sigp.NfseWS CriaNfseWS(string ambiente, string url, X509Certificate2 certificado)
        {
            // Only "h", in any case, picks the homologation proxy; any other value goes to
            // production, and a null ambiente throws.
            proxy_sigp.NfseWS nfseWS = ambiente.Equals("h", StringComparison.OrdinalIgnoreCase) ? new proxy_sigp_homolog.NfseWS() : new proxy_sigp.NfseWS();
            nfseWS.Url = url;
            // A URL that does not begin with lowercase https skips certificate handling, so
            // certificado may be null there. The validation callback is set on ServicePointManager
            // and so applies to the whole process.
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                if (certificado != null) nfseWS.ClientCertificates.Add(certificado);
            }
            return nfseWS;
        }

        private static string Serializa(object envio)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(envio.GetType()).Serialize(stream, envio);
            string xmlNFSe = Encoding.UTF8.GetString(stream.ToArray());
            Log.WriteLine("ENVIO convertido\r\n" + xmlNFSe);
            return xmlNFSe;
        }

        private static string RespostaExcecao(string raiz, string mensagem)
        {
            // Has the same shape as a rejected lot: one E99 MensagemRetorno under the given root,
            // with the exception text in Correcao.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + raiz + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_sigp</Mensagem><Correcao>" + mensagem + "</Correcao>" +
                "</MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }
    }
}
