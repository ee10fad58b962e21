/*
 * Builds a fixed ABRASF-namespaced error response with code E99 for an operation the plugin does
 * not support.
 */
namespace nfsecomum
{
    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            // operacao is concatenated unescaped into both tag names, so "ConsultarNfse" yields a
            // ConsultarNfseResposta root element.
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E99</Codigo>" +
                "<Mensagem>Operação " + operacao + " não implementada para esta solução</Mensagem>" +
                "<Correcao>Verifique a configuração do prestador no configurador</Correcao>" +
                "</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
