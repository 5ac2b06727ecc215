/*
 * Adapts the integrator's generic NFS-e requests to the ABRASF 2.03 web service reached through
 * NfseService, and adapts its replies back. Each Beltaro operation converts its input with a
 * Converte method and serializes it in the ABRASF namespace. It then posts the request with the
 * fixed CABECALHO header and either returns the reply unchanged or rebuilds it as an ABRASF
 * response string. The per-provider setting gerarNFSe changes how batches work: sending issues one
 * NFS-e through GerarNfse and keeps that reply in a file under lotes. The batch query then reads
 * that file back or falls back to a number-range query. The ServicePointManager settings made here
 * apply to the whole process, so each call that sets them also affects later HTTP calls.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Funcoes;
using nfsecomum;
using nfsetipos;
using proxy_prod;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao and holds no instance fields. Each call works only from its
    /// arguments, the constants below, the provider settings read through FunGenericas and the
    /// shared lotes directory.
    /// </summary>
    public class plugin_simpliss203 : IPluginSolucao
    {
        /// <summary>
        /// Versao answers with this value. It is separate from VERSAO, which is only written into
        /// log lines.
        /// </summary>
        private const string VERSAONOVA = "2";

		/// <summary>
		/// Written into the log line at the start of each Beltaro operation.
		/// </summary>
		private const string VERSAO = "v2 22/05/2025";

		/// <summary>
		/// Written into the versao attribute of the LoteRps built for RecepcionarLoteRps. The other
		/// requests carry the layout version only through CABECALHO.
		/// </summary>
		private const string VERSAO_ABRASF = "2.03";

        /// <summary>
        /// Passed as the header argument of every NfseService operation in this class. It names
        /// layout version 2.03 both in the attribute and in versaoDados.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao =\"2.03\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><versaoDados>2.03</versaoDados></cabecalho>";

        private const string NAMESPACE = "http://nfse.abrasf.org.br";

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://wshomologacaoabrasf1.simplissweb.com.br/nfseservice.svc?wsdl";
            homologacao = "https://wshomologacaoabrasf1.simplissweb.com.br/nfseservice.svc?wsdl";
        }

        /// <summary>
        /// Server certificate check installed by ChamarServico. It logs the presented certificate's
        /// name and accepts the TLS connection only when the platform reports no policy errors,
        /// such as a name mismatch, a chain failure or a missing certificate.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_simpliss203 BeltaroEnviarLoteRpsSincrono " + VERSAO);
            Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// With gerarNFSe = sim the first RPS is issued through GerarNfse, the reply is kept as
        /// lotes/&lt;CpfCnpj&gt;.&lt;Numero&gt; and the NFS-e number is answered as the protocol, which
        /// BeltaroConsultarLoteRps reads back. Otherwise the batch goes through RecepcionarLoteRps.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_simpliss203 BeltaroEnviarLoteRps " + VERSAO);
            // This CpfCnpj is the key for the provider settings and also the first part of the
            // kept file name. BeltaroConsultarLoteRps must therefore use the same value, read
            // through Prestador.CpfCnpj.
            string cpfCnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            // Any value other than "sim", with case ignored, sends the whole batch through
            // RecepcionarLoteRps and returns the service reply with only its byte-order mark
            // removed.
            if (!Funcoes.FunGenericas.BuscaComplementosConfigurador(cpfCnpj, "gerarNFSe").Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                resposta = ChamarServico(ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio), url, certificado, (servico, xml) => servico.RecepcionarLoteRps(CABECALHO, xml));
                return;
            }
            // Only ListaRps[0] is converted, so no other RPS of the batch is sent on this path.
            // Conversion and transport happen before the try, so their exceptions reach the caller
            // rather than becoming E99.
            string retorno = ChamarServico(ConverteGerarNfseEnvio(envio), url, certificado, (servico, xml) => servico.GerarNfse(CABECALHO, xml));
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(retorno);
                XmlNodeList listaMensagemRetorno = xmlDocument.GetElementsByTagName("ListaMensagemRetorno", "*");
                // A reply counts as an error only when ListaMensagemRetorno has children. The
                // first Codigo, Mensagem and Correcao anywhere in the reply are passed on. If one
                // of them is absent, the null node throws and the catch answers E99.
                if (listaMensagemRetorno.Count > 0 && listaMensagemRetorno[0].HasChildNodes)
                {
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + xmlDocument.GetElementsByTagName("Codigo", "*")[0].InnerText + "</Codigo><Mensagem>" + xmlDocument.GetElementsByTagName("Mensagem", "*")[0].InnerText + "</Mensagem><Correcao>" + xmlDocument.GetElementsByTagName("Correcao", "*")[0].InnerText + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    return;
                }
                // The first Numero in document order is taken as the new NFS-e number and serves
                // as both the file-name suffix and the protocol. For CpfCnpj 12345678000199 and
                // number 57, the reply is kept as lotes/12345678000199.57 and Protocolo is 57.
                string numero = xmlDocument.GetElementsByTagName("Numero", "*")[0].InnerText;
                // The lotes directory is relative to the process's current directory.
                // CreateDirectory does nothing if it already exists, and WriteAllText replaces a
                // file kept earlier under the same name.
                Directory.CreateDirectory("lotes");
                File.WriteAllText(Path.Combine("lotes", cpfCnpj + "." + numero), retorno);
                // NumeroLote is copied from the request and DataRecebimento is the NFS-e
                // DataEmissao. This gives the caller a batch-style answer for a single issued
                // note.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" + xmlDocument.GetElementsByTagName("DataEmissao", "*")[0].InnerText + "</DataRecebimento><Protocolo>" + numero + "</Protocolo></EnviarLoteRpsResposta>";
            }
            catch (Exception ex)
            {
                // Reply parsing, file writing and element lookup failures are all answered as an
                // E99 message carrying ex.Message, instead of propagating.
                Log.WriteLine("Nota com erro: catch " + ex.Message);
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verificar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Cancels an NFS-e through the service's CancelarNfse; resposta is its reply.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_simpliss203 BeltaroCancelarNfse " + VERSAO);
            resposta = ChamarServico(ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio), url, certificado, (servico, xml) => servico.CancelarNfse(CABECALHO, xml));
        }

        /// <summary>
        /// Serializes the request in the ABRASF namespace, posts it with CABECALHO through the given
        /// NfseService operation and returns the reply without a leading byte-order mark.
        /// </summary>
        private string ChamarServico(object envio, string url, X509Certificate2 certificado, Func<NfseService, string, string> operacao)
        {
            // The empty prefix maps to the ABRASF namespace, so the root and its children are
            // written without a prefix. The serializer is built from the runtime type, so each
            // converted request object can pass through here.
            XmlSerializerNamespaces xmlSerializerNamespaces = new XmlSerializerNamespaces();
            xmlSerializerNamespaces.Add(string.Empty, "http://www.abrasf.org.br/nfse.xsd");
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(envio.GetType()).Serialize(stream, envio, xmlSerializerNamespaces);
            // ToArray copies the whole buffer regardless of the stream position, so no rewind is
            // needed before decoding as UTF-8.
            string xml = Encoding.UTF8.GetString(stream.ToArray());
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            NfseService nfseService = new NfseService();
            nfseService.Url = url;
            // With Expect100Continue off, POSTs send the body at once instead of first waiting for
            // a 100 Continue from the server.
            ServicePointManager.Expect100Continue = false;
            // Allows TLS 1.0, 1.1 and 1.2. Because ServicePointManager is global, the setting
            // stays in force for later connections in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The callback is global as well. After a call through here it also covers
            // BeltaroConsultarNfseRps and BeltaroConsultarNfse, which build their own NfseService
            // without setting it.
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            // The client certificate is attached only when the URL starts with "https". The
            // comparison is case-sensitive, so an upper-case scheme is called without the
            // certificate.
            if (url.StartsWith("https"))
            {
                nfseService.ClientCertificates.Add(certificado);
            }
            // The delegate picks the SOAP operation. Each caller passes CABECALHO as the header
            // and the serialized request as the data.
            string retorno = operacao(nfseService, xml);
            Log.WriteLine("RESPOSTA\r\n" + retorno);
            // Removes a leading U+FEFF byte-order mark so XmlDocument.LoadXml can parse the reply.
            // The copy written to the log still has it.
            return retorno.TrimStart('\ufeff');
        }

		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			// With the provider's "gerarNFSe" setting equal to "sim", ignoring case, the batch was
			// sent as a single NFS-e and is answered from the kept file or a number-range query.
			// For any other value the service's own batch query answers.
			string conf = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "gerarNFSe");
			if(conf.Equals("sim", StringComparison.OrdinalIgnoreCase))
			{
				Log.WriteLine("plugin_simpliss203 BeltaroConsultarLoteRps " + VERSAO);
				String arq = string.Empty;
				
				try{
					// Rebuilds the name written by BeltaroEnviarLoteRps, with Protocolo in the
					// place of the NFS-e number, which was returned as the protocol at send time.
					string nomeArquivo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
					// A missing file leaves arq empty and is not an error; the range query below
					// answers instead.
					if(File.Exists(Path.Combine("lotes", nomeArquivo))) {
						StreamReader sr = new StreamReader(Path.Combine("lotes", nomeArquivo));
						arq = sr.ReadToEnd();
						Log.WriteLine("RESPOSTA ARQUIVO:\n" + arq);
						sr.Close();
					}
				}
				catch(IOException ea){
					// File access errors are answered as a ConsultarLoteRpsResposta with Situacao
					// 1, and the service is not queried.
					resposta = GerarRespostaErroConsultarLote("E99", "Erro ao carregar arquivo: " + ea.Message, "Verificar Log do integrador para identificar erro.");
					return;
				}
				catch(Exception ea){
					resposta = GerarRespostaErroConsultarLote("E99", ea.Message, "Verificar Log do integrador para identificar erro.");
					return;
				}
				// ProcessarXmlConsultarLote returns a non-empty string on each of its paths. Once
				// the file has content its answer is final, so the range query runs only when the
				// file is missing or empty.
				if(!string.IsNullOrEmpty(arq))
				{
					resposta = ProcessarXmlConsultarLote(arq);
					if(!string.IsNullOrEmpty(resposta))
						return;
				}
				// Rewrites the batch query as a range query whose first and last number are both
				// the protocol. Environment and credentials are carried over, and Pagina is left
				// null.
				BeltaroConsultarNfseEnvio beltaroConsultarNfseEnvio = new BeltaroConsultarNfseEnvio
				{
					Ambiente = envio.Ambiente,
					Credenciais = new tcCredenciais
					{
						Senha = envio.Credenciais.Senha,
						Usuario = envio.Credenciais.Usuario
					},
					ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio
					{
						Prestador = new tcIdentificacaoPrestador
						{
							InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal,
							CpfCnpj = new tcCpfCnpj
							{
								ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName,
								Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item
							}
						},
						Pagina = null,
						Faixa = new ConsultarNfseFaixaEnvioFaixa
						{
							NumeroNfseInicial = envio.ConsultarLoteRpsEnvio.Protocolo,
							NumeroNfseFinal = envio.ConsultarLoteRpsEnvio.Protocolo
						}
					}
				};
				// The call writes into this method's resposta by reference. If the caller passed a
				// non-empty resposta and the range query finds no Numero, that earlier value is
				// what gets parsed below.
				BeltaroConsultarNfse(beltaroConsultarNfseEnvio, url, certificado, ref resposta);
				if (!string.IsNullOrEmpty(resposta))
				{
					// BeltaroConsultarNfse has already rewritten the service reply into a
					// ConsultarNfseFaixaResposta. That rewritten reply is parsed again here into
					// the batch-reply shape.
					resposta = ProcessarXmlConsultarLote(resposta);
				}
				else
				{
					// E99 with Situacao 1 marks a range query that gave back nothing to convert.
					resposta = GerarRespostaErroConsultarLote("E99", "Resposta vazia da consulta via serviço.", "Verificar Log do integrador para identificar erro.");
				}
			}
			else
			{
				Log.WriteLine("plugin_simpliss203 BeltaroConsultarLoteRps " + VERSAO);
				// Without gerarNFSe, the protocol is the service's own batch protocol and its
				// ConsultarLoteRps reply is returned as the service sent it, minus the byte-order
				// mark.
				resposta = ChamarServico(ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio), url, certificado, (servico, xml) => servico.ConsultarLoteRps(CABECALHO, xml));
			}
		}

		/// <summary>
		/// Queries an NFS-e by its RPS identification and rebuilds the reply as a minimal
		/// ConsultarNfseRpsResposta holding one CompNfse, or as an error list. It does its own
		/// serialization and transport instead of using ChamarServico, and it does not install the
		/// certificate callback.
		/// </summary>
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_simpliss203 BeltaroConsultarNfseRps " + VERSAO);
			nfse_simpliss203.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
			XmlSerializerNamespaces xmlSerializerNamespaces = new XmlSerializerNamespaces();
			xmlSerializerNamespaces.Add(string.Empty, "http://www.abrasf.org.br/nfse.xsd");
			// 512000 is only the initial capacity; the MemoryStream grows if the serialized
			// request is larger.
			Stream stream = new MemoryStream(512000);
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_simpliss203.ConsultarNfseRpsEnvio));
			xmlSerializer.Serialize(stream, consultarNfseRpsEnvio, xmlSerializerNamespaces);
			// Serialize leaves the position at the end, so the stream is rewound. The single Read
			// then gets all bytes because a MemoryStream returns everything it holds in one call.
			stream.Seek(0L, SeekOrigin.Begin);
			byte[] array = new byte[stream.Length];
			stream.Read(array, 0, (int)stream.Length);
			string xml = Encoding.UTF8.GetString(array);
			Log.WriteLine("ENVIO convertido\r\n" + xml);
			NfseService nfseService = new NfseService();
			nfseService.Url = url;
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			if (url.StartsWith("https"))
			{
				nfseService.ClientCertificates.Add(certificado);
			}
			// The service call sits outside the try, so SOAP and network failures reach the caller
			// as exceptions rather than as an E99 reply.
			string retorno = nfseService.ConsultarNfseRps(CABECALHO, xml);
			Log.WriteLine("RESPOSTA\r\n" + retorno);
			try{
				retorno = retorno.TrimStart('\ufeff');
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(retorno);
				// The "*" namespace wildcard finds elements by local name, whatever prefix the
				// service uses.
				XmlNodeList xmlDataEmissao = xmlDocument.GetElementsByTagName("DataEmissao", "*");
				XmlNodeList xmlNumero = xmlDocument.GetElementsByTagName("Numero", "*");
				XmlNodeList xmlSerie = xmlDocument.GetElementsByTagName("Serie", "*");
				XmlNodeList xmlCodigoVerificacao = xmlDocument.GetElementsByTagName("CodigoVerificacao", "*");
				XmlNodeList xmlListaMensagemRetorno = xmlDocument.GetElementsByTagName("ListaMensagemRetorno", "*");
				XmlNodeList xmlCodigo = xmlDocument.GetElementsByTagName("Codigo", "*");
				XmlNodeList xmlMensagem = xmlDocument.GetElementsByTagName("Mensagem", "*");
				XmlNodeList xmlCorrecao = xmlDocument.GetElementsByTagName("Correcao", "*");
				XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
				xmlNamespaceManager.AddNamespace("ns", "http://www.abrasf.org.br/nfse.xsd");
				// Takes the RPS number from IdentificacaoRps/Numero in the ABRASF namespace when
				// present. The XPath needs the ns prefix registered just above.
				XmlNode xmlNumeroRps = xmlDocument.SelectSingleNode("//ns:IdentificacaoRps/ns:Numero", xmlNamespaceManager);
				// An empty ListaMensagemRetorno element is not treated as an error; only one with
				// children produces the error reply.
				if (xmlListaMensagemRetorno.Count > 0 && xmlListaMensagemRetorno[0].HasChildNodes)
				{
					resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + xmlCodigo[0].InnerText + "</Codigo><Mensagem>" + xmlMensagem[0].InnerText + "</Mensagem><Correcao>" + xmlCorrecao[0].InnerText + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
					return;
				}
				else
				{
					// With no Numero anywhere in the reply, resposta keeps whatever value the
					// caller passed in.
					if (xmlNumero.Count <= 0)
					{
						return;
					}
					// Without IdentificacaoRps/Numero, the second Numero in document order is
					// taken as the RPS number. If the reply has only one, the null node throws and
					// the catch answers E99.
					string numRps = ((xmlNumeroRps != null) ? xmlNumeroRps.InnerText : xmlNumero[1].InnerText);
					// Tipo and Status are fixed at 1 and Competencia repeats DataEmissao. Only the
					// first Numero, Serie, CodigoVerificacao and DataEmissao in the reply are
					// used.
					resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" + xmlNumero[0].InnerText + "</Numero><CodigoVerificacao>" + xmlCodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + xmlDataEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numRps + "</Numero><Serie>" + xmlSerie[0].InnerText + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + xmlDataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + xmlDataEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
					return;
				}
			}
			catch (Exception ex){
				Log.WriteLine("Nota com erro 2: catch " + ex.Message);
				// Parse and lookup failures are returned as E99, with the exception text as
				// Mensagem.
				resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
				return;
			}
		}

		/// <summary>
		/// Queries NFS-e by number range and rebuilds a found note as a ConsultarNfseFaixaResposta
		/// with one CompNfse. BeltaroConsultarLoteRps depends on this reply shape and on resposta
		/// staying untouched when nothing is found.
		/// </summary>
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_simpliss203 BeltaroConsultarNfse " + VERSAO);
			nfse_simpliss203.ConsultarNfseFaixaEnvio consultarNfseFaixaEnvio = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);
			XmlSerializerNamespaces xmlSerializerNamespaces = new XmlSerializerNamespaces();
			xmlSerializerNamespaces.Add(string.Empty, "http://www.abrasf.org.br/nfse.xsd");
			Stream stream = new MemoryStream(512000);
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_simpliss203.ConsultarNfseFaixaEnvio));
			xmlSerializer.Serialize(stream, consultarNfseFaixaEnvio, xmlSerializerNamespaces);
			stream.Seek(0L, SeekOrigin.Begin);
			byte[] array = new byte[stream.Length];
			stream.Read(array, 0, (int)stream.Length);
			string xml = Encoding.UTF8.GetString(array);
			Log.WriteLine("ENVIO convertido\r\n" + xml);
			NfseService nfseService = new NfseService();
			nfseService.Url = url;
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			if (url.StartsWith("https"))
			{
				nfseService.ClientCertificates.Add(certificado);
				Log.WriteLine("Adicionado certificado");
			}
			// As in BeltaroConsultarNfseRps, transport failures happen before the try and
			// propagate to the caller.
			string retorno = nfseService.ConsultarNfseFaixa(CABECALHO, xml);
			Log.WriteLine("RESPOSTA\r\n" + retorno);
			try
			{
				retorno = retorno.TrimStart('\ufeff');
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(retorno);
				XmlNodeList xmlDataEmissao = xmlDocument.GetElementsByTagName("DataEmissao", "*");
				XmlNodeList xmlNumero = xmlDocument.GetElementsByTagName("Numero", "*");
				XmlNodeList xmlCodigoVerificacao = xmlDocument.GetElementsByTagName("CodigoVerificacao", "*");
				XmlNodeList xmlListaMensagemRetorno = xmlDocument.GetElementsByTagName("ListaMensagemRetorno", "*");
				XmlNodeList xmlCodigo = xmlDocument.GetElementsByTagName("Codigo", "*");
				XmlNodeList xmlMensagem = xmlDocument.GetElementsByTagName("Mensagem", "*");
				XmlNodeList xmlCorrecao = xmlDocument.GetElementsByTagName("Correcao", "*");
				XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
				xmlNamespaceManager.AddNamespace("ns", "http://www.abrasf.org.br/nfse.xsd");
				XmlNode xmlNumeroRps = xmlDocument.SelectSingleNode("//ns:IdentificacaoRps/ns:Numero", xmlNamespaceManager);
				// An empty ListaMensagemRetorno falls through to the Numero check instead of
				// producing an error reply.
				if (xmlListaMensagemRetorno.Count > 0)
				{
					if (xmlListaMensagemRetorno[0].HasChildNodes)
					{
						resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + xmlCodigo[0].InnerText + "</Codigo><Mensagem>" + xmlMensagem[0].InnerText + "</Mensagem><Correcao>" + xmlCorrecao[0].InnerText + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
						return;
					}
				}
				// With no Numero in the reply, resposta stays as passed in.
				// BeltaroConsultarLoteRps checks for exactly that empty result.
				if (xmlNumero.Count > 0)
				{
					// Same RPS-number fallback as in BeltaroConsultarNfseRps: if there is no
					// IdentificacaoRps/Numero, the second Numero is used, and a reply with one
					// Numero ends in the catch.
					string numRps = ((xmlNumeroRps != null) ? xmlNumeroRps.InnerText : xmlNumero[1].InnerText);
					// Only the first note of the range is rebuilt. Its Serie is written as E
					// whatever the reply holds, and Tipo and Status are fixed at 1.
					resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + xmlNumero[0].InnerText + "</Numero><CodigoVerificacao>" + xmlCodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + xmlDataEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numRps + "</Numero><Serie>E</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + xmlDataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + xmlDataEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
				}
			}
			catch (Exception ex)
			{
				// This error reply has no Correcao element. When ProcessarXmlConsultarLote
				// converts it, Correcao comes out empty.
				resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
			}
		}

        /// <summary>
        /// Builds a GerarNfseEnvio from the first RPS of the batch only, turning the provider
        /// settings enviaISS and enviaCNAE into Specified flags. Unlike the batch conversion, the
        /// ids are copied without prefixes and Competencia comes from the source declaration.
        /// </summary>
        private nfse_simpliss203.GerarNfseEnvio ConverteGerarNfseEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_simpliss203.GerarNfseEnvio gerarNfseEnvio = new nfse_simpliss203.GerarNfseEnvio();
            gerarNfseEnvio.Rps = new nfse_simpliss203.tcDeclaracaoPrestacaoServico();
            gerarNfseEnvio.Rps.InfDeclaracaoPrestacaoServico = new nfse_simpliss203.tcInfDeclaracaoPrestacaoServico();
            nfse_simpliss203.tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = gerarNfseEnvio.Rps.InfDeclaracaoPrestacaoServico;
            tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico2 = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            infDeclaracaoPrestacaoServico.Rps = new nfse_simpliss203.tcInfRps();
            nfse_simpliss203.tcInfRps rps = infDeclaracaoPrestacaoServico.Rps;
            tcInfRps rps2 = infDeclaracaoPrestacaoServico2.Rps;
            infDeclaracaoPrestacaoServico.Competencia = infDeclaracaoPrestacaoServico2.Competencia;
            infDeclaracaoPrestacaoServico.Servico = new nfse_simpliss203.tcDadosServico();
            nfse_simpliss203.tcDadosServico servico = infDeclaracaoPrestacaoServico.Servico;
            tcDadosServico servico2 = infDeclaracaoPrestacaoServico2.Servico;
            rps.Id = rps2.Id;
            rps.IdentificacaoRps = new nfse_simpliss203.tcIdentificacaoRps();
            // The RPS number is trimmed and parsed as Int32 so leading zeros are dropped: " 00042"
            // becomes "42". A non-numeric or oversized value throws FormatException or
            // OverflowException, which propagates out of BeltaroEnviarLoteRps.
            int numero = Convert.ToInt32(rps2.IdentificacaoRps.Numero.Trim());
            rps.IdentificacaoRps.Numero = numero.ToString();
            rps.IdentificacaoRps.Serie = rps2.IdentificacaoRps.Serie;
            rps.IdentificacaoRps.Tipo = rps2.IdentificacaoRps.Tipo;
            rps.DataEmissao = rps2.DataEmissao;
            rps.Status = rps2.Status;
            rps.RpsSubstituido = null;
            infDeclaracaoPrestacaoServico.Id = rps2.Id;
            infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = infDeclaracaoPrestacaoServico2.RegimeEspecialTributacaoSpecified;
            infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = infDeclaracaoPrestacaoServico2.RegimeEspecialTributacao;
            infDeclaracaoPrestacaoServico.OptanteSimplesNacional = infDeclaracaoPrestacaoServico2.OptanteSimplesNacional;
            infDeclaracaoPrestacaoServico.IncentivoFiscal = infDeclaracaoPrestacaoServico2.IncentivoFiscal;
            servico.Valores = new nfse_simpliss203.tcValoresDeclaracaoServico();
            nfse_simpliss203.tcValoresDeclaracaoServico valores = servico.Valores;
            tcValoresDeclaracaoServico valores2 = servico2.Valores;
            valores.ValorServicos = valores2.ValorServicos;
            valores.ValorDeducoesSpecified = valores2.ValorDeducoesSpecified;
            valores.ValorDeducoes = valores2.ValorDeducoes;
            valores.ValorPisSpecified = valores2.ValorPisSpecified;
            valores.ValorPis = valores2.ValorPis;
            valores.ValorCofinsSpecified = valores2.ValorCofinsSpecified;
            valores.ValorCofins = valores2.ValorCofins;
            valores.ValorInssSpecified = valores2.ValorInssSpecified;
            valores.ValorInss = valores2.ValorInss;
            valores.ValorIrSpecified = valores2.ValorIrSpecified;
            valores.ValorIr = valores2.ValorIr;
            valores.ValorCsllSpecified = valores2.ValorCsllSpecified;
            valores.ValorCsll = valores2.ValorCsll;
            valores.OutrasRetencoesSpecified = valores2.OutrasRetencoesSpecified;
            valores.OutrasRetencoes = valores2.OutrasRetencoes;
            valores.ValorIss = valores2.ValorIss;
            tcDadosTomador tomador;
            // With enviaISS equal to "nao" after trimming and lower-casing, ValorIss is still
            // copied but left out of the XML; any other value lets the source flag decide.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaISS").Trim().ToLower().Equals("nao"))
            {
                valores.ValorIssSpecified = false;
            }
            else
            {
                valores.ValorIssSpecified = valores2.ValorIssSpecified;
            }
            valores.Aliquota = valores2.Aliquota;
            valores.AliquotaSpecified = valores2.AliquotaSpecified;
            valores.DescontoIncondicionadoSpecified = valores2.DescontoIncondicionadoSpecified;
            valores.DescontoIncondicionado = valores2.DescontoIncondicionado;
            valores.DescontoCondicionadoSpecified = valores2.DescontoCondicionadoSpecified;
            valores.DescontoCondicionado = valores2.DescontoCondicionado;
            servico.IssRetido = servico2.IssRetido;
            // When ISS is withheld (IssRetido 1), ResponsavelRetencao is sent and a source value
            // of 0 becomes 1; otherwise it is omitted.
            if (servico.IssRetido == 1)
            {
                servico.ResponsavelRetencaoSpecified = true;
                servico.ResponsavelRetencao = servico2.ResponsavelRetencao;
                if (servico.ResponsavelRetencao == 0)
                {
                    servico.ResponsavelRetencao = 1;
                }
            }
            else
            {
                servico.ResponsavelRetencaoSpecified = false;
            }
            servico.ItemListaServico = RetornaItemLista(servico2.ItemListaServico);
            // enviaCNAE equal to "nao" drops CodigoCnae the same way; the value itself is still
            // copied.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCNAE").Trim().ToLower().Equals("nao"))
            {
                servico.CodigoCnaeSpecified = false;
            }
            else
            {
                servico.CodigoCnaeSpecified = servico2.CodigoCnaeSpecified;
            }
            servico.CodigoCnae = servico2.CodigoCnae;
            servico.CodigoTributacaoMunicipio = servico2.CodigoTributacaoMunicipio;
            servico.Discriminacao = servico2.Discriminacao;
            servico.CodigoMunicipio = servico2.CodigoMunicipio;
            // The service country starts as the provider's address country and is replaced below
            // when ExigibilidadeISS is 4 and a complementary country exists.
            servico.CodigoPais = orig.ComplementoLote.DadosPrestador.Endereco.CodigoPais.ToString();
            servico.ExigibilidadeISS = servico2.ExigibilidadeISS;
            servico.MunicipioIncidenciaSpecified = false;
            // For ExigibilidadeISS 1, 6 or 7, MunicipioIncidencia is sent and set to the service
            // municipality; for any other value it is omitted.
            if (servico2.ExigibilidadeISS == 1 || servico2.ExigibilidadeISS == 6 || servico2.ExigibilidadeISS == 7)
            {
                servico.MunicipioIncidenciaSpecified = true;
                servico.MunicipioIncidencia = servico2.CodigoMunicipio;
            }
            servico.NumeroProcesso = servico2.NumeroProcesso;
            infDeclaracaoPrestacaoServico.Prestador = new nfse_simpliss203.tcIdentificacaoPrestador();
            infDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_simpliss203.tcCpfCnpj();
            // A source CNPJ stays CNPJ, and any other choice maps to CPF. The same mapping
            // is repeated for every CpfCnpj in this file.
            infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = ((infDeclaracaoPrestacaoServico2.Prestador.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ);
            // Provider CpfCnpj and InscricaoMunicipal come from the batch header; only the
            // CPF/CNPJ choice is read from the RPS's own Prestador.
            infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            infDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            // A Tomador element is created even when the source has none, and in that case it
            // stays empty.
            infDeclaracaoPrestacaoServico.Tomador = new nfse_simpliss203.tcDadosTomador();
            nfse_simpliss203.tcDadosTomador tomador2 = infDeclaracaoPrestacaoServico.Tomador;
            if (infDeclaracaoPrestacaoServico2.Tomador != null)
            {
                tomador = infDeclaracaoPrestacaoServico2.Tomador;
                if (tomador.IdentificacaoTomador != null)
                {
                    tomador2.IdentificacaoTomador = new nfse_simpliss203.tcIdentificacaoTomador();
                    if (tomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomador2.IdentificacaoTomador.CpfCnpj = new nfse_simpliss203.tcCpfCnpj();
                        tomador2.IdentificacaoTomador.CpfCnpj.ItemElementName = ((tomador.IdentificacaoTomador.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ);
                        tomador2.IdentificacaoTomador.CpfCnpj.Item = tomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    tomador2.IdentificacaoTomador.InscricaoMunicipal = tomador.IdentificacaoTomador.InscricaoMunicipal;
                    // RazaoSocial is copied only when the source taker has an
                    // IdentificacaoTomador.
                    tomador2.RazaoSocial = tomador.RazaoSocial;
                }
                if (tomador.Endereco != null)
                {
                    tomador2.Endereco = new nfse_simpliss203.tcEndereco();
                    tomador2.Endereco.Endereco = tomador.Endereco.Endereco;
                    tomador2.Endereco.Numero = tomador.Endereco.Numero;
                    tomador2.Endereco.Complemento = tomador.Endereco.Complemento;
                    tomador2.Endereco.Bairro = tomador.Endereco.Bairro;
                    tomador2.Endereco.CodigoMunicipioSpecified = tomador.Endereco.CodigoMunicipioSpecified;
                    tomador2.Endereco.CodigoMunicipio = tomador.Endereco.CodigoMunicipio;
                    // Uf is always marked as sent. RetornaUF maps an unknown code to AC and throws
                    // on a null Uf.
                    tomador2.Endereco.UfSpecified = true;
                    tomador2.Endereco.Uf = RetornaUF(tomador.Endereco.Uf);
                    // Only a taker whose Uf is "EX", case ignored, keeps its own country code; any
                    // other taker gets 1058.
                    tomador2.Endereco.CodigoPais = (tomador.Endereco.Uf.Equals("EX", StringComparison.OrdinalIgnoreCase) ? tomador.Endereco.CodigoPais.ToString() : "1058");
                    tomador2.Endereco.Cep = tomador.Endereco.Cep;
                }
                if (tomador.Contato != null)
                {
                    tomador2.Contato = new nfse_simpliss203.tcContato();
                    tomador2.Contato.Telefone = tomador.Contato.Telefone;
                    tomador2.Contato.Email = tomador.Contato.Email;
                }
            }
            // For ExigibilidadeISS 4, the first complementary service's country replaces the
            // provider country set earlier, when it is not null. ComplementoServicos must then
            // hold at least one entry.
            if (servico2.ExigibilidadeISS == 4)
            {
                if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
                {
                    servico.CodigoPais = orig.ComplementoServicos[0].Servico.CodigoPais;
                }
            }
            // No intermediary is sent on this path, whatever the source holds.
            infDeclaracaoPrestacaoServico.Intermediario = null;
            return gerarNfseEnvio;
        }

        /// <summary>
        /// Converts a whole batch for RecepcionarLoteRps, one declaration per RPS. It uses prefixed
        /// ids, takes the RPS emission date as Competencia and sends the taker's municipal
        /// registration only for takers in the provider's municipality.
        /// </summary>
        private nfse_simpliss203.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_simpliss203.EnviarLoteRpsEnvio result = new nfse_simpliss203.EnviarLoteRpsEnvio
            {
                LoteRps = new nfse_simpliss203.tcLoteRps
                {
                    Id = "LT" + orig.LoteRps.Id,
                    versao = VERSAO_ABRASF, 
                    NumeroLote = orig.LoteRps.NumeroLote,
                    CpfCnpj = new nfse_simpliss203.tcCpfCnpj
                    {
                        ItemElementName = ((orig.LoteRps.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ),
                        Item = orig.LoteRps.CpfCnpj.Item
                    },
                    InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal,
                    QuantidadeRps = orig.LoteRps.QuantidadeRps
                }
            };
            // The array is sized by QuantidadeRps and the loop reads orig.LoteRps.ListaRps at the
            // same indexes, so the source list must hold at least that many entries.
            result.LoteRps.ListaRps = new nfse_simpliss203.tcDeclaracaoPrestacaoServico[result.LoteRps.QuantidadeRps];
            int num = 0;
            while (num < result.LoteRps.QuantidadeRps)
            {
                result.LoteRps.ListaRps[num] = new nfse_simpliss203.tcDeclaracaoPrestacaoServico();
                result.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico = new nfse_simpliss203.tcInfDeclaracaoPrestacaoServico();
                nfse_simpliss203.tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = result.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico;
                result.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico.Rps = new nfse_simpliss203.tcInfRps();
                nfse_simpliss203.tcInfRps rps = result.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico.Rps;
                tcInfRps rps2 = orig.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico2 = orig.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico;
                // The ids are built by prefixing the source ids: "LT" for the batch, "I" for the
                // declaration and "R" for the RPS, both of these with the RPS id. If the batch id is
                // "10" and the RPS id "3", that gives "LT10", "I3" and "R3".
                result.LoteRps.ListaRps[num].InfDeclaracaoPrestacaoServico.Id = "I" + rps2.Id;
                infDeclaracaoPrestacaoServico.Servico = new nfse_simpliss203.tcDadosServico();
                nfse_simpliss203.tcDadosServico servico = infDeclaracaoPrestacaoServico.Servico;
                tcDadosServico servico2 = infDeclaracaoPrestacaoServico2.Servico;
                rps.Id = "R" + rps2.Id;
                rps.IdentificacaoRps = new nfse_simpliss203.tcIdentificacaoRps();
                rps.IdentificacaoRps.Numero = rps2.IdentificacaoRps.Numero;
                rps.IdentificacaoRps.Serie = rps2.IdentificacaoRps.Serie;
                rps.IdentificacaoRps.Tipo = rps2.IdentificacaoRps.Tipo;
                rps.DataEmissao = rps2.DataEmissao;
                // Competencia here is the RPS emission date, not the source declaration's
                // Competencia used by ConverteGerarNfseEnvio.
                infDeclaracaoPrestacaoServico.Competencia = rps2.DataEmissao;
                // The provider municipality from the batch complement; it decides below whether
                // the taker's InscricaoMunicipal is sent.
                int codigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = infDeclaracaoPrestacaoServico2.RegimeEspecialTributacaoSpecified;
                infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = infDeclaracaoPrestacaoServico2.RegimeEspecialTributacao;
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = infDeclaracaoPrestacaoServico2.OptanteSimplesNacional;
                infDeclaracaoPrestacaoServico.IncentivoFiscal = infDeclaracaoPrestacaoServico2.IncentivoFiscal;
                rps.Status = rps2.Status;
                // A substituted RPS is carried over only when present, copying its number, series
                // and type.
                if (rps2.RpsSubstituido != null)
                {
                    rps.RpsSubstituido = new nfse_simpliss203.tcIdentificacaoRps();
                    rps.RpsSubstituido.Numero = rps2.RpsSubstituido.Numero;
                    rps.RpsSubstituido.Serie = rps2.RpsSubstituido.Serie;
                    rps.RpsSubstituido.Tipo = rps2.RpsSubstituido.Tipo;
                }
                servico.Valores = new nfse_simpliss203.tcValoresDeclaracaoServico();
                nfse_simpliss203.tcValoresDeclaracaoServico valores = servico.Valores;
                tcValoresDeclaracaoServico valores2 = servico2.Valores;
                valores.ValorServicos = valores2.ValorServicos;
                valores.ValorDeducoes = valores2.ValorDeducoes;
                valores.ValorDeducoesSpecified = valores2.ValorDeducoesSpecified;
                valores.ValorPis = valores2.ValorPis;
                valores.ValorPisSpecified = valores2.ValorPisSpecified;
                valores.ValorCofins = valores2.ValorCofins;
                valores.ValorCofinsSpecified = valores2.ValorCofinsSpecified;
                valores.ValorInss = valores2.ValorInss;
                valores.ValorInssSpecified = valores2.ValorInssSpecified;
                valores.ValorIr = valores2.ValorIr;
                valores.ValorIrSpecified = valores2.ValorIrSpecified;
                valores.ValorCsll = valores2.ValorCsll;
                valores.ValorCsllSpecified = valores2.ValorCsllSpecified;
                servico.IssRetido = servico2.IssRetido;
                // Same withholding rule as the single-note path: IssRetido 1 sends
                // ResponsavelRetencao and turns 0 into 1.
                if (servico.IssRetido == 1)
                {
                    servico.ResponsavelRetencaoSpecified = true;
                    servico.ResponsavelRetencao = servico2.ResponsavelRetencao;
                    if (servico.ResponsavelRetencao == 0)
                    {
                        servico.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    servico.ResponsavelRetencaoSpecified = false;
                }
                valores.ValorIssSpecified = valores2.ValorIssSpecified;
                valores.ValorIss = valores2.ValorIss;
                // This overrides the flag copied two lines above, so the batch request never
                // serializes ValorIss, whatever the source flag or the enviaISS setting.
                valores.ValorIssSpecified = false;
                valores.OutrasRetencoes = valores2.OutrasRetencoes;
                valores.OutrasRetencoesSpecified = valores2.OutrasRetencoesSpecified;
                valores.AliquotaSpecified = valores2.AliquotaSpecified;
                valores.Aliquota = valores2.Aliquota;
                valores.DescontoCondicionado = valores2.DescontoCondicionado;
                valores.DescontoCondicionadoSpecified = valores2.DescontoCondicionadoSpecified;
                valores.DescontoIncondicionado = valores2.DescontoIncondicionado;
                valores.DescontoIncondicionadoSpecified = valores2.DescontoIncondicionadoSpecified;
                servico.ItemListaServico = RetornaItemLista(servico2.ItemListaServico);
                servico.CodigoCnaeSpecified = servico2.CodigoCnaeSpecified;
                servico.CodigoCnae = servico2.CodigoCnae;
                servico.CodigoTributacaoMunicipio = servico2.CodigoTributacaoMunicipio;
                servico.Discriminacao = servico2.Discriminacao;
                servico.CodigoMunicipio = servico2.CodigoMunicipio;
                servico.ExigibilidadeISS = servico2.ExigibilidadeISS;
                // Same MunicipioIncidencia rule as the single-note path, for ExigibilidadeISS 1, 6
                // or 7.
                if (servico2.ExigibilidadeISS == 1 || servico2.ExigibilidadeISS == 6 || servico2.ExigibilidadeISS == 7)
                {
                    servico.MunicipioIncidenciaSpecified = true;
                    servico.MunicipioIncidencia = servico2.CodigoMunicipio;
                }
                infDeclaracaoPrestacaoServico.Prestador = new nfse_simpliss203.tcIdentificacaoPrestador();
                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_simpliss203.tcCpfCnpj();
                // On this path both the CPF/CNPJ choice and the number come from the batch header.
                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = ((orig.LoteRps.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ);
                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                infDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
                nfse_simpliss203.tcDadosTomador tcDadosTomador;
                tcDadosTomador tcDadosTomador2;
                // Without a source Tomador no Tomador element is created, unlike the single-note
                // path.
                if (infDeclaracaoPrestacaoServico2.Tomador != null)
                {
                    infDeclaracaoPrestacaoServico.Tomador = new nfse_simpliss203.tcDadosTomador();
                    tcDadosTomador = infDeclaracaoPrestacaoServico.Tomador;
                    tcDadosTomador2 = infDeclaracaoPrestacaoServico2.Tomador;
                    if (tcDadosTomador2.IdentificacaoTomador != null)
                    {
                        tcDadosTomador.IdentificacaoTomador = new nfse_simpliss203.tcIdentificacaoTomador();
                        if (tcDadosTomador2.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tcDadosTomador.IdentificacaoTomador.CpfCnpj = new nfse_simpliss203.tcCpfCnpj();
                            tcDadosTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ((tcDadosTomador2.IdentificacaoTomador.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ);
                            tcDadosTomador.IdentificacaoTomador.CpfCnpj.Item = tcDadosTomador2.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        // The taker's InscricaoMunicipal is sent only when the taker has an
                        // address in the provider's municipality. For example, provider 100 with
                        // taker 100 keeps it, while taker 200 or a taker without an address drops
                        // it.
                        if (tcDadosTomador2.Endereco != null && codigoMunicipio == tcDadosTomador2.Endereco.CodigoMunicipio)
                            tcDadosTomador.IdentificacaoTomador.InscricaoMunicipal = tcDadosTomador2.IdentificacaoTomador.InscricaoMunicipal;
                        
                    }
                    tcDadosTomador.RazaoSocial = tcDadosTomador2.RazaoSocial;
                    if (tcDadosTomador2.Endereco != null)
                    {
                        nfse_simpliss203.tcEndereco endereco = new nfse_simpliss203.tcEndereco();
                        endereco.Endereco = tcDadosTomador2.Endereco.Endereco;
                        endereco.Numero = tcDadosTomador2.Endereco.Numero;
                        endereco.Complemento = tcDadosTomador2.Endereco.Complemento;
                        endereco.Bairro = tcDadosTomador2.Endereco.Bairro;
                        // CodigoMunicipioSpecified is forced true here, whereas the single-note
                        // path copies the source flag.
                        endereco.CodigoMunicipioSpecified = true;
                        endereco.CodigoMunicipio = tcDadosTomador2.Endereco.CodigoMunicipio;
                        // Same country rule as the single-note path: Uf "EX" keeps the taker's own
                        // country code, and any other Uf gets 1058.
                        endereco.CodigoPais = (tcDadosTomador2.Endereco.Uf.Equals("EX", StringComparison.OrdinalIgnoreCase) ? tcDadosTomador2.Endereco.CodigoPais.ToString() : "1058");
                        endereco.UfSpecified = true;
                        endereco.Uf = RetornaUF(tcDadosTomador2.Endereco.Uf);
                        endereco.Cep = tcDadosTomador2.Endereco.Cep;
                        tcDadosTomador.Endereco = endereco;
                    }
                    if (tcDadosTomador2.Contato != null)
                    {
                        tcDadosTomador.Contato = new nfse_simpliss203.tcContato();
                        tcDadosTomador.Contato.Telefone = tcDadosTomador2.Contato.Telefone;
                        tcDadosTomador.Contato.Email = tcDadosTomador2.Contato.Email;
                    }
                }
                infDeclaracaoPrestacaoServico.Intermediario = null;
                num++;
            }
            return result;
        }

		/// <summary>
		/// Maps only the provider and the protocol, passing the protocol through unchanged.
		/// </summary>
		public nfse_simpliss203.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(ConsultarLoteRpsEnvio orig)
		{
			return new nfse_simpliss203.ConsultarLoteRpsEnvio
			{
				Prestador = new nfse_simpliss203.tcIdentificacaoPrestador
				{
					CpfCnpj = new nfse_simpliss203.tcCpfCnpj
					{
						ItemElementName = ((orig.Prestador.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ),
						Item = orig.Prestador.CpfCnpj.Item
					},
					InscricaoMunicipal = orig.Prestador.InscricaoMunicipal
				},
				Protocolo = orig.Protocolo
			};
		}

		public nfse_simpliss203.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(ConsultarNfseRpsEnvio orig)
		{
			return new nfse_simpliss203.ConsultarNfseRpsEnvio
			{
				Prestador = new nfse_simpliss203.tcIdentificacaoPrestador
				{
					CpfCnpj = new nfse_simpliss203.tcCpfCnpj
					{
						ItemElementName = ((orig.Prestador.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ),
						Item = orig.Prestador.CpfCnpj.Item
					},
					InscricaoMunicipal = orig.Prestador.InscricaoMunicipal
				},
				IdentificacaoRps = new nfse_simpliss203.tcIdentificacaoRps
				{
					Numero = orig.IdentificacaoRps.Numero,
					Serie = orig.IdentificacaoRps.Serie,
					Tipo = orig.IdentificacaoRps.Tipo
				}
			};
		}

		/// <summary>
		/// Maps a range query and shortens long NFS-e numbers before they are sent.
		/// </summary>
		public nfse_simpliss203.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(ConsultarNfseFaixaEnvio orig)
		{
			nfse_simpliss203.ConsultarNfseFaixaEnvio result = new nfse_simpliss203.ConsultarNfseFaixaEnvio
			{
				Prestador = new nfse_simpliss203.tcIdentificacaoPrestador
				{
					CpfCnpj = new nfse_simpliss203.tcCpfCnpj
					{
						ItemElementName = ((orig.Prestador.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ),
						Item = orig.Prestador.CpfCnpj.Item
					},
					InscricaoMunicipal = orig.Prestador.InscricaoMunicipal
				},
				Faixa = new nfse_simpliss203.ConsultarNfseFaixaEnvioFaixa()
			};
			string numeroInicial = orig.Faixa.NumeroNfseInicial;
			string numeroFinal = orig.Faixa.NumeroNfseFinal;
			// Numbers are shortened only when both trimmed values are longer than 11 characters.
			// The first four characters are then dropped and the rest is parsed as long, which
			// removes leading zeros: "202400000123" becomes "00000123" and then "123". Non-digits
			// throw out of BeltaroConsultarNfse before its try.
			if (!(numeroInicial.Trim().Length <= 11 || numeroFinal.Trim().Length <= 11))
			{
				numeroInicial = long.Parse(numeroInicial.Substring(4)).ToString();
				numeroFinal = long.Parse(numeroFinal.Substring(4)).ToString();
			}
			result.Faixa.NumeroNfseInicial = numeroInicial;
			result.Faixa.NumeroNfseFinal = numeroFinal;
			result.Pagina = orig.Pagina;
			return result;
		}

		public nfse_simpliss203.CancelarNfseEnvio ConverteCancelarNfseEnvio(CancelarNfseEnvio orig)
		{
			// The NFS-e number loses its first four characters, with no length check or zero
			// stripping. A number shorter than four characters throws ArgumentOutOfRangeException
			// out of BeltaroCancelarNfse.
			return new nfse_simpliss203.CancelarNfseEnvio
			{
				Pedido = new nfse_simpliss203.tcPedidoCancelamento
				{
					InfPedidoCancelamento = new nfse_simpliss203.tcInfPedidoCancelamento
					{
						Id = orig.Pedido.InfPedidoCancelamento.Id,
						IdentificacaoNfse = new nfse_simpliss203.tcIdentificacaoNfse
						{
							CpfCnpj = new nfse_simpliss203.tcCpfCnpj
							{
								ItemElementName = ((orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName != ItemChoiceType.CNPJ) ? nfse_simpliss203.ItemChoiceType.CPF : nfse_simpliss203.ItemChoiceType.CNPJ),
								Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item
							},
							InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal,
							Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(4),
							CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio
						},
						CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento
					}
				}
			};
		}

		/// <summary>
		/// Turns a list item into an enum name by removing dots and adding "Item": "01.01" gives
		/// "Item0101". A name the enum does not define, such as "Item141" from "14.1", falls back
		/// to Item0101 with a log line, so the request is still sent.
		/// </summary>
		private nfse_simpliss203.tsItemListaServico RetornaItemLista(string itemlista)
		{
			itemlista = "Item" + itemlista.Replace(".","");
			nfse_simpliss203.tsItemListaServico value;
			// TryParse is case-sensitive here, and because of the "Item" prefix a bare numeric
			// string cannot match an underlying value.
			if (Enum.TryParse<nfse_simpliss203.tsItemListaServico>(itemlista, out value))
				return value;
			else
			{
				Log.WriteLine("[RetornaItemLista]Retornado valor default " + nfse_simpliss203.tsItemListaServico.Item0101);
				return nfse_simpliss203.tsItemListaServico.Item0101; // Retorna um valor default caso o item da lista passado como parâmetro não exista.
			}
		}

		/// <summary>
		/// Upper-cases the state code and parses it as a tsUf name. An undefined code such as "XX"
		/// gives AC with a log line. A numeric string parses as the enum's underlying value, and a
		/// null estado throws.
		/// </summary>
		public nfse_simpliss203.tsUf RetornaUF(string estado)
		{
			estado = estado.ToUpper();
			nfse_simpliss203.tsUf value;
			if (Enum.TryParse<nfse_simpliss203.tsUf>(estado, out value))
				return value;
			else
			{
				Log.WriteLine("[RetornaUF]Retornado valor default " + nfse_simpliss203.tsUf.AC);
				return nfse_simpliss203.tsUf.AC; // Retorna um valor default caso o estado passado como parâmetro não exista.
			}
		}

		/// <summary>
		/// Builds the error form of ConsultarLoteRpsResposta with Situacao 1 and a single message.
		/// A null correcao gives an empty Correcao element, because StringBuilder.Append ignores
		/// null.
		/// </summary>
		private string GerarRespostaErroConsultarLote(string codigo, string mensagem, string correcao = "Verificar Log do integrador para identificar erro.")
		{
			StringBuilder resposta = new StringBuilder();
			resposta.Append("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
			resposta.Append("<Situacao>1</Situacao>");
			resposta.Append("<ListaMensagemRetorno>");
			resposta.Append("<MensagemRetorno>");
			resposta.Append("<Codigo>").Append(codigo).Append("</Codigo>");
			resposta.Append("<Mensagem>").Append(mensagem).Append("</Mensagem>");
			resposta.Append("<Correcao>").Append(correcao).Append("</Correcao>");
			resposta.Append("</MensagemRetorno>");
			resposta.Append("</ListaMensagemRetorno>");
			resposta.Append("</ConsultarLoteRpsResposta>");
			return resposta.ToString();
		}

		/// <summary>
		/// Converts either a kept GerarNfse reply or a rebuilt ConsultarNfseFaixaResposta into a
		/// ConsultarLoteRpsResposta. Success gives Situacao 4 with one CompNfse; an error list
		/// gives the Situacao 1 form, and any exception gives E99, so the result is never empty.
		/// </summary>
		private string ProcessarXmlConsultarLote(string xmlConteudo)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xmlConteudo);
				// The one-argument GetElementsByTagName matches the qualified name. Elements
				// written with a namespace prefix are not found here, unlike the "*" lookups in
				// the query methods.
				XmlNodeList xmlListaMensagemRetorno = doc.GetElementsByTagName("ListaMensagemRetorno");
				XmlNodeList xmlCodigo = doc.GetElementsByTagName("Codigo");
				XmlNodeList xmlMensagem = doc.GetElementsByTagName("Mensagem");
				XmlNodeList xmlCorrecao = doc.GetElementsByTagName("Correcao");
				// These fallbacks are computed before the error check and are used only when the
				// reply turns out to be an error list.
				string codigo = (xmlCodigo != null && xmlCodigo.Count > 0) ? xmlCodigo[0].InnerText : "E99";
				string mensagem = (xmlMensagem != null && xmlMensagem.Count > 0) ? xmlMensagem[0].InnerText : "Erro desconhecido";
				string correcao = (xmlCorrecao != null && xmlCorrecao.Count > 0) ? xmlCorrecao[0].InnerText : null;
				if (xmlListaMensagemRetorno.Count > 0 && xmlListaMensagemRetorno[0].HasChildNodes)
				{
					return GerarRespostaErroConsultarLote(codigo, mensagem, correcao);
				}
				XmlNodeList xmlNumero = doc.GetElementsByTagName("Numero");
				XmlNodeList xmlDataEmissao = doc.GetElementsByTagName("DataEmissao");
				XmlNodeList xmlCodigoVerificacao = doc.GetElementsByTagName("CodigoVerificacao");
				XmlNodeList xmlIdentificacaoRps = doc.GetElementsByTagName("IdentificacaoRps");
				string numRps = string.Empty;
				string serieRps = string.Empty;
				string tipoRps = string.Empty;
				if (xmlIdentificacaoRps.Count > 0)
				{
					XmlNode identificacaoRps = xmlIdentificacaoRps[0];
					// IdentificacaoRps children are read by position as Numero, Serie and Tipo;
					// with fewer than three children all three stay empty. LoadXml drops
					// whitespace-only text by default, so indentation does not shift the
					// positions.
					if (identificacaoRps.ChildNodes.Count >= 3)
					{
						numRps = identificacaoRps.ChildNodes[0].InnerText; 
						serieRps = identificacaoRps.ChildNodes[1].InnerText;
						tipoRps = identificacaoRps.ChildNodes[2].InnerText; 
					}
				}
				StringBuilder respostaModificada = new StringBuilder();
				respostaModificada.Append("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
				// Situacao 4 is written as soon as no error list was found; nothing else in the
				// source reply is checked for it.
				respostaModificada.Append("<Situacao>4</Situacao>");
				respostaModificada.Append("<ListaNfse>");
				respostaModificada.Append("<CompNfse>");
				respostaModificada.Append("<Nfse>");
				respostaModificada.Append("<InfNfse>");
				// The first Numero in document order is taken as the NFS-e number, and the first
				// DataEmissao also fills the RPS date and Competencia. A missing Numero,
				// CodigoVerificacao or DataEmissao throws and ends in the catch.
				respostaModificada.Append("<Numero>").Append(xmlNumero[0].InnerText).Append("</Numero>");
				respostaModificada.Append("<CodigoVerificacao>").Append(xmlCodigoVerificacao[0].InnerText).Append("</CodigoVerificacao>");
				respostaModificada.Append("<DataEmissao>").Append(xmlDataEmissao[0].InnerText).Append("</DataEmissao>");
				respostaModificada.Append("<DeclaracaoPrestacaoServico>");
				respostaModificada.Append("<InfDeclaracaoPrestacaoServico>");
				respostaModificada.Append("<Rps>");
				respostaModificada.Append("<IdentificacaoRps>");
				respostaModificada.Append("<Numero>").Append(numRps).Append("</Numero>");
				respostaModificada.Append("<Serie>").Append(serieRps).Append("</Serie>");
				respostaModificada.Append("<Tipo>").Append(tipoRps).Append("</Tipo>");
				respostaModificada.Append("</IdentificacaoRps>");
				respostaModificada.Append("<DataEmissao>").Append(xmlDataEmissao[0].InnerText).Append("</DataEmissao>");
				respostaModificada.Append("<Status>1</Status>");
				respostaModificada.Append("</Rps>");
				respostaModificada.Append("<Competencia>").Append(xmlDataEmissao[0].InnerText).Append("</Competencia>");
				respostaModificada.Append("</InfDeclaracaoPrestacaoServico>");
				respostaModificada.Append("</DeclaracaoPrestacaoServico>");
				respostaModificada.Append("</InfNfse>");
				respostaModificada.Append("</Nfse>");
				respostaModificada.Append("</CompNfse>");
				respostaModificada.Append("</ListaNfse>");
				respostaModificada.Append("</ConsultarLoteRpsResposta>");
				return respostaModificada.ToString();
			}
			catch (Exception ex)
			{
				return GerarRespostaErroConsultarLote("E99", ex.Message, "Verificar Log do integrador para identificar erro.");
			}
		}
    }
}
