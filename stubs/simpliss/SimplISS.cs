// Stand-in for the SimplISS ABRASF 2.03 web service: answers the six SOAP operations the plug-in
// calls at http://localhost:<port>/, issuing, finding and cancelling NFS-e kept in memory while
// it runs. Start: mono SimplISS.exe <port>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace simpliss
{
    public class Servidor
    {
        const string NS = "http://www.abrasf.org.br/nfse.xsd";

        class Nfse
        {
            public long Numero;
            public string Prestador, Rps, Serie, Tipo, CodigoVerificacao, DataEmissao, Declaracao, Cancelamento;
        }

        readonly List<Nfse> notas = new List<Nfse>();
        readonly Dictionary<string, List<Nfse>> lotes = new Dictionary<string, List<Nfse>>();
        readonly HttpListener listener = new HttpListener();

        public static void Main(string[] args)
        {
            new Servidor(int.Parse(args[0]));
            Console.WriteLine("SimplISS stand-in at http://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(int porta)
        {
            listener.Prefixes.Add("http://localhost:" + porta + "/");
            listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        void Atender()
        {
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                XmlDocument envelope = new XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                XmlNode operacao = envelope.DocumentElement.SelectSingleNode("*[local-name()='Body']/*");
                string saida = Responder(operacao.LocalName, operacao["nfseDadosMsg", operacao.NamespaceURI].InnerText);
                byte[] corpo = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                    + operacao.LocalName + "Response xmlns=\"" + operacao.NamespaceURI + "\"><outputXML>" + SecurityElement.Escape(saida)
                    + "</outputXML></" + operacao.LocalName + "Response></soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        static string Valor(XmlNode no, params string[] caminho)
        {
            foreach (string nome in caminho)
                no = no?[nome, NS];
            return no?.InnerText.Trim();
        }

        // A provider is its document's element and number, so a Cpf is never taken for a Cnpj.
        static string Prestador(XmlNode cpfCnpj)
        {
            return cpfCnpj.FirstChild.LocalName + " " + cpfCnpj.InnerText.Trim();
        }

        // Numbers are compared as numbers, so "00000007" is 7.
        static long Numero(string texto)
        {
            return long.Parse(texto);
        }

        static Nfse PorRps(string prestador, XmlNode identificacaoRps)
        {
            return new Nfse { Prestador = prestador, Rps = Valor(identificacaoRps, "Numero"), Serie = Valor(identificacaoRps, "Serie"), Tipo = Valor(identificacaoRps, "Tipo") };
        }

        static bool MesmoRps(Nfse nota, Nfse outra)
        {
            return nota.Prestador == outra.Prestador && Numero(nota.Rps) == Numero(outra.Rps) && nota.Serie == outra.Serie && Numero(nota.Tipo) == Numero(outra.Tipo);
        }

        static string Resposta(string raiz, string conteudo)
        {
            return "<" + raiz + " xmlns=\"" + NS + "\">" + conteudo + "</" + raiz + ">";
        }

        static string Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return Resposta(raiz, "<ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem
                + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></ListaMensagemRetorno>");
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        static string CompNfse(IEnumerable<Nfse> lista)
        {
            return string.Concat(lista.Select(n => "<CompNfse><Nfse versao=\"2.03\"><InfNfse Id=\"N" + n.Numero + "\"><Numero>" + n.Numero
                + "</Numero><CodigoVerificacao>" + n.CodigoVerificacao + "</CodigoVerificacao><DataEmissao>" + n.DataEmissao
                + "</DataEmissao><DeclaracaoPrestacaoServico>" + n.Declaracao + "</DeclaracaoPrestacaoServico></InfNfse></Nfse>"
                + n.Cancelamento + "</CompNfse>"));
        }

        string Responder(string operacao, string dadosMsg)
        {
            string raiz = operacao == "RecepcionarLoteRps" ? "EnviarLoteRpsResposta" : operacao + "Resposta";
            try
            {
                XmlDocument dados = new XmlDocument();
                dados.LoadXml(dadosMsg.TrimStart('\ufeff'));
                XmlElement envio = dados.DocumentElement;
                switch (operacao)
                {
                    case "GerarNfse":
                    case "RecepcionarLoteRps":
                        return Emitir(envio, raiz);
                    case "ConsultarLoteRps":
                        List<Nfse> lote;
                        if (!lotes.TryGetValue(Valor(envio, "Protocolo"), out lote))
                            return Erro(raiz, "E86", "Protocolo " + Valor(envio, "Protocolo") + " nao encontrado.", "Confira o protocolo devolvido no envio do lote.");
                        return Resposta(raiz, "<Situacao>4</Situacao><ListaNfse>" + CompNfse(lote) + "</ListaNfse>");
                    case "ConsultarNfseRps":
                        Nfse procurada = PorRps(Prestador(envio["Prestador", NS]["CpfCnpj", NS]), envio["IdentificacaoRps", NS]);
                        Nfse nota = notas.FirstOrDefault(n => MesmoRps(n, procurada));
                        if (nota == null)
                            return Erro(raiz, "E4", "RPS " + procurada.Rps + " nao encontrado.", "Confira o numero, a serie e o tipo do RPS.");
                        return Resposta(raiz, CompNfse(new[] { nota }));
                    case "ConsultarNfseFaixa":
                        string prestador = Prestador(envio["Prestador", NS]["CpfCnpj", NS]);
                        long inicial = Numero(Valor(envio, "Faixa", "NumeroNfseInicial")), final = Numero(Valor(envio, "Faixa", "NumeroNfseFinal"));
                        List<Nfse> faixa = notas.Where(n => n.Prestador == prestador && n.Numero >= inicial && n.Numero <= final).ToList();
                        if (faixa.Count == 0)
                            return Erro(raiz, "E11", "Nenhuma NFS-e entre " + inicial + " e " + final + ".", "Confira a faixa de numeros.");
                        return Resposta(raiz, "<ListaNfse>" + CompNfse(faixa) + "</ListaNfse>");
                    case "CancelarNfse":
                        XmlNode pedido = envio["Pedido", NS];
                        prestador = Prestador(pedido["InfPedidoCancelamento", NS]["IdentificacaoNfse", NS]["CpfCnpj", NS]);
                        long numero = Numero(Valor(pedido, "InfPedidoCancelamento", "IdentificacaoNfse", "Numero"));
                        nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == numero);
                        if (nota == null)
                            return Erro(raiz, "E78", "NFS-e " + numero + " nao encontrada.", "Confira o numero da NFS-e.");
                        if (nota.Cancelamento != null)
                            return Erro(raiz, "E79", "NFS-e " + numero + " ja cancelada.", "Nenhuma.");
                        nota.Cancelamento = "<NfseCancelamento><Confirmacao><Pedido>" + pedido.InnerXml + "</Pedido><DataHora>" + Agora() + "</DataHora></Confirmacao></NfseCancelamento>";
                        return Resposta(raiz, "<RetCancelamento>" + nota.Cancelamento + "</RetCancelamento>");
                }
                return Erro(raiz, "E999", "Operacao " + operacao + " desconhecida.", "Nenhuma.");
            }
            catch (Exception ex)
            {
                return Erro(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada: " + SecurityElement.Escape(ex.Message), "Envie um XML dentro do schema.");
            }
        }

        // GerarNfse issues the NFS-e of its one RPS; RecepcionarLoteRps those of every RPS of the
        // batch, under a new protocol. An RPS already issued refuses the whole request.
        string Emitir(XmlElement envio, string raiz)
        {
            List<Nfse> novas = new List<Nfse>();
            foreach (XmlElement inf in envio.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NS))
            {
                Nfse nova = PorRps(Prestador(inf["Prestador", NS]["CpfCnpj", NS]), inf["Rps", NS]["IdentificacaoRps", NS]);
                nova.Declaracao = inf.OuterXml;
                if (notas.Concat(novas).Any(n => MesmoRps(n, nova)))
                    return Erro(raiz, "E10", "RPS " + nova.Rps + " serie " + nova.Serie + " ja emitido.", "Consulte a NFS-e deste RPS.");
                novas.Add(nova);
            }
            foreach (Nfse nova in novas)
            {
                nova.Numero = notas.Count + 1;
                nova.DataEmissao = Agora();
                using (SHA1 sha1 = SHA1.Create())
                    nova.CodigoVerificacao = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(nova.Prestador + nova.Numero + nova.DataEmissao + nova.Declaracao))).Replace("-", "").Substring(0, 9);
                notas.Add(nova);
            }
            if (raiz == "GerarNfseResposta")
                return Resposta(raiz, "<ListaNfse>" + CompNfse(novas) + "</ListaNfse>");
            string protocolo = Guid.NewGuid().ToString("N");
            lotes[protocolo] = novas;
            return Resposta(raiz, "<NumeroLote>" + Valor(envio, "LoteRps", "NumeroLote") + "</NumeroLote><DataRecebimento>" + Agora()
                + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo>");
        }
    }
}
