// The README's example host: creates the plug-in through IPluginSolucao as the integrator does,
// reads the request file into the operation's envelope, calls the operation with no certificate
// and prints the reply, or the message of what the call threw.
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

class Exemplo
{
    /// <summary>
    /// The using closes the file even when Deserialize throws; a file whose root element does not
    /// match T throws InvalidOperationException, which Main reports.
    /// </summary>
    static T Ler<T>(string arquivo)
    {
        using (StreamReader leitor = new StreamReader(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }

    /// <summary>
    /// Exit codes: 0 with the reply printed, 1 when reading the request or the call threw, 2 for no
    /// operation or an unknown one.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("uso: Exemplo.exe <operacao> [requisicao.xml] [url]");
            return 2;
        }
        IPluginSolucao plugin = new plugins.plugin_simpliss203();
        string resposta = "", homologacao = "", url = args.Length > 2 ? args[2] : "http://localhost:8090/";
        // Versao and RetornaURLs need no request file; for the others a missing one makes args[1]
        // throw IndexOutOfRangeException, reported below with exit code 1.
        try
        {
            switch (args[0])
            {
                case "Versao": plugin.Versao(ref resposta); break;
                case "RetornaURLs":
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Ler<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, 1, 0, ref resposta); break;
                case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Ler<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, ref resposta); break;
                case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Ler<BeltaroConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta); break;
                case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Ler<BeltaroConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta); break;
                case "ConsultarNfse": plugin.BeltaroConsultarNfse(Ler<BeltaroConsultarNfseEnvio>(args[1]), url, null, ref resposta); break;
                case "CancelarNfse": plugin.BeltaroCancelarNfse(Ler<BeltaroCancelarNfseEnvio>(args[1]), url, null, ref resposta); break;
                default:
                    Console.WriteLine("operacao desconhecida: " + args[0]);
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }
        Console.WriteLine(resposta);
        return 0;
    }
}
