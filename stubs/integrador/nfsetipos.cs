// Stand-in for the NFS-e integrator's own request model (nfsetipos): the envelopes the host hands
// to a plug-in and the ABRASF types they hold, with only the members the plug-in reads.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public enum ItemChoiceType { [XmlEnum("Cnpj")] CNPJ, [XmlEnum("Cpf")] CPF }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string)), XmlElement("Cpf", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcCredenciais { public string Usuario; public string Senha; }

    public class tcIdentificacaoPrestador { public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; }

    public class tcIdentificacaoTomador { public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; }

    public class tcIdentificacaoRps { public string Numero; public string Serie; public int Tipo; }

    public class tcInfRps
    {
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public int Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes; public bool ValorDeducoesSpecified;
        public decimal ValorPis; public bool ValorPisSpecified;
        public decimal ValorCofins; public bool ValorCofinsSpecified;
        public decimal ValorInss; public bool ValorInssSpecified;
        public decimal ValorIr; public bool ValorIrSpecified;
        public decimal ValorCsll; public bool ValorCsllSpecified;
        public decimal OutrasRetencoes; public bool OutrasRetencoesSpecified;
        public decimal ValorIss; public bool ValorIssSpecified;
        public decimal Aliquota; public bool AliquotaSpecified;
        public decimal DescontoIncondicionado; public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado; public bool DescontoCondicionadoSpecified;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public int IssRetido;
        public int ResponsavelRetencao;
        public string ItemListaServico;
        public int CodigoCnae; public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public int ExigibilidadeISS;
        public string NumeroProcesso;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio; public bool CodigoMunicipioSpecified;
        public string Uf;
        public string CodigoPais;
        public string Cep;
    }

    public class tcContato { public string Telefone; public string Email; }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public int RegimeEspecialTributacao; public bool RegimeEspecialTributacaoSpecified;
        public int OptanteSimplesNacional;
        public int IncentivoFiscal;
    }

    public class tcDeclaracaoPrestacaoServico { public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico; }

    public class tcLoteRps
    {
        public string Id;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class EnviarLoteRpsEnvio { public tcLoteRps LoteRps; }

    public class ConsultarLoteRpsEnvio { public tcIdentificacaoPrestador Prestador; public string Protocolo; }

    public class ConsultarNfseRpsEnvio { public tcIdentificacaoRps IdentificacaoRps; public tcIdentificacaoPrestador Prestador; }

    public class ConsultarNfseFaixaEnvioFaixa { public string NumeroNfseInicial; public string NumeroNfseFinal; }

    public class ConsultarNfseFaixaEnvio { public tcIdentificacaoPrestador Prestador; public ConsultarNfseFaixaEnvioFaixa Faixa; public string Pagina; }

    public class tcIdentificacaoNfse { public string Numero; public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; public int CodigoMunicipio; }

    public class tcInfPedidoCancelamento { public string Id; public tcIdentificacaoNfse IdentificacaoNfse; public string CodigoCancelamento; }

    public class tcPedidoCancelamento { public tcInfPedidoCancelamento InfPedidoCancelamento; }

    public class CancelarNfseEnvio { public tcPedidoCancelamento Pedido; }

    /// <summary>The provider's own data that the host adds to a batch.</summary>
    public class DadosPrestador { public tcEndereco Endereco; }

    public class ComplementoLote { public DadosPrestador DadosPrestador; }

    public class ComplementoServico { public tcDadosServico Servico; }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        public ComplementoServico[] ComplementoServicos;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public int Ambiente;
        public tcCredenciais Credenciais;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio { public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio; }

    public class BeltaroConsultarNfseEnvio
    {
        public int Ambiente;
        public tcCredenciais Credenciais;
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio { public CancelarNfseEnvio CancelarNfseEnvio; }
}
