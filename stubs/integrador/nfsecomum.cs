// Stand-in for the NFS-e integrator's own nfsecomum: the plug-in interface the host loads plug-ins
// through, its log and its shared routines.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            lock (typeof(Log))
                File.AppendAllText("integrador.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss ") + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        public static void OperacaoNaoImplementada(string operacao)
        {
            throw new NotImplementedException("Operação " + operacao + " não implementada para este provedor.");
        }
    }
}
