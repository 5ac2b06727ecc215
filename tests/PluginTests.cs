/*
 * Checks plugin_simpliss203 without a running service: the version and URLs it reports, the
 * unimplemented synchronous batch send, the lookup of a state code, and how a query by NFS-e range
 * is converted before it is sent.
 */
using System;
using nfse_simpliss203;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// One plugin instance per test, since xUnit builds a new test class object for every test, so
    /// nothing carries over between them.
    /// </summary>
    readonly plugin_simpliss203 plugin = new plugin_simpliss203();

    [Fact]
    public void VersaoERetornaURLs()
    {
        // Versao and RetornaURLs are called through IPluginSolucao and fill ref parameters; these
        // start as null, so the asserts show that values were written.
        IPluginSolucao host = plugin;
        string versao = null, producao = null, homologacao = null;
        host.Versao(ref versao);
        host.RetornaURLs(ref producao, ref homologacao);
        Assert.Equal("2", versao);
        Assert.StartsWith("https://", producao);
        Assert.StartsWith("https://", homologacao);
    }

    [Fact]
    public void EnviarLoteRpsSincronoNaoImplementadoENadaMuda()
    {
        IPluginSolucao host = plugin;
        string resposta = "como veio";
        // The call must throw without touching the response: resposta keeps its incoming text, and
        // the exception message names the operation.
        NotImplementedException ex = Assert.Throws<NotImplementedException>(() =>
            host.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "http://localhost:1/", null, 1, 0, ref resposta));
        Assert.Contains("EnviarLoteRpsSincrono", ex.Message);
        Assert.Equal("como veio", resposta);
    }

    [Fact]
    public void RetornaUFAceitaMinusculasECaiEmACQuandoDesconhecida()
    {
        Assert.Equal(tsUf.SP, plugin.RetornaUF("sp"));
        // Lowercase codes are matched, and an unknown code such as XX falls back to AC instead of
        // throwing.
        Assert.Equal(tsUf.AC, plugin.RetornaUF("XX"));
    }

    /// <summary>
    /// Builds a generic range query for one provider CNPJ, with the given first and last NFS-e
    /// numbers.
    /// </summary>
    static nfsetipos.ConsultarNfseFaixaEnvio Faixa(string inicial, string final)
    {
        return new nfsetipos.ConsultarNfseFaixaEnvio
        {
            Prestador = new nfsetipos.tcIdentificacaoPrestador { CpfCnpj = new nfsetipos.tcCpfCnpj { Item = "11222333000181" } },
            Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = inicial, NumeroNfseFinal = final }
        };
    }

    [Fact]
    public void ConsultaPorFaixaCortaOAnoSoQuandoOsDoisNumerosPassamDe11Caracteres()
    {
        // Both numbers have 12 characters, so the four-character year prefix is dropped and
        // 202600000123 becomes 123.
        nfse_simpliss203.ConsultarNfseFaixaEnvio cortada = plugin.ConverteConsultarNfseEnvio(Faixa("202600000123", "202600000125"));
        Assert.Equal("123", cortada.Faixa.NumeroNfseInicial);
        Assert.Equal("125", cortada.Faixa.NumeroNfseFinal);
        // The first number has only 11 characters, so neither number is cut, even though the final
        // one has 12.
        nfse_simpliss203.ConsultarNfseFaixaEnvio inteira = plugin.ConverteConsultarNfseEnvio(Faixa("20260000012", "202600000125"));
        Assert.Equal("20260000012", inteira.Faixa.NumeroNfseInicial);
        Assert.Equal("202600000125", inteira.Faixa.NumeroNfseFinal);
    }
}
