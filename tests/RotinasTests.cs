using System.IO;
using System.Xml.Serialization;
using plugins;
using Xunit;

namespace tests
{
    public class RotinasTests
    {
        [Fact]
        public void RetornaItemLista_da_o_item_que_serializa_com_seu_codigo_e_Item0101_para_codigo_desconhecido()
        {
            plugin_sigp plugin = new plugin_sigp();
            nfse_sigp.tcDadosServico servico = new nfse_sigp.tcDadosServico { ItemListaServico = plugin.RetornaItemLista("17.01") };
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(nfse_sigp.tcDadosServico)).Serialize(xml, servico);
            Assert.Contains("<ItemListaServico>17.01</ItemListaServico>", xml.ToString());
            Assert.Equal(nfse_sigp.tsItemListaServico.Item0101, plugin.RetornaItemLista("99.99"));
        }
    }
}
