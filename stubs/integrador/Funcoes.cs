// Stand-in for the NFS-e integrator's own configurator: a provider's settings are the lines
// "chave=valor" of complementos/<cpfCnpj>.ini under the working directory.
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
        {
            string arquivo = Path.Combine("complementos", cpfCnpj + ".ini");
            if (File.Exists(arquivo))
                foreach (string linha in File.ReadAllLines(arquivo))
                {
                    int igual = linha.IndexOf('=');
                    if (igual > 0 && linha.Substring(0, igual).Trim() == chave)
                        return linha.Substring(igual + 1).Trim();
                }
            return "";
        }
    }
}
