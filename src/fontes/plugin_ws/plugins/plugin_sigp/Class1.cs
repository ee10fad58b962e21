/*
 * Adapts the program's generic request objects to the nfse_sigp schema types, serializes them to
 * XML and queries the NFS-e web service through the proxy_sigp or proxy_sigp_homolog client, then
 * rebuilds each answer as an XML string in the ABRASF namespace. Lot sending and lot querying both
 * depend on the provider's "EnvioSincrono" configurator complement. In that mode, sending is
 * delegated to BeltaroEnviarLoteRpsSincrono, and a lot query is answered from a file saved under
 * lotes/<cnpj>/<protocolo>.xml instead of from the service. RPS queries always call the service
 * and copy selected elements from its reply. Failures during the rebuild become a single E99
 * MensagemRetorno carrying the exception message.
 */
using System;
using System.Text;
using nfsetipos;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using Funcoes;

namespace plugins
{
    public partial class plugin_sigp : IPluginSolucao
    {
        /// <summary>
        /// Versao hands out VERSAONOVA. VERSAO only appears in the log lines written at the start
        /// of each query.
        /// </summary>
        private const string VERSAONOVA = "2";
        private const string VERSAO = "v2 03/01/2025";
        /// <summary>
        /// Sent as the header argument of every ConsultarNfseRps call. Its 2.04 matches the versao
        /// that ConverteEnviarLoteRpsEnvio stamps on the lot.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"2.04\"><versaoDados>2.04</versaoDados></cabecalho>";
        /// <summary>
        /// The local protocolo declared in BeltaroConsultarLoteRps shadows this field inside that
        /// method.
        /// </summary>
        private string protocolo;

        /// <summary>
        /// Reports the plugin version "2" through the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Returns the production and homologation WSDL endpoints. The caller chooses one and
        /// passes it back as the url argument of the send and query methods.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {

            producao = "https://janauba.sintesenotafiscal.com.br/nfsews/NfseWS?wsdl";
            homologacao = "https://nfsehomologacao.sintesenotafiscal.com.br/nfsews/NfseWS?wsdl";
        }

