/*
 * XML-serializable request types that Program.Main reads from the input file with XmlSerializer
 * and passes to the plugin. Each Beltaro* class wraps one ABRASF-shaped request (lote de RPS,
 * consulta or cancelamento), sometimes alongside an Ambiente string. Public fields map to elements
 * of the same name. A field paired with a *Specified bool follows the XmlSerializer convention:
 * when false the element is left out on write, and on read the flag shows whether it was present.
 * Nothing here validates values.
 */
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// Serialized as a ComplementoServicos wrapper element with one ComplementoServico child
        /// per entry.
        /// </summary>
        [XmlArrayItem("ComplementoServico")]
        public tcInfDeclaracaoPrestacaoServico[] ComplementoServicos;
        public string Ambiente;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        /// <summary>
        /// Id is a child element, not an attribute, because no XmlAttribute marks it; the same
        /// holds for the other Id fields.
        /// </summary>
        public string Id;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Kept apart from ListaRps; nothing here checks that the count matches the array length.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Each RPS appears as an Rps child of a ListaRps wrapper element.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    /// <summary>
    /// Each member names one element that tcCpfCnpj.Item can be written as.
    /// </summary>
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// Only one of Cnpj or Cpf is written. ItemElementName is set from the element found on
        /// read, and must be set before a write, since its default is Cnpj, the first enum member.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoPessoaEmpresa
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPessoaEmpresa Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true; the sbyte codes after it
        /// have no flag and are always written, as 0 when unset.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public class tcInfRps
    {
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte Status;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        public string ItemListaServico;
        /// <summary>
        /// Emitted only when CodigoCnaeSpecified is true, so an unset CNAE does not show up as 0.
        /// </summary>
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public string NumeroProcesso;
    }

    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos is the only value here with no Specified flag, so it is always written;
        /// each of the others is optional.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoPessoaEmpresa IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPessoaEmpresa Prestador;
        public string Protocolo;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
        public string Ambiente;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoPessoaEmpresa Prestador;
        public tcIdentificacaoRps IdentificacaoRps;
    }

    /// <summary>
    /// Has no fields, so XmlSerializer skips any content under this root and the plugin receives an
    /// empty object.
    /// </summary>
    public class BeltaroConsultarNfseEnvio
    {
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
        public string Ambiente;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        /// <summary>
        /// Same element-not-attribute rule as tcLoteRps.Id.
        /// </summary>
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }
}
