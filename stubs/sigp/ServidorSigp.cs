// Stand-in do serviço NfseWS do SIGP, que não se alcança daqui: um pequeno substituto que serve o contrato SOAP
// escrito no topo de src/fontes/plugin_ws/plugins/plugin_sigp/proxy_sigp.cs, emite as NFS-e dos lotes que recebe,
// guarda-as em memória e responde às consultas e aos cancelamentos, com a hora de Brasília (-03:00).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace sigp
{
    public class ServidorSigp
    {
        private static readonly XNamespace NFSE = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace WS = "http://nfse.abrasf.org.br";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Nota> notas = new List<Nota>();
        private int protocolos;

        private class Nota
        {
            public string Prestador;
            public string Rps;
            public string Numero;
            public XElement CompNfse;
        }

        public static void Main(string[] args)
        {
            new ServidorSigp().Iniciar(args[0]);
            Console.WriteLine("SIGP (stand-in) atendendo em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
            listener.BeginGetContext(Atender, null);
        }

        private void Atender(IAsyncResult resultado)
        {
            HttpListenerContext contexto = listener.EndGetContext(resultado);
            listener.BeginGetContext(Atender, null);
            XElement operacao = XDocument.Load(contexto.Request.InputStream).Descendants(SOAP + "Body").First().Elements().First();
            XElement dados = XElement.Parse(operacao.Elements().First(e => e.Name.LocalName == "nfseDadosMsg").Value);
            string prestador = dados.Descendants(NFSE + "CpfCnpj").First().Elements().First().Value;
            XElement saida;
            lock (notas)
            {
                switch (operacao.Name.LocalName)
                {
                    case "RecepcionarLoteRpsSincrono":
                        saida = RecepcionarLote(dados.Element(NFSE + "LoteRps"), prestador);
                        break;
                    case "ConsultarNfseRps":
                        Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Rps == ChaveRps(dados.Element(NFSE + "IdentificacaoRps")));
                        saida = nota == null ? Mensagem("ConsultarNfseRpsResposta", "E92", "RPS não encontrado para o prestador", null)
                            : new XElement(NFSE + "ConsultarNfseRpsResposta", nota.CompNfse);
                        break;
                    default:
                        saida = Cancelar(dados.Descendants(NFSE + "IdentificacaoNfse").First(), prestador);
                        break;
                }
            }
            XElement envelope = new XElement(SOAP + "Envelope", new XElement(SOAP + "Body",
                new XElement(WS + (operacao.Name.LocalName + "Response"), new XElement(WS + "outputXML", saida.ToString()))));
            byte[] corpo = Encoding.UTF8.GetBytes(envelope.ToString());
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        private XElement RecepcionarLote(XElement lote, string prestador)
        {
            List<XElement> declaracoes = lote.Descendants(NFSE + "InfDeclaracaoPrestacaoServico").ToList();
            if (declaracoes.Any(d => notas.Any(n => n.Prestador == prestador && n.Rps == ChaveRps(d.Descendants(NFSE + "IdentificacaoRps").First()))))
            {
                return Mensagem("EnviarLoteRpsSincronoResposta", "E10", "RPS já enviado pelo prestador", null);
            }
            XElement listaNfse = new XElement(NFSE + "ListaNfse");
            foreach (XElement declaracao in declaracoes)
            {
                XElement rps = declaracao.Element(NFSE + "Rps");
                Nota nota = new Nota { Prestador = prestador, Rps = ChaveRps(rps.Element(NFSE + "IdentificacaoRps")) };
                nota.Numero = (notas.Count(n => n.Prestador == prestador) + 1).ToString();
                nota.CompNfse = new XElement(NFSE + "CompNfse", new XElement(NFSE + "Nfse", new XElement(NFSE + "InfNfse",
                    new XElement(NFSE + "Numero", nota.Numero),
                    new XElement(NFSE + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()),
                    new XElement(NFSE + "DataEmissao", Agora().ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz")),
                    new XElement(NFSE + "DeclaracaoPrestacaoServico", new XElement(NFSE + "InfDeclaracaoPrestacaoServico",
                        new XElement(NFSE + "Rps", rps.Element(NFSE + "IdentificacaoRps"), Data(rps.Element(NFSE + "DataEmissao")), rps.Element(NFSE + "Status")),
                        Data(declaracao.Element(NFSE + "Competencia")),
                        declaracao.Element(NFSE + "Servico"))))));
                listaNfse.Add(nota.CompNfse);
                notas.Add(nota);
            }
            return new XElement(NFSE + "EnviarLoteRpsSincronoResposta",
                new XElement(NFSE + "NumeroLote", lote.Element(NFSE + "NumeroLote").Value),
                new XElement(NFSE + "DataRecebimento", Agora().ToString("yyyy-MM-dd'T'HH:mm:ss")),
                new XElement(NFSE + "Protocolo", ++protocolos),
                listaNfse);
        }

        private XElement Cancelar(XElement identificacaoNfse, string prestador)
        {
            Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == identificacaoNfse.Element(NFSE + "Numero").Value);
            if (nota == null)
            {
                return Mensagem("CancelarNfseResposta", "E79", "NFS-e não encontrada para o prestador", "Confira o número da NFS-e");
            }
            XElement cancelamento = new XElement(NFSE + "NfseCancelamento", new XElement(NFSE + "Confirmacao", new XElement(NFSE + "DataHora", Agora().ToString("yyyy-MM-dd'T'HH:mm:ss"))));
            nota.CompNfse.Add(cancelamento);
            return new XElement(NFSE + "CancelarNfseResposta", new XElement(NFSE + "RetCancelamento", cancelamento));
        }

        private static string ChaveRps(XElement identificacaoRps)
        {
            return string.Join("/", identificacaoRps.Elements().Select(e => e.Value));
        }

        private static DateTimeOffset Agora()
        {
            return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-3));
        }

        private static XElement Data(XElement data)
        {
            return new XElement(data.Name, data.Value.Substring(0, 10) + "-03:00");
        }

        private static XElement Mensagem(string raiz, string codigo, string mensagem, string correcao)
        {
            return new XElement(NFSE + raiz, new XElement(NFSE + "ListaMensagemRetorno", new XElement(NFSE + "MensagemRetorno",
                new XElement(NFSE + "Codigo", codigo), new XElement(NFSE + "Mensagem", mensagem), correcao == null ? null : new XElement(NFSE + "Correcao", correcao))));
        }
    }
}