        /// <summary>
        /// Has the shape of a remote certificate validation callback. It logs the server
        /// certificate's name and accepts the certificate only when the TLS handshake reported no
        /// policy errors at all.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Lot sending is supported only when the configurator complement "EnvioSincrono", looked
        /// up by the lot's CpfCnpj, equals "sim" in any letter case. Any other value yields the
        /// standard "operation not implemented" response.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string envioSincrono = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnvioSincrono");
            if (envioSincrono.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);
            }
            else resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRps");
        }

        /// <summary>
        /// Serializes and logs the converted query and prepares both service clients. In
        /// synchronous mode it answers from the locally stored lot file. If the mode is off, or the
        /// file has no Numero element, resposta keeps whatever value the caller passed in.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigp BeltaroConsultarLoteRps " + VERSAO);
            string envioSincrono = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "EnvioSincrono");
            nfse_sigp.ConsultarLoteRpsEnvio consultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio);
            // The 512000 is only the initial capacity. MemoryStream grows as needed, and its
            // Length gives the exact serialized size read back below.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_sigp.ConsultarLoteRpsEnvio));
            serializer.Serialize(stream, consultarLoteRpsEnvio);
            // The stream must be rewound after Serialize, or Read would start at the end and copy
            // nothing.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] myBytes = new byte[stream.Length];
            stream.Read(myBytes, 0, (int)stream.Length);
            string xmlNFSe = Encoding.UTF8.GetString(myBytes);
            Log.WriteLine("ENVIO convertido\r\n" + xmlNFSe);

            XmlDocument doc = FunGenericas.CriaXmlDocument(xmlNFSe);
            proxy_sigp.NfseWS nfseWS = new proxy_sigp.NfseWS();
            proxy_sigp_homolog.NfseWS nfseWS_homolog = new proxy_sigp_homolog.NfseWS();
            nfseWS.Url = url;
            nfseWS_homolog.Url = url;
            // A client certificate is attached only to the production client, and only for https
            // URLs when one was supplied. The homologation client never receives it.
            if (url.StartsWith("https") && certificado != null)
            {
                nfseWS.ClientCertificates.Add(certificado);
            }
            // The protocol is used as the file name, so the lot must have been stored earlier
            // under the same CNPJ and protocol.
            if (envioSincrono.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                string protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;
                string cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                string xmlnfse = "";
                try
                {
                    // CaminhoArquivoLote throws UnauthorizedAccessException for paths that leave
                    // the lot folder. That exception, a missing file and bad XML all end in the
                    // catch below.
                    using (StreamReader sr = new StreamReader(CaminhoArquivoLote(cnpj, protocolo)))
                    {
                        xmlnfse = sr.ReadToEnd();
                    }
                    XmlDocument docnfse = new XmlDocument();
                    docnfse.LoadXml(xmlnfse);
                    // Passing "*" as the namespace matches these elements in any namespace. Only
                    // the first match of each list is used below.
                    var numeroNodeList = docnfse.GetElementsByTagName("Numero", "*");
                    var serieNodeList = docnfse.GetElementsByTagName("Serie", "*");
                    var codigoVerificacaoNodeList = docnfse.GetElementsByTagName("CodigoVerificacao", "*");
                    var dataemissao = docnfse.GetElementsByTagName("DataEmissao", "*");
                    if ((numeroNodeList != null) && (numeroNodeList.Count > 0))
                    {
                        // The stored DataEmissao must match this exact format with milliseconds
                        // and offset, for example "2024-05-10T14:30:00.000-03:00", or ParseExact
                        // throws. The one formatted value is reused for the NFS-e date, the RPS
                        // date and Competencia.
                        string datahora = FormatDateTime(dataemissao[0].InnerText, "yyyy-MM-dd'T'HH:mm:ss.fffzzz");
                        // Reports Situacao 4 with the NFS-e data taken from the stored file. RPS
                        // Tipo and Status are fixed at 1. The RPS number is the text of the first
                        // child of the first IdentificacaoRps.
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
                            "<Numero>" + numeroNodeList[0].InnerText + "</Numero>" +
                            "<CodigoVerificacao>" + codigoVerificacaoNodeList[0].InnerText + "</CodigoVerificacao>" +
                            "<DataEmissao>" + datahora + "</DataEmissao>" +
                            "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                            "<Numero>" + docnfse.GetElementsByTagName("IdentificacaoRps", "*")[0].FirstChild.InnerText + "</Numero>" +
                            "<Serie>" + serieNodeList[0].InnerText + "</Serie>" +
                            "<Tipo>1</Tipo></IdentificacaoRps>" +
                            "<DataEmissao>" + datahora + "</DataEmissao>" +
                            "<Status>1</Status></Rps>" +
                            "<Competencia>" + datahora + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                        // Returning here skips the final RESPOSTA log line.
                        return;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine("[ConsultarLoteRpsResposta] \n" + e.Message);
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    sb.AppendLine("<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                    sb.AppendLine("<Situacao>1</Situacao>");
                    sb.AppendLine("<ListaMensagemRetorno>");
                    sb.AppendLine("<MensagemRetorno>");
                    sb.AppendLine("<Codigo>E99</Codigo>");
                    sb.AppendLine("<Mensagem>Erro de exceção no plugin_sigp</Mensagem>");
                    sb.AppendFormat("<Correcao>{0}</Correcao>", e.Message).AppendLine();
                    sb.AppendLine("</MensagemRetorno>");
                    sb.AppendLine("</ListaMensagemRetorno>");
                    sb.AppendLine("</ConsultarLoteRpsResposta>");
                    resposta = sb.ToString();
                }
            }
            // Reached only when the file branch did not return early, so resposta may still hold
            // the caller's value or the E99 error text.
            Log.WriteLine("RESPOSTA\r\n" + resposta);
        }

        /// <summary>
        /// Converts and serializes the query, then calls the homologation client when Ambiente is
        /// "h" (any case) and the production client otherwise. The service reply is rewritten into
        /// a ConsultarNfseRpsResposta.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigp BeltaroConsultarNfseRps " + VERSAO);

            nfse_sigp.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio);
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_sigp.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, consultarNfseRpsEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] myBytes = new byte[stream.Length];
            stream.Read(myBytes, 0, (int)stream.Length);
            string xmlNFSe = Encoding.UTF8.GetString(myBytes);
            Log.WriteLine("ENVIO convertido\r\n" + xmlNFSe);

            XmlDocument doc = FunGenericas.CriaXmlDocument(xmlNFSe);
            proxy_sigp.NfseWS nfseWS = new proxy_sigp.NfseWS();
            proxy_sigp_homolog.NfseWS nfseWS_homolog = new proxy_sigp_homolog.NfseWS();
            nfseWS.Url = url;
            nfseWS_homolog.Url = url;
            if (url.StartsWith("https") && certificado != null)
            {
                nfseWS.ClientCertificates.Add(certificado);
            }
            // The raw reply is logged before parsing, so it stays in the log even when the rebuild
            // below throws.
            string retorno = envio.Ambiente.Equals("h", StringComparison.OrdinalIgnoreCase) ? nfseWS_homolog.ConsultarNfseRps(CABECALHO, xmlNFSe) : nfseWS.ConsultarNfseRps(CABECALHO, xmlNFSe);
            Log.WriteLine("RESPOSTA\r\n" + retorno);
            try
            {
                XmlDocument docRetorno = new XmlDocument();
                docRetorno.LoadXml(retorno);
                var compNfseNode = docRetorno.GetElementsByTagName("CompNfse", "*");
                var numeroNodeList = docRetorno.GetElementsByTagName("Numero", "*");
                var codigoVerificacaoNodeList = docRetorno.GetElementsByTagName("CodigoVerificacao", "*");
                var dataemissao = docRetorno.GetElementsByTagName("DataEmissao", "*");
                var serieNodeList = docRetorno.GetElementsByTagName("Serie", "*");
                // The presence of any CompNfse element is what marks success. Without one, the
                // reply is treated as a list of error messages.
                if (compNfseNode.Count > 0)
                {
                    // Uses the second DataEmissao in document order, in the form
                    // "yyyy-MM-dd-HH:mm". For example, "2024-05-10-14:30" becomes
                    // "2024-05-10T14:30:00".
                    string datahora = FormatDateTime(dataemissao[1].InnerText, "yyyy-MM-dd-HH:mm");
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse>" +
                        "<Numero>" + numeroNodeList[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + codigoVerificacaoNodeList[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + datahora + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                        "<Numero>" + (numeroNodeList.Count > 2 ? numeroNodeList[2].InnerText : numeroNodeList[1].InnerText) + "</Numero>" +
                        "<Serie>" + serieNodeList[0].InnerText + "</Serie>" +
                        "<Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + datahora + "</DataEmissao>" +
                        "<Status>1</Status></Rps>" +
                        "<Competencia>" + datahora + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                else
                {
                    // Each MensagemRetorno contributes its first three children as Codigo,
                    // Mensagem and Correcao, in that order. When a third child is missing, the
                    // null-conditional yields null and AppendFormat writes an empty Correcao.
                    var mensagemRetorno = docRetorno.GetElementsByTagName("MensagemRetorno", "*");
                    var listaRetorno = docRetorno.GetElementsByTagName("ListaMensagemRetorno", "*");
                    StringBuilder sb = new StringBuilder();

                    sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>");
                    if (listaRetorno.Count > 0 && listaRetorno[0].HasChildNodes && mensagemRetorno.Count > 0)
                    {
                        foreach (XmlNode nodeMsg in mensagemRetorno)
                        {
                            sb.AppendFormat("<MensagemRetorno><Codigo>{0}</Codigo><Mensagem>{1}</Mensagem><Correcao>{2}</Correcao></MensagemRetorno>", nodeMsg.ChildNodes.Item(0).InnerText, nodeMsg.ChildNodes.Item(1).InnerText, nodeMsg.ChildNodes.Item(2)?.InnerText);
                        }
                    }
                    else
                    {
                        // Used when the reply has no non-empty ListaMensagemRetorno, so the caller
                        // still receives a well-formed error.
                        sb.AppendFormat("<MensagemRetorno><Codigo>{0}</Codigo><Mensagem>{1}</Mensagem><Correcao>{2}</Correcao></MensagemRetorno>", "E99", "Retorno vazio da prefeitura", "Verificar log");
                    }

                    sb.AppendLine("\n</ListaMensagemRetorno></ConsultarNfseRpsResposta>");
                    resposta = sb.ToString();
                }
            }
            catch (Exception e)
            {
                // Same E99 shape as in the lot query, including Situacao 1. Malformed replies,
                // unexpected date formats and missing nodes all end here.
                Log.WriteLine("[ConsultarNfseRpsResposta] \n" + e.Message);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sb.AppendLine("<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                sb.AppendLine("<Situacao>1</Situacao>");
                sb.AppendLine("<ListaMensagemRetorno>");
                sb.AppendLine("<MensagemRetorno>");
                sb.AppendLine("<Codigo>E99</Codigo>");
                sb.AppendLine("<Mensagem>Erro de exceção no plugin_sigp</Mensagem>");
                sb.AppendFormat("<Correcao>{0}</Correcao>", e.Message).AppendLine();
                sb.AppendLine("</MensagemRetorno>");
                sb.AppendLine("</ListaMensagemRetorno>");
                sb.AppendLine("</ConsultarNfseRpsResposta>");
                resposta = sb.ToString();
            }
        }

        /// <summary>
        /// Always throws. The message directs callers to the lot query or the RPS query.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigp BeltaroConsultarNfse " + VERSAO);
            throw new NotImplementedException("BeltaroConsultarNfse não implementado, utilize a consulta por lote ou por rps");
        }

        /// <summary>
        /// Builds the nfse_sigp lot from the generic one, with version fixed at 2.04. Both ListaRps
        /// and ComplementoServicos in the original are indexed up to QuantidadeRps, so each needs
        /// at least that many entries.
        /// </summary>
        public nfse_sigp.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_sigp.EnviarLoteRpsEnvio envio = new nfse_sigp.EnviarLoteRpsEnvio();
            envio.LoteRps = new nfse_sigp.tcLoteRps();
            envio.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            envio.LoteRps.versao = "2.04";
            envio.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            envio.LoteRps.Prestador = new nfse_sigp.tcIdentificacaoPessoaEmpresa();
            envio.LoteRps.Prestador.CpfCnpj = new nfse_sigp.tcCpfCnpj();
            // Only an explicit Cnpj choice maps to Cnpj. Every other choice value becomes Cpf.
            envio.LoteRps.Prestador.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sigp.ItemChoiceType.Cnpj : nfse_sigp.ItemChoiceType.Cpf;
            envio.LoteRps.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            envio.LoteRps.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            envio.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            envio.LoteRps.ListaRps = new nfse_sigp.tcDeclaracaoPrestacaoServico[envio.LoteRps.QuantidadeRps];
            for (int x = 0; x < envio.LoteRps.QuantidadeRps; x++)
            {
                envio.LoteRps.ListaRps[x] = new nfse_sigp.tcDeclaracaoPrestacaoServico();
                envio.LoteRps.ListaRps[x].InfDeclaracaoPrestacaoServico = new nfse_sigp.tcInfDeclaracaoPrestacaoServico();
                nfse_sigp.tcInfDeclaracaoPrestacaoServico informacoesServico = envio.LoteRps.ListaRps[x].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInformacoesServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[x].InfDeclaracaoPrestacaoServico;

                informacoesServico.Rps = new nfse_sigp.tcInfRps();
                nfse_sigp.tcInfRps rpsInfo = informacoesServico.Rps;
                nfsetipos.tcInfRps rps = origInformacoesServico.Rps;
                informacoesServico.Competencia = origInformacoesServico.Competencia;
                informacoesServico.Servico = new nfse_sigp.tcDadosServico();
                nfse_sigp.tcDadosServico servico = informacoesServico.Servico;
                nfsetipos.tcDadosServico origservico = origInformacoesServico.Servico;

                rpsInfo.Id = rps.Id;
                rpsInfo.IdentificacaoRps = new nfse_sigp.tcIdentificacaoRps();
                rpsInfo.IdentificacaoRps.Numero = rps.IdentificacaoRps.Numero;
                rpsInfo.IdentificacaoRps.Serie = rps.IdentificacaoRps.Serie;
                rpsInfo.IdentificacaoRps.Tipo = rps.IdentificacaoRps.Tipo;
                rpsInfo.DataEmissao = rps.DataEmissao;
                rpsInfo.Status = rps.Status;
                // The substituted RPS is never forwarded, and Intermediario is likewise cleared at
                // the end of the loop.
                rpsInfo.RpsSubstituido = null;

                informacoesServico.RegimeEspecialTributacaoSpecified = origInformacoesServico.RegimeEspecialTributacaoSpecified;
                informacoesServico.RegimeEspecialTributacao = origInformacoesServico.RegimeEspecialTributacao;
                informacoesServico.OptanteSimplesNacional = origInformacoesServico.OptanteSimplesNacional;
                informacoesServico.IncentivoFiscal = origInformacoesServico.IncentivoFiscal;

                servico.Valores = new nfse_sigp.tcValoresDeclaracaoServico();
                nfse_sigp.tcValoresDeclaracaoServico valores = servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origservico.Valores;

                valores.ValorServicos = origValores.ValorServicos;
                valores.ValorDeducoes = origValores.ValorDeducoes;
                valores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                valores.ValorPis = origValores.ValorPis;
                valores.ValorPisSpecified = origValores.ValorPisSpecified;
                valores.ValorCofins = origValores.ValorCofins;
                valores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                valores.ValorInss = origValores.ValorInss;
                valores.ValorInssSpecified = origValores.ValorInssSpecified;
                valores.ValorIr = origValores.ValorIr;
                valores.ValorIrSpecified = origValores.ValorIrSpecified;
                valores.ValorCsll = origValores.ValorCsll;
                valores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                valores.OutrasRetencoes = origValores.OutrasRetencoes;
                valores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                valores.ValorIss = origValores.ValorIss;
                valores.ValorIssSpecified = origValores.ValorIssSpecified;
                valores.Aliquota = origValores.Aliquota;
                valores.AliquotaSpecified = origValores.AliquotaSpecified;
                valores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                valores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                valores.DescontoCondicionado = origValores.DescontoCondicionado;
                valores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;

                servico.IssRetido = origservico.IssRetido;
                servico.ResponsavelRetencao = origservico.ResponsavelRetencao;
                // Converts the dotted list item text into the schema enum, falling back to
                // Item0101 when it does not match.
                servico.ItemListaServico = RetornaItemLista(origservico.ItemListaServico);
                servico.CodigoCnaeSpecified = origservico.CodigoCnaeSpecified;
                servico.CodigoCnae = origservico.CodigoCnae;
                servico.CodigoTributacaoMunicipio = origservico.CodigoTributacaoMunicipio;
                servico.Discriminacao = origservico.Discriminacao;
                servico.CodigoMunicipio = origservico.CodigoMunicipio;
                servico.CodigoPais = origservico.CodigoPais;
                servico.ExigibilidadeISS = origservico.ExigibilidadeISS;
                // MunicipioIncidencia is emitted only for ExigibilidadeISS 1, 6 or 7, and then
                // takes the service's CodigoMunicipio.
                servico.MunicipioIncidenciaSpecified = false;
                if (origservico.ExigibilidadeISS == 1 || origservico.ExigibilidadeISS == 6 || origservico.ExigibilidadeISS == 7)
                {
                    servico.MunicipioIncidenciaSpecified = true;
                    servico.MunicipioIncidencia = origservico.CodigoMunicipio;
                }
                servico.NumeroProcesso = origservico.NumeroProcesso;

                informacoesServico.Prestador = new nfse_sigp.tcIdentificacaoPessoaEmpresa();
                informacoesServico.Prestador.CpfCnpj = new nfse_sigp.tcCpfCnpj();
                informacoesServico.Prestador.CpfCnpj.ItemElementName = origInformacoesServico.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sigp.ItemChoiceType.Cnpj : nfse_sigp.ItemChoiceType.Cpf;
                informacoesServico.Prestador.CpfCnpj.Item = origInformacoesServico.Prestador.CpfCnpj.Item;
                informacoesServico.Prestador.InscricaoMunicipal = origInformacoesServico.Prestador.InscricaoMunicipal;
                informacoesServico.TomadorServico = new nfse_sigp.tcDadosTomador();
                nfse_sigp.tcDadosTomador tomador = informacoesServico.TomadorServico;
                nfsetipos.tcDadosTomador origtomador = origInformacoesServico.Tomador;
                if (origtomador.IdentificacaoTomador != null)
                {
                    tomador.IdentificacaoTomador = new nfse_sigp.tcIdentificacaoPessoaEmpresa();
                    if (origtomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomador.IdentificacaoTomador.CpfCnpj = new nfse_sigp.tcCpfCnpj();
                        tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origtomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sigp.ItemChoiceType.Cnpj : nfse_sigp.ItemChoiceType.Cpf;
                        tomador.IdentificacaoTomador.CpfCnpj.Item = origtomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    tomador.IdentificacaoTomador.InscricaoMunicipal = origtomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                tomador.RazaoSocial = origtomador.RazaoSocial;
                // For ExigibilidadeISS 4, a non-null country from the matching ComplementoServicos
                // entry replaces the country copied earlier.
                if (origservico.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[x].Servico.CodigoPais != null) servico.CodigoPais = orig.ComplementoServicos[x].Servico.CodigoPais;
                }
                if (origtomador.Endereco != null)
                {
                    // A UF of "EX" produces a foreign address holding only the country code. In
                    // that case, a non-null service CodigoPais is written back to the service,
                    // replacing any value set from ComplementoServicos above.
                    if (origtomador.Endereco.Uf.ToUpper().Equals("EX"))
                    {
                        servico.CodigoMunicipio = origservico.CodigoMunicipio;
                        if (origservico.CodigoPais != null) servico.CodigoPais = origservico.CodigoPais;
                        nfse_sigp.tcEnderecoExterior eex = new nfse_sigp.tcEnderecoExterior();
                        eex.CodigoPais = origservico.CodigoPais.ToString().Trim();
                        tomador.Item = eex;
                    }
                    else
                    {
                        nfse_sigp.tcEndereco endereco = new nfse_sigp.tcEndereco();
                        endereco.Endereco = origtomador.Endereco.Endereco;
                        endereco.Numero = origtomador.Endereco.Numero;
                        endereco.Complemento = origtomador.Endereco.Complemento;
                        endereco.Bairro = origtomador.Endereco.Bairro;
                        endereco.CodigoMunicipio = origtomador.Endereco.CodigoMunicipio;
                        endereco.Uf = origtomador.Endereco.Uf;
                        endereco.Cep = origtomador.Endereco.Cep;
                        tomador.Item = endereco;
                    }
                }
                // Sizes the contact choice arrays from null checks. With both telephone and email
                // set, Items becomes [telefone, email]. With only one set, that value occupies
                // slot 0. With neither set, no Contato is created.
                int contLenght = 0;
                if (origtomador.Contato.Telefone != null || origtomador.Contato.Email != null)
                {
                    if (origtomador.Contato.Telefone != null && origtomador.Contato.Email != null)
                    {
                        contLenght = 2;
                    }
                    else
                    {
                        contLenght = 1;
                    }
                }
                if (contLenght != 0)
                {
                    tomador.Contato = new nfse_sigp.tcContato();
                    tomador.Contato.Items = new string[contLenght];
                    tomador.Contato.ItemsElementName = new nfse_sigp.ItemsChoiceType[contLenght];
                    if (!String.IsNullOrEmpty(origtomador.Contato.Telefone))
                    {
                        tomador.Contato.ItemsElementName[0] = nfse_sigp.ItemsChoiceType.Telefone;
                        tomador.Contato.Items[0] = origtomador.Contato.Telefone;
                    }
                    if (!String.IsNullOrEmpty(origtomador.Contato.Email))
                    {
                        // With a single slot, the email takes index 0. Otherwise index 0 is
                        // already held by the telephone.
                        if (contLenght == 1)
                        {
                            tomador.Contato.ItemsElementName[0] = nfse_sigp.ItemsChoiceType.Email;
                            tomador.Contato.Items[0] = origtomador.Contato.Email;
                        }
                        else
                        {
                            tomador.Contato.ItemsElementName[1] = nfse_sigp.ItemsChoiceType.Email;
                            tomador.Contato.Items[1] = origtomador.Contato.Email;
                        }
                    }
                }
                informacoesServico.Intermediario = null;
            }

            return envio;
        }

        /// <summary>
        /// Copies the provider identification and protocol into the schema type used for the lot
        /// query.
        /// </summary>
        public nfse_sigp.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_sigp.ConsultarLoteRpsEnvio conLoteRps = new nfse_sigp.ConsultarLoteRpsEnvio();
            conLoteRps.Prestador = new nfse_sigp.tcIdentificacaoPessoaEmpresa();
            conLoteRps.Prestador.CpfCnpj = new nfse_sigp.tcCpfCnpj();
            conLoteRps.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sigp.ItemChoiceType.Cnpj : nfse_sigp.ItemChoiceType.Cpf;
            conLoteRps.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            conLoteRps.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            conLoteRps.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return conLoteRps;
        }

        /// <summary>
        /// Copies the provider and the RPS number, series and type into the schema type used for
        /// the RPS query.
        /// </summary>
        public nfse_sigp.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_sigp.ConsultarNfseRpsEnvio conNfseRps = new nfse_sigp.ConsultarNfseRpsEnvio();
            conNfseRps.Prestador = new nfse_sigp.tcIdentificacaoPessoaEmpresa();
            conNfseRps.Prestador.CpfCnpj = new nfse_sigp.tcCpfCnpj();
            conNfseRps.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sigp.ItemChoiceType.Cnpj : nfse_sigp.ItemChoiceType.Cpf;
            conNfseRps.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            conNfseRps.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            conNfseRps.IdentificacaoRps = new nfse_sigp.tcIdentificacaoRps();
            conNfseRps.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            conNfseRps.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            conNfseRps.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return conNfseRps;

        }

        /// <summary>
        /// Copies the cancellation request's Id, NFS-e identification and CodigoCancelamento into
        /// the nfse_sigp cancellation type.
        /// </summary>
        public nfse_sigp.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_sigp.CancelarNfseEnvio cancNfse = new nfse_sigp.CancelarNfseEnvio();
            cancNfse.Pedido = new nfse_sigp.tcPedidoCancelamento();
            cancNfse.Pedido.InfPedidoCancelamento = new nfse_sigp.tcInfPedidoCancelamento();
            cancNfse.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_sigp.tcIdentificacaoNfse();
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_sigp.tcCpfCnpj();
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sigp.ItemChoiceType.Cnpj : nfse_sigp.ItemChoiceType.Cpf;
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            cancNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            cancNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            return cancNfse;
        }

        /// <summary>
        /// Strips the dots and adds the "Item" prefix, so "14.01" becomes "Item1401", which is then
        /// looked up case-sensitively in the enum. A name the enum does not define logs a message
        /// and returns Item0101.
        /// </summary>
        public nfse_sigp.tsItemListaServico RetornaItemLista(string itemlista){
            itemlista = "Item" + itemlista.Replace(".", "");
            nfse_sigp.tsItemListaServico retorno;
            bool executou = Enum.TryParse(itemlista, out retorno);
            if (executou) return retorno;
            else {
                Log.WriteLine("[RetornaItemLista]Retornado valor default " + nfse_sigp.tsItemListaServico.Item0101);
                return nfse_sigp.tsItemListaServico.Item0101;
            }
        }

        /// <summary>
        /// Resolves the path against the current working directory. It requires the CNPJ folder to
        /// sit directly in lotes and the file directly in that folder, comparing
        /// case-insensitively. A protocolo of "../x" resolves into lotes itself, fails the second
        /// check and throws.
        /// </summary>
        private static string CaminhoArquivoLote(string cnpj, string protocolo)
        {
            string pastaLotes = Path.GetFullPath("lotes");
            string pastaCnpj = Path.GetFullPath("lotes/" + cnpj);
            string arquivo = Path.GetFullPath("lotes/" + cnpj + "/" + protocolo + ".xml");
            if (!String.Equals(Path.GetDirectoryName(pastaCnpj), pastaLotes, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(Path.GetDirectoryName(arquivo), pastaCnpj, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Caminho de lote inválido");
            }
            return arquivo;
        }

        /// <summary>
        /// ParseExact with the invariant culture throws FormatException when the text does not
        /// match the format. The output keeps whole seconds and drops fractions and offset. An
        /// input that carries an offset is first converted to the machine's local time, so the
        /// printed hour depends on that machine's time zone.
        /// </summary>
        public static string FormatDateTime(string originalString, string inputFormat)
        {
            DateTime dateTime = DateTime.ParseExact(originalString, inputFormat, CultureInfo.InvariantCulture);
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

    }
}
