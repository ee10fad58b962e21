/*
 * Runs plugin_sigp end to end against the local ServidorSigp on port 8086 and checks some
 * conversions directly. A static constructor clears the lotes folder and starts the server once
 * for the class. Each test loads example requests from the exemplos folder, changes RPS or NFS-e
 * numbers, and reads values back from the XML replies. The server keeps issued notes in memory
 * across tests, so the tests that send lots use distinct RPS numbers and do not trigger each
 * other's E10 rejection.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Funcoes;
using nfsecomum;
using nfsetipos;
using plugin_ws;
using plugins;
using Xunit;

namespace tests
{
    public class PluginSigpTests
    {
        /// <summary>
        /// Plain http, so CriaNfseWS attaches no certificate and the tests can pass null.
        /// </summary>
        private const string url = "http://localhost:8086/nfsews/NfseWS";
        private const string pastaLotes = "lotes/11222333000181";
        private readonly IPluginSolucao plugin = new plugin_sigp();
        /// <summary>
        /// Each plugin call in a test overwrites this with the latest reply.
        /// </summary>
        private string resposta = "";

        static PluginSigpTests()
        {
            // Deleting old lots lets file counts start from an empty folder on each run.
            if (Directory.Exists("lotes")) Directory.Delete("lotes", true);
            new sigp.ServidorSigp().Iniciar("http://localhost:8086/");
        }

        private static T Pedido<T>(string operacao)
        {
            return Program.LePedido<T>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplos", operacao + ".xml"));
        }

        /// <summary>
        /// Renumbers the example lot's first two RPS so that each test issues RPS the server has
        /// not seen; the example must hold at least two.
        /// </summary>
        private static BeltaroEnviarLoteRpsEnvio Lote(string primeiro, string segundo)
        {
            BeltaroEnviarLoteRpsEnvio envio = Pedido<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = primeiro;
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = segundo;
            return envio;
        }

        private static BeltaroConsultarNfseRpsEnvio ConsultaRps(string numero)
        {
            BeltaroConsultarNfseRpsEnvio envio = Pedido<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
            return envio;
        }

        /// <summary>
        /// Returns the text of the first element with that local name in any namespace. A missing
        /// element makes the [0] lookup null and fails the test with an exception.
        /// </summary>
        private static string Valor(string xml, string elemento)
        {
            return FunGenericas.CriaXmlDocument(xml).GetElementsByTagName(elemento, "*")[0].InnerText;
        }

        [Fact]
        public void Versao_e_RetornaURLs()
        {
            string homologacao = "";
            plugin.Versao(ref resposta);
            Assert.Equal("2", resposta);
            plugin.RetornaURLs(ref resposta, ref homologacao);
            Assert.Equal("https://janauba.sintesenotafiscal.com.br/nfsews/NfseWS?wsdl", resposta);
            Assert.Equal("https://nfsehomologacao.sintesenotafiscal.com.br/nfsews/NfseWS?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_guarda_o_lote_que_ConsultarLoteRps_e_ConsultarNfseRps_mostram()
        {
            // RPS 2 is listed first, so the server numbers its NFS-e first and RPS 1 receives the
            // next number.
            plugin.BeltaroEnviarLoteRps(Lote("2", "1"), url, null, ref resposta);
            BeltaroConsultarLoteRpsEnvio consultaLote = Pedido<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            consultaLote.ConsultarLoteRpsEnvio.Protocolo = Valor(resposta, "Protocolo");
            plugin.BeltaroConsultarLoteRps(consultaLote, url, null, ref resposta);
            // InnerText joins the children of IdentificacaoRps, so 2A1 is number 2 followed by the
            // example's series and type.
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.Equal("2A1", Valor(resposta, "IdentificacaoRps"));
            string numero = Valor(resposta, "Numero");
            string codigoVerificacao = Valor(resposta, "CodigoVerificacao");
            // The unmodified example query has to name RPS 2, because its reply must repeat the
            // number and verification code from the lot query.
            plugin.BeltaroConsultarNfseRps(Pedido<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps"), url, null, ref resposta);
            Assert.Equal(new[] { numero, codigoVerificacao }, new[] { Valor(resposta, "Numero"), Valor(resposta, "CodigoVerificacao") });
            plugin.BeltaroConsultarNfseRps(ConsultaRps("1"), url, null, ref resposta);
            // RPS 1 came second in the lot, so its NFS-e number is one higher: 5 if RPS 2 got 4.
            Assert.Equal((int.Parse(numero) + 1).ToString(), Valor(resposta, "Numero"));
        }

        [Fact]
        public void EnviarLoteRps_repetido_responde_a_mensagem_do_sigp_e_nao_grava_lote()
        {
            plugin.BeltaroEnviarLoteRps(Lote("11", "12"), url, null, ref resposta);
            int lotes = Directory.GetFiles(pastaLotes).Length;
            // The server answers the repeated RPS with E10 and no CompNfse, so the plugin takes
            // the message branch and writes no lot file.
            plugin.BeltaroEnviarLoteRps(Lote("11", "12"), url, null, ref resposta);
            Assert.Equal("E10", Valor(resposta, "Codigo"));
            Assert.Equal(lotes, Directory.GetFiles(pastaLotes).Length);
        }

        [Fact]
        public void EnviarLoteRps_de_cnpj_sem_envio_sincrono_nao_e_implementado()
        {
            BeltaroEnviarLoteRpsEnvio envio = Pedido<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRps"), resposta);
        }

        [Fact]
        public void ConsultarLoteRps_sem_lote_salvo_ou_fora_de_lotes_responde_E99()
        {
            BeltaroConsultarLoteRpsEnvio envio = Pedido<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            // 999999 names no saved lot and ../x points outside the lots folder; both must answer
            // E99.
            foreach (string protocolo in new[] { "999999", "../x" })
            {
                envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
                plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
                Assert.Equal("E99", Valor(resposta, "Codigo"));
            }
        }

        [Fact]
        public void ConsultarNfseRps_de_rps_nunca_emitido_responde_a_mensagem_do_sigp()
        {
            plugin.BeltaroConsultarNfseRps(ConsultaRps("999"), url, null, ref resposta);
            Assert.Equal("E92", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void ConsultarNfse_recusa_e_indica_as_consultas_por_lote_e_por_rps()
        {
            // The plugin throws instead of replying, and the exception message points to the lot
            // and RPS queries.
            Exception erro = Assert.Throws<NotImplementedException>(() => plugin.BeltaroConsultarNfse(Pedido<BeltaroConsultarNfseEnvio>("ConsultarNfse"), url, null, ref resposta));
            Assert.Contains("por lote ou por rps", erro.Message);
        }

        [Fact]
        public void CancelarNfse_confirma_nfse_emitida_e_recusa_numero_nunca_emitido()
        {
            plugin.BeltaroEnviarLoteRps(Lote("21", "22"), url, null, ref resposta);
            plugin.BeltaroConsultarNfseRps(ConsultaRps("21"), url, null, ref resposta);
            BeltaroCancelarNfseEnvio envio = Pedido<BeltaroCancelarNfseEnvio>("CancelarNfse");
            // Uses the NFS-e issued for RPS 21 in this test, so the cancellation targets a note
            // that the server holds.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Valor(resposta, "Numero");
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            Assert.NotEmpty(Valor(resposta, "DataHora"));
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "99999";
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            Assert.Equal("E79", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void ConverteEnviarLoteRpsEnvio_monta_contato_municipio_de_incidencia_pais_e_endereco_exterior()
        {
            BeltaroEnviarLoteRpsEnvio envio = Pedido<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // Calls the conversion directly, with no server, to inspect the choice and Specified
            // fields before serialization.
            nfse_sigp.tcDeclaracaoPrestacaoServico[] lista = new plugin_sigp().ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps;
            nfse_sigp.tcContato contato = lista[0].InfDeclaracaoPrestacaoServico.TomadorServico.Contato;
            Assert.Equal(new[] { nfse_sigp.ItemsChoiceType.Telefone, nfse_sigp.ItemsChoiceType.Email }, contato.ItemsElementName);
            Assert.Equal(new[] { "38999990000", "maria@example.com" }, contato.Items);
            Assert.Equal(new[] { nfse_sigp.ItemsChoiceType.Email }, lista[1].InfDeclaracaoPrestacaoServico.TomadorServico.Contato.ItemsElementName);
            Assert.True(lista[0].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified);
            Assert.Equal(3135100, lista[0].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia);
            Assert.False(lista[1].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified);
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 4;
            // ComplementoServicos is matched to ListaRps by index: the null entry adds nothing,
            // and the second entry supplies country 249 for the second RPS.
            envio.ComplementoServicos = new[] { null, new tcInfDeclaracaoPrestacaoServico { Servico = new tcDadosServico { CodigoPais = "249" } } };
            // With the taker's state set to EX, the address must become a tcEnderecoExterior that
            // carries the service's country code, 105 here.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = "EX";
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoPais = "105";
            lista = new plugin_sigp().ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps;
            Assert.Equal("249", lista[1].InfDeclaracaoPrestacaoServico.Servico.CodigoPais);
            Assert.Equal("105", ((nfse_sigp.tcEnderecoExterior)lista[0].InfDeclaracaoPrestacaoServico.TomadorServico.Item).CodigoPais);
        }

        [Fact]
        public void RetornaItemLista_da_o_item_que_serializa_com_seu_codigo_e_Item0101_para_codigo_desconhecido()
        {
            plugin_sigp plugin = new plugin_sigp();
            nfse_sigp.tcDadosServico servico = new nfse_sigp.tcDadosServico { ItemListaServico = plugin.RetornaItemLista("17.01") };
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(nfse_sigp.tcDadosServico)).Serialize(xml, servico);
            Assert.Contains("<ItemListaServico>17.01</ItemListaServico>", xml.ToString());
            // An unknown code falls back to the first enum member instead of throwing.
            Assert.Equal(nfse_sigp.tsItemListaServico.Item0101, plugin.RetornaItemLista("99.99"));
        }
    }
}
