/*
 * Runs the plugin end to end against a local SimplISS service over HTTP. A test writes the
 * provider's settings to complementos/<id>.ini. A helper then loads an example request from an XML
 * file in the working directory, sets the provider id and the RPS or NFS-e numbers, calls the
 * plugin and returns the raw response XML. Primeiro reads single values from those responses and
 * from the batches stored under lotes/<id>.<protocol>, and its null result is how a test asserts
 * that an element is absent. Tests that query or cancel first send a batch, because they use the
 * protocol it returns.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using Xunit;

// The SimplISS stand-in, started once on a free loopback port for the tests that call the service.
public class SimplISS
{
    /// <summary>
    /// Base address of the service; every request in ServicoTests goes to it.
    /// </summary>
    public readonly string Url;

    public SimplISS()
    {
        // Binding to port 0 lets the system choose a free port, and the listener is stopped at
        // once so that the service can take that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        // The service object is not kept; only its port is needed to build Url.
        new simpliss.Servidor(porta);
        Url = "http://localhost:" + porta + "/";
    }
}

// Each test uses a provider of its own, so the settings and the NFS-e it issues stay apart.
public class ServicoTests : IClassFixture<SimplISS>
{
    /// <summary>
    /// Held as IPluginSolucao, so every call in these tests goes through the interface.
    /// </summary>
    readonly IPluginSolucao plugin = new plugins.plugin_simpliss203();
    readonly string url;

    public ServicoTests(SimplISS simpliss)
    {
        url = simpliss.Url;
    }

    /// <summary>
    /// Deserializes a whole file into T; the path is resolved against the working directory, so the
    /// example XML files must be present where the tests run.
    /// </summary>
    static T Ler<T>(string arquivo)
    {
        using (StreamReader leitor = new StreamReader(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }

    /// <summary>
    /// Overwrites the provider's settings with one key=value per line; the directory is created
    /// first because WriteAllLines fails when it does not exist.
    /// </summary>
    static void Configurar(string cnpj, params string[] linhas)
    {
        Directory.CreateDirectory("complementos");
        File.WriteAllLines(Path.Combine("complementos", cnpj + ".ini"), linhas);
    }

    static string Primeiro(string xml, string nome)
    {
        XmlDocument documento = new XmlDocument();
        documento.LoadXml(xml);
        // The "*" namespace matches the local name in any namespace, so prefixed and unprefixed
        // responses both work; InnerText joins all the text below the element.
        XmlNodeList nos = documento.GetElementsByTagName(nome, "*");
        return nos.Count > 0 ? nos[0].InnerText : null;
    }

    // A provider is known by its CPF (11 digits) or its CNPJ.
    static ItemChoiceType Tipo(string cpfCnpj)
    {
        // Any other length, including a 14-digit CNPJ, is sent as CNPJ.
        return cpfCnpj.Length == 11 ? ItemChoiceType.CPF : ItemChoiceType.CNPJ;
    }

    // One batch of the example's RPS, under the given numbers and ids.
    string Enviar(string cnpj, params string[] rps)
    {
        ItemChoiceType tipo = Tipo(cnpj);
        // The header values come from the example, and the provider id and the RPS list are
        // replaced below.
        BeltaroEnviarLoteRpsEnvio envio = Ler<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName = tipo;
        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cnpj;
        // QuantidadeRps is kept equal to the length of the array built next.
        envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = rps.Length;
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[rps.Length];
        for (int i = 0; i < rps.Length; i++)
        {
            // The example is read again for each RPS, so every slot holds its own object; sharing
            // one object would leave every slot with the last number written. Only the first RPS
            // of the example is used.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i] = Ler<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml").EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = rps[i];
            // Numero and Id get the same value; the lot query later shows the Id as I7 for RPS 7.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.Id = rps[i];
            // Only the element kind of each RPS provider follows the batch id, while its Item
            // stays as the example has it.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = tipo;
        }
        string resposta = null;
        // resposta starts as null and receives the service's answer.
        plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
        return resposta;
    }

    string ConsultarLote(string cnpj, string protocolo)
    {
        BeltaroConsultarLoteRpsEnvio envio = Ler<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
        // The element kind must match the id's length, or an 11-digit CPF would be sent under a
        // CNPJ element.
        envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = Tipo(cnpj);
        envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
        envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
        string resposta = null;
        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void GerarNfseGuardaARespostaEOLoteEConsultadoPeloArquivoEDepoisPelaFaixa()
    {
        // The provider is known by its CPF, which the query by range must send as such.
        Configurar("10000000101", "gerarNFSe=sim");
        // Sending 0042 returns a protocol, which also names the stored batch,
        // lotes/10000000101.<protocol>.
        string numero = Primeiro(Enviar("10000000101", "0042"), "Protocolo");
        string guardado = File.ReadAllText(Path.Combine("lotes", "10000000101." + numero));
        Assert.Equal("14.01", Primeiro(guardado, "ItemListaServico"));
        Assert.Equal("5.00", Primeiro(guardado, "ValorIss"));
        Assert.Equal("4520001", Primeiro(guardado, "CodigoCnae"));

        // The stored batch is found, so the answer shows RPS 42, without the leading zeros, under
        // Serie A.
        string doArquivo = ConsultarLote("10000000101", numero);
        Assert.Equal("4", Primeiro(doArquivo, "Situacao"));
        Assert.Equal(numero, Primeiro(doArquivo, "Numero"));
        Assert.Contains("<IdentificacaoRps><Numero>42</Numero><Serie>A</Serie>", doArquivo);

        // With the stored batch deleted, the same query is answered through the range query
        // instead, and the RPS comes back under Serie E.
        File.Delete(Path.Combine("lotes", "10000000101." + numero));
        string daFaixa = ConsultarLote("10000000101", numero);
        Assert.Equal("4", Primeiro(daFaixa, "Situacao"));
        Assert.Equal(numero, Primeiro(daFaixa, "Numero"));
        Assert.Contains("<IdentificacaoRps><Numero>42</Numero><Serie>E</Serie>", daFaixa);
    }

    [Fact]
    public void LoteRecebidoPeloServicoEConsultadoPeloProtocolo()
    {
        // No settings are written for this provider, and two RPS go in one batch; the answer
        // carries NumeroLote 1.
        string recebido = Enviar("10000000000202", "7", "8");
        string protocolo = Primeiro(recebido, "Protocolo");
        Assert.Equal("1", Primeiro(recebido, "NumeroLote"));
        string lote = ConsultarLote("10000000000202", protocolo);
        Assert.Equal("4", Primeiro(lote, "Situacao"));
        Assert.NotNull(Primeiro(lote, "CodigoVerificacao"));
        Assert.Contains("<IdentificacaoRps><Numero>7</Numero><Serie>A</Serie>", lote);
        Assert.Contains("<InfDeclaracaoPrestacaoServico Id=\"I7\"", lote);
        Assert.Contains("<InfDeclaracaoPrestacaoServico Id=\"I8\"", lote);
        Assert.Equal("Centro", Primeiro(lote, "Bairro"));
        Assert.Equal("SC", Primeiro(lote, "Uf"));
        // Null here means that the answer carries no error list.
        Assert.Null(Primeiro(lote, "ListaMensagemRetorno"));
    }

    [Fact]
    public void OMesmoRpsDuasVezesTrazARecusaDoServico()
    {
        Configurar("10000000000303", "gerarNFSe=sim");
        Assert.NotNull(Primeiro(Enviar("10000000000303", "5"), "Protocolo"));
        // The second batch repeats RPS 5, so the answer has error code E10 and no protocol.
        string segunda = Enviar("10000000000303", "5");
        Assert.Equal("E10", Primeiro(segunda, "Codigo"));
        Assert.Null(Primeiro(segunda, "Protocolo"));
    }

    [Fact]
    public void EnviaISSeEnviaCNAENaoDeixamValorIssECodigoCnaeDeFora()
    {
        // With enviaISS=nao and enviaCNAE=nao, ValorIss and CodigoCnae are left out of the stored
        // batch, but ValorServicos is still sent.
        Configurar("10000000000404", "gerarNFSe=sim", "enviaISS=nao", "enviaCNAE=nao");
        string numero = Primeiro(Enviar("10000000000404", "1"), "Protocolo");
        string guardado = File.ReadAllText(Path.Combine("lotes", "10000000000404." + numero));
        Assert.Null(Primeiro(guardado, "ValorIss"));
        Assert.Null(Primeiro(guardado, "CodigoCnae"));
        Assert.Equal("100.00", Primeiro(guardado, "ValorServicos"));
    }

    string ConsultarRps(string cnpj, string rps)
    {
        // Looks up the NFS-e issued for one RPS number of a provider.
        BeltaroConsultarNfseRpsEnvio envio = Ler<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
        envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = rps;
        string resposta = null;
        plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void NfseEncontradaPeloRpsERpsDesconhecidoRecusado()
    {
        Configurar("10000000000505", "gerarNFSe=sim");
        string numero = Primeiro(Enviar("10000000000505", "8"), "Protocolo");
        string emitida = File.ReadAllText(Path.Combine("lotes", "10000000000505." + numero));
        string achada = ConsultarRps("10000000000505", "8");
        Assert.Equal(numero, Primeiro(achada, "Numero"));
        // The NFS-e found through RPS 8 carries the same verification code as the stored batch.
        Assert.Equal(Primeiro(emitida, "CodigoVerificacao"), Primeiro(achada, "CodigoVerificacao"));
        Assert.Contains("<IdentificacaoRps><Numero>8</Numero><Serie>A</Serie>", achada);
        // RPS 9 was never sent, so the query returns error code E4.
        Assert.Equal("E4", Primeiro(ConsultarRps("10000000000505", "9"), "Codigo"));
    }

    [Fact]
    public void FaixaComNumerosDoAnoDevolveAPrimeiraNfse()
    {
        Configurar("10000000000606", "gerarNFSe=sim");
        string primeira = Primeiro(Enviar("10000000000606", "11"), "Protocolo");
        string segunda = Primeiro(Enviar("10000000000606", "12"), "Protocolo");
        BeltaroConsultarNfseEnvio envio = Ler<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
        envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item = "10000000000606";
        // Each number is the four-digit prefix followed by the protocol left-padded with zeros to
        // eight digits. For example, protocol 17 gives a 12-character number ending in 00000017,
        // which the plugin cuts back to 17.
        envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "2026" + primeira.PadLeft(8, '0');
        envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = "2026" + segunda.PadLeft(8, '0');
        string resposta = null;
        plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);
        // Only the first NFS-e in the answer is checked: its number is the first protocol, and its
        // RPS is 11.
        Assert.Equal(primeira, Primeiro(resposta, "Numero"));
        Assert.Contains("<IdentificacaoRps><Numero>11</Numero>", resposta);
    }

    [Fact]
    public void NfseCanceladaEOSegundoCancelamentoRecusado()
    {
        Configurar("10000000000707", "gerarNFSe=sim");
        string numero = Primeiro(Enviar("10000000000707", "3"), "Protocolo");
        BeltaroCancelarNfseEnvio envio = Ler<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = "10000000000707";
        // The NFS-e number takes the same 12-character form as in the range query.
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "2026" + numero.PadLeft(8, '0');
        string cancelada = null, outraVez = null;
        plugin.BeltaroCancelarNfse(envio, url, null, ref cancelada);
        // The same request is sent twice: the first is accepted with a DataHora, and the second is
        // refused with E79.
        plugin.BeltaroCancelarNfse(envio, url, null, ref outraVez);
        Assert.NotNull(Primeiro(cancelada, "DataHora"));
        Assert.Null(Primeiro(cancelada, "ListaMensagemRetorno"));
        Assert.Equal("E79", Primeiro(outraVez, "Codigo"));

        // A provider known by its CPF is cancelled under its Cpf.
        Configurar("10000000707", "gerarNFSe=sim");
        string doCpf = Primeiro(Enviar("10000000707", "3"), "Protocolo");
        // The request object is reused, so the element kind is switched to CPF along with the id
        // and the number.
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = Tipo("10000000707");
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = "10000000707";
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "2026" + doCpf.PadLeft(8, '0');
        string doCpfCancelada = null;
        plugin.BeltaroCancelarNfse(envio, url, null, ref doCpfCancelada);
        Assert.NotNull(Primeiro(doCpfCancelada, "DataHora"));
    }
}
