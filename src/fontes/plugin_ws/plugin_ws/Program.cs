/*
 * Command-line entry point: args[0] names the operation, args[1] the request XML file, and the
 * optional args[2] a URL. The file is deserialized into the nfsetipos wrapper type for that
 * operation, and the matching plugin_sigp method fills resposta, which is printed to standard
 * output. Any exception is written to standard error and sets exit code 1.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace plugin_ws
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_sigp();
            string resposta = "";
            // With two or fewer arguments the URL is an empty string.
            string url = args.Length > 2 ? args[2] : "";
            try
            {
                // No arguments at all falls through to the usage text.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "Versao":
                        plugin.Versao(ref resposta);
                        break;
                    case "RetornaURLs":
                        string homologacao = "";
                        plugin.RetornaURLs(ref resposta, ref homologacao);
                        // Two outputs printed on two lines: resposta first, then homologacao.
                        resposta += Environment.NewLine + homologacao;
                        break;
                    case "EnviarLoteRps":
                        // args[1] is read without a length check, so a missing file argument
                        // throws IndexOutOfRangeException, which the catch below reports.
                        plugin.BeltaroEnviarLoteRps(LePedido<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        plugin.BeltaroConsultarLoteRps(LePedido<BeltaroConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        plugin.BeltaroConsultarNfseRps(LePedido<BeltaroConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta);
                        break;
                    case "ConsultarNfse":
                        plugin.BeltaroConsultarNfse(LePedido<BeltaroConsultarNfseEnvio>(args[1]), url, null, ref resposta);
                        break;
                    case "CancelarNfse":
                        plugin.BeltaroCancelarNfse(LePedido<BeltaroCancelarNfseEnvio>(args[1]), url, null, ref resposta);
                        break;
                    default:
                        resposta = "uso: plugin_ws <operação> [arquivo.xml] [url]";
                        break;
                }
                Console.WriteLine(resposta);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Erro: " + e.Message);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// The root element must carry T's own name (for example BeltaroEnviarLoteRpsEnvio), since
        /// no XmlRoot renames it; any other root makes Deserialize throw InvalidOperationException.
        /// </summary>
        public static T LePedido<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
