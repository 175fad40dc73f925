/*
 * Converts the caller's NFS-e request objects into this provider's schema types, sends them as
 * SOAP calls and turns the replies back into the response XML the caller expects. Each operation
 * builds a request object, serializes it, checks it against the schema and passes it to Transmite,
 * which fetches a cached access token through VerificarToken and GerarToken. When the
 * "EnvioSincrono" setting is "sim", sending a lot issues one GerarNfse call instead, and the
 * returned NFS-e is saved under a new GUID protocol on disk. A later lot query with the same
 * setting reads that file back instead of calling the service. With "RpsFormatado" set to "sim",
 * the year-prefixed RPS number actually sent is stored per original number so that RPS queries can
 * send the same value again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using publicsoft_nsfe;
using Funcoes;

namespace plugins
{
    public partial class plugin_publicsoft_v204 : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Version string handed back by Versao; it is kept apart from VERSAO, which only decorates
        /// log lines.
        /// </summary>
        private const string VERSAONOVA = "2";
        /// <summary>
        /// Appended to the log line that opens each public operation, so log output shows which
        /// build handled the call.
        /// </summary>
        private const string VERSAO = "v2 20/08/2025";
        /// <summary>
        /// Target namespace passed to the schema validator for every outgoing request; the response
        /// XML built by hand below repeats the same URI as a literal.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Protocol of the most recent synchronous send on this instance; it is set only after the
        /// GerarNfse reply has been extracted, and it names the file that BeltaroConsultarLoteRps
        /// later reads back.
        /// </summary>
        private string protocolo;
        private const string CABECALHO = "<cabecalho versao=\"2\"><versaoDados>2.00</versaoDados></cabecalho>";

        /// <summary>
        /// Reports VERSAONOVA to the host through the ref parameter.
        /// </summary>
        public void Versao(ref string versao) { versao = VERSAONOVA; }
        /// <summary>
        /// Both URLs come back as the same fixed text, so the host gets no endpoint from here and
        /// must supply the url argument to each operation itself.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao) { producao = "Não informado"; homologacao = "Não informado"; }

        /// <summary>
        /// Installed process-wide by Transmite through ServicePointManager, so it decides server
        /// certificate acceptance for every HttpWebRequest that runs after the first transmission,
        /// not just for this plugin. It logs the certificate name and accepts the connection only
        /// when the TLS stack reported no policy errors.
        /// </summary>
        static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Entry point for sending a lot. The result depends entirely on the per-CNPJ
        /// "EnvioSincrono" setting: with "sim" the work goes to BeltaroEnviarLoteRpsGerarNfse; any
        /// other value produces the "not implemented" response, because no asynchronous lot
        /// submission exists here.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // The lookup is keyed by the lot's CpfCnpj item, so the same document number must be
            // used by the later query calls, which look the setting up by their Prestador CpfCnpj.
            string enviarSincrono = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnvioSincrono");

            // Case-insensitive, so "Sim" or "SIM" also select the synchronous path; an empty or
            // other value falls through.
            if (enviarSincrono.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                BeltaroEnviarLoteRpsGerarNfse(envio, url, certificado, ref resposta);

                return;
            }
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroEnviarLoteRps " + VERSAO);
            // The host receives a standard "operation not implemented" reply rather than an
            // exception.
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRps");
            return;

        }

        /// <summary>
        /// Always answers "not implemented"; the message text points callers at the GerarNfse flow,
        /// which is reached through BeltaroEnviarLoteRps.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono (utilize o EnviarLoteRpsGerarNfse)");
            return;
        }
        /// <summary>
        /// Sends a single RPS as a GerarNfse call and fakes an asynchronous lot receipt. It saves
        /// the returned NFS-e XML under a fresh GUID protocol, answers with an
        /// EnviarLoteRpsResposta carrying that protocol, and so lets the host poll
        /// BeltaroConsultarLoteRps as if a lot had been queued. Only the first RPS of the lot is
        /// used.
        /// </summary>
        public void BeltaroEnviarLoteRpsGerarNfse(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroEnviarLoteRpsGerarNfse " + VERSAO);
            // The prestador document number drives the configuration lookups, the token cache
            // folder and the "lotes" folder where the NFS-e and RPS mapping files are written.
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            // Reads ListaRps[0] only; an empty list raises here, and any further RPS in the lot
            // are never sent.
            GerarNfseEnvio nfseEnvio = ConverteGerarNfseEnvio(envio);
            // Conversion and schema validation run before the try block, so their exceptions reach
            // the caller instead of becoming an E99 response.
            string enviarXml = SerializaValidaEnvio(nfseEnvio);
            try
            {
                // Transmite returns the whole SOAP envelope; ConteudoRetorno logs it and returns
                // the text of the first "return" element, which is itself the provider's NFS-e or
                // error XML.
                string xmlNfse = ConteudoRetorno(Transmite(enviarXml, url, certificado, "GerarNfseEnvio", envio.Ambiente, cnpj));
                // "N" format gives 32 hex digits with no hyphens, which keeps the value usable as
                // the file name SalvarXmlNfse builds from it.
                protocolo = Guid.NewGuid().ToString("N");
                // Whatever came back is stored, error lists included, so a later synchronous lot
                // query reproduces either the NFS-e or the error message from this file.
                SalvarXmlNfse(xmlNfse, protocolo, cnpj);
                // The number mapping is written only when formatting is on and the reply really
                // contains an Nfse element, keyed by the caller's original RPS number and holding
                // the number that was actually sent. Because that number carries the year of
                // sending, it cannot be rebuilt later, which is why ConverteConsultarNfseRpsEnvio
                // reads it back from disk.
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "RpsFormatado").Equals("sim", StringComparison.OrdinalIgnoreCase) && Funcoes.FunGenericas.CriaXmlDocument(xmlNfse).GetElementsByTagName("Nfse", "*").Count > 0)
                    SalvarRpsFormatado(cnpj, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, nfseEnvio.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
                // The receipt echoes the caller's NumeroLote, the local clock as DataRecebimento
                // and the generated protocol; nothing in it comes from the provider's reply.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                    "<DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                    "<Protocolo>" + protocolo + "</Protocolo>" +
                    "</EnviarLoteRpsResposta>";
            }
            catch (Exception ex)
            {
                // Any failure during transmission, extraction or file writing becomes an E99
                // message list under an EnviarLoteRpsResposta root.
                resposta = RespostaErro("EnviarLoteRpsResposta", ex);
            }
        }
        /// <summary>
        /// Answers a lot query in one of two ways chosen by "EnvioSincrono": with "sim" it reads
        /// the NFS-e saved by BeltaroEnviarLoteRpsGerarNfse under the given protocol and reshapes
        /// it; otherwise it sends ConsultarLoteRpsEnvio to the service. There is no try block, so a
        /// missing protocol file or a failed call propagates to the host.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroConsultarLoteRps " + VERSAO);
            string enviarSincrono = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "EnvioSincrono");
            // The request is serialized inline with the same steps as SerializaValidaEnvio:
            // serialize, rewind, read the bytes back, decode as UTF-8, log, validate.
            ConsultarLoteRpsEnvio loteEnvio = ConverteConsultarLoteRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            xmlSerializer.Serialize(stream, loteEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] tmparray = new byte[stream.Length];
            stream.Read(tmparray, 0, (int)stream.Length);
            string enviarXml = Encoding.UTF8.GetString(tmparray);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + enviarXml);

            XmlDocument xDadosv = Funcoes.FunGenericas.CriaXmlDocument(enviarXml);
            // The schema check runs on both branches, even the synchronous one, where the
            // serialized XML is never sent.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "publicsoft_nsfe.xsd", xDadosv);
            string retorno = "";
            if (enviarSincrono.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                // The protocol here must be the GUID issued by the synchronous send, and the
                // prestador CpfCnpj must match the one used then, since both parts make up the
                // file path.
                retorno = BuscarXmlNfse(envio.ConsultarLoteRpsEnvio.Protocolo, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);
                ConverteConsultarLoteRpsSincronoResposta(retorno, ref resposta);
            }
            else
            {
                // The asynchronous branch passes the provider's reply through unchanged apart from
                // removing the SOAP envelope.
                retorno = Transmite(enviarXml, url, certificado, "ConsultarLoteRpsEnvio", envio.Ambiente, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);
                // If the envelope holds no "return" element, indexing the empty list yields null
                // and the InnerText access throws a NullReferenceException.
                resposta = Funcoes.FunGenericas.CriaXmlDocument(retorno).GetElementsByTagName("return", "*")[0].InnerText;
            }

        }
        /// <summary>
        /// Queries an NFS-e by RPS identification and rebuilds a minimal ConsultarNfseRpsResposta
        /// from the provider's reply, either as its first error message or as one CompNfse holding
        /// the number, verification code, date and RPS identification.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroConsultarNfseRps " + VERSAO);
            // When RpsFormatado is "sim" and a saved mapping exists, the converter sends the
            // stored year-prefixed number rather than the caller's original one.
            ConsultarNfseRpsEnvio nfseEnvio = ConverteConsultarNfseRpsEnvio(envio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            xmlSerializer.Serialize(stream, nfseEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] tmparray = new byte[stream.Length];
            stream.Read(tmparray, 0, (int)stream.Length);
            string enviarXml = Encoding.UTF8.GetString(tmparray);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + enviarXml);
            XmlDocument xDadosv = Funcoes.FunGenericas.CriaXmlDocument(enviarXml);
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "publicsoft_nsfe.xsd", xDadosv);
            // Only transmission and reply parsing are guarded; conversion and validation failures
            // above escape to the host.
            try
            {
                string retorno = Transmite(enviarXml, url, certificado, "ConsultarNfseRpsEnvio", envio.Ambiente, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);
                XmlDocument xResp = new XmlDocument();
                xResp.LoadXml(retorno);
                XmlNodeList conteudo = xResp.GetElementsByTagName("return", "*");
                // If there is no "return" element, or it is empty, no branch assigns resposta and
                // the caller keeps whatever string it passed in.
                if (conteudo.Count > 0 && conteudo[0].HasChildNodes)
                {
                    XmlDocument xNfse = new XmlDocument();
                    // The "return" element carries the inner XML as escaped text, so its InnerText
                    // is loaded as a second document.
                    xNfse.LoadXml(conteudo[0].InnerText);
                    XmlNodeList listaMensagem = xNfse.GetElementsByTagName("ListaMensagemRetorno", "*");
                    // An error list is recognised only when ListaMensagemRetorno exists and has
                    // children; an empty one falls through to the success branch.
                    if (listaMensagem.Count > 0 && listaMensagem[0].HasChildNodes)
                    {
                        // Only the first Codigo, Mensagem and Correcao are reported, even if the
                        // provider listed several messages; a missing Correcao makes the indexer
                        // return null and the catch below turns that into E99.
                        XmlNodeList mensagem = xNfse.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList codigo = xNfse.GetElementsByTagName("Codigo", "*");
                        XmlNodeList correcao = xNfse.GetElementsByTagName("Correcao", "*");
                        resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                "<ListaMensagemRetorno>" +
                                 "<MensagemRetorno>" +
                                 "<Codigo>" + codigo[0].InnerText + "</Codigo>" +
                                 "<Mensagem>" + System.Security.SecurityElement.Escape(mensagem[0].InnerText) + "</Mensagem>" +
                                 "<Correcao>" + System.Security.SecurityElement.Escape(correcao[0].InnerText) + "</Correcao>" +
                                 "</MensagemRetorno>" +
                                 "</ListaMensagemRetorno>" +
                                 "</ConsultarNfseRpsResposta>";
                    }
                    else
                    {
                        // Each tag is looked up across the whole reply, so the first match in
                        // document order is used regardless of which parent element holds it.
                        XmlNodeList codigo = xNfse.GetElementsByTagName("CodigoVerificacao", "*");
                        XmlNodeList data = xNfse.GetElementsByTagName("DataEmissao", "*");
                        XmlNodeList numero = xNfse.GetElementsByTagName("Numero", "*");
                        XmlNodeList serie = xNfse.GetElementsByTagName("Serie", "*");
                        XmlNodeList tipo = xNfse.GetElementsByTagName("Tipo", "*");
                        // The RPS number is chosen by position in the "Numero" list: with three or
                        // more Numero elements the third is used, otherwise the first one, the
                        // same value put in InfNfse. For example, a reply with Numero elements a,
                        // b, c yields InfNfse Numero a and RPS Numero c. DataEmissao fills the
                        // NFS-e date, the RPS date and Competencia alike, and Status is fixed at
                        // 1.
                        resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<CompNfse>" +
                              "<Nfse>" +
                                "<InfNfse>" +
                                  "<Numero>" + numero[0].InnerText + "</Numero>" +
                                  "<CodigoVerificacao>" + codigo[0].InnerText + "</CodigoVerificacao>" +
                                  "<DataEmissao>" + data[0].InnerText + "</DataEmissao>" +
                                  "<DeclaracaoPrestacaoServico>" +
                                    "<InfDeclaracaoPrestacaoServico>" +
                                      "<Rps>" +
                                        "<IdentificacaoRps>" +
                                          "<Numero>" + (numero.Count > 2 ? numero[2].InnerText : numero[0].InnerText) + "</Numero>" +
                                          "<Serie>" + serie[0].InnerText + "</Serie>" +
                                          "<Tipo>" + tipo[0].InnerText + "</Tipo>" +
                                        "</IdentificacaoRps>" +
                                        "<DataEmissao>" + data[0].InnerText + "</DataEmissao>" +
                                        "<Status>1</Status>" +
                                      "</Rps>" +
                                      "<Competencia>" + data[0].InnerText + "</Competencia>" +
                                    "</InfDeclaracaoPrestacaoServico>" +
                                  "</DeclaracaoPrestacaoServico>" +
                                "</InfNfse>" +
                              "</Nfse>" +
                            "</CompNfse>" +
                            "</ConsultarNfseRpsResposta>";
                    }
                }

            }
            catch (WebException ex)
            {
                // A WebException with a response carries the provider's HTTP error body, which is
                // more informative than the exception text; without a response only the exception
                // message is available.
                string mensagem = "";
                if (ex.Response != null)
                {
                    using (var streamErro = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(streamErro))
                    {
                        mensagem = reader.ReadToEnd();
                    }
                }
                else
                {
                    mensagem = "WebException Erro: " + ex.Message;
                }

                // The same text fills Mensagem and Correcao under the fixed code E99, escaped so
                // that markup in the body cannot break the generated XML.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" +
                    "<MensagemRetorno>" +
                    "<Codigo>E99</Codigo>" +
                    "<Mensagem>" + System.Security.SecurityElement.Escape(mensagem) + "</Mensagem>" +
                    "<Correcao>" + System.Security.SecurityElement.Escape(mensagem) + "</Correcao>" +
                    "</MensagemRetorno>" +
                    "</ListaMensagemRetorno>" +
                    "</ConsultarNfseRpsResposta>";
            }
            catch (Exception ex)
            {

                // Any other failure, including parse errors and null nodes from the lookups above,
                // gets the same E99 shape carrying the exception message.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" +
                    "<MensagemRetorno>" +
                    "<Codigo>E99</Codigo>" +
                    "<Mensagem>" + System.Security.SecurityElement.Escape(ex.Message) + "</Mensagem>" +
                    "<Correcao>" + System.Security.SecurityElement.Escape(ex.Message) + "</Correcao>" +
                    "</MensagemRetorno>" +
                    "</ListaMensagemRetorno>" +
                    "</ConsultarNfseRpsResposta>";
            }
        }
        /// <summary>
        /// Range queries are not offered; the reply is the standard "not implemented" text, even
        /// though a converter for the range request exists below.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroConsultarNfse " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
            return;
        }
        /// <summary>
        /// Cancels an NFS-e and answers either with the provider's error list copied as is or with
        /// a confirmation holding the provider's DataHora. Transmission and reply parsing failures
        /// become an E99 CancelarNfseResposta.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_publicsoft_v204 BeltaroCancelarNfse " + VERSAO);
            // The NFS-e number is shortened by FormatarNumeroNfse during conversion; conversion
            // and validation run outside the try.
            string enviarXml = SerializaValidaEnvio(ConverteCancelarNfseEnvio(envio));
            try
            {
                // The token and configuration are looked up with the CpfCnpj from the NFS-e
                // identification of the cancellation request.
                XmlDocument xCancelamento = Funcoes.FunGenericas.CriaXmlDocument(ConteudoRetorno(Transmite(enviarXml, url, certificado, "CancelarNfseEnvio", envio.Ambiente, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item)));
                XmlNodeList lista = xCancelamento.GetElementsByTagName("ListaMensagemRetorno", "*");
                // Presence of the element alone selects the error form; its OuterXml is embedded
                // verbatim, so it keeps whatever namespace and children the provider sent.
                if (lista.Count > 0)
                {
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + lista[0].OuterXml + "</CancelarNfseResposta>";
                }
                else
                {
                    // With no error list, the reply must contain a DataHora element; if it
                    // doesn't, the null node throws and the catch produces E99.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<RetCancelamento>" +
                        "<NfseCancelamento>" +
                        "<Confirmacao>" +
                        "<DataHora>" + xCancelamento.GetElementsByTagName("DataHora", "*")[0].InnerText + "</DataHora>" +
                        "</Confirmacao>" +
                        "</NfseCancelamento>" +
                        "</RetCancelamento>" +
                        "</CancelarNfseResposta>";
                }
            }
            catch (Exception ex)
            {
                // RespostaErro gives the message list a CancelarNfseResposta root.
                resposta = RespostaErro("CancelarNfseResposta", ex);
            }
        }
        /// <summary>
        /// Serializes any request object with XmlSerializer, logs the XML and runs the schema check
        /// before returning the text to send. Used by the GerarNfse and cancellation paths; the two
        /// query paths repeat these steps inline.
        /// </summary>
        private static string SerializaValidaEnvio<T>(T envio)
        {
            // 512000 is only the initial capacity; the MemoryStream grows if the serialized
            // request is larger.
            Stream stream = new MemoryStream(512000);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            xmlSerializer.Serialize(stream, envio);
            // Serialization leaves the position at the end, so the stream must be rewound before
            // the bytes are copied out.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] tmparray = new byte[stream.Length];
            stream.Read(tmparray, 0, (int)stream.Length);
            // The decoded text is both what gets logged and what Transmite wraps in the SOAP body.
            string enviarXml = Encoding.UTF8.GetString(tmparray);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + enviarXml);
            XmlDocument xDadosv = Funcoes.FunGenericas.CriaXmlDocument(enviarXml);
            // The XML is reparsed with the shared helper so the validator gets an XmlDocument of
            // exactly the string that will be sent.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "publicsoft_nsfe.xsd", xDadosv);
            return enviarXml;
        }
        /// <summary>
        /// Logs the raw SOAP reply and returns the text of its first "return" element in any
        /// namespace. If there is none, the indexer yields null and the InnerText access throws a
        /// NullReferenceException, which the calling operation's catch turns into E99.
        /// </summary>
        private static string ConteudoRetorno(string retorno)
        {
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);
            XmlDocument xResp = new XmlDocument();
            xResp.LoadXml(retorno);
            return xResp.GetElementsByTagName("return", "*")[0].InnerText;
        }
        /// <summary>
        /// Builds the standard E99 error reply under the given root name. For example, raiz
        /// "CancelarNfseResposta" gives a CancelarNfseResposta element with one MensagemRetorno.
        /// The message is the exception text, replaced by the HTTP response body for a WebException
        /// that has a response, or prefixed with "WebException Erro: " when it has none.
        /// </summary>
        private static string RespostaErro(string raiz, Exception ex)
        {
            string mensagem = ex.Message;
            WebException webException = ex as WebException;
            // The cast with as leaves webException null for other exception types, which then keep
            // ex.Message unchanged.
            if (webException != null && webException.Response != null)
            {
                using (var reader = new StreamReader(webException.Response.GetResponseStream()))
                {
                    mensagem = reader.ReadToEnd();
                }
            }
            else if (webException != null)
            {
                mensagem = "WebException Erro: " + ex.Message;
            }
            // Mensagem and Correcao hold the same escaped text; only the root name changes between
            // callers.
            return "<" + raiz + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno>" +
                "<MensagemRetorno>" +
                "<Codigo>E99</Codigo>" +
                "<Mensagem>" + System.Security.SecurityElement.Escape(mensagem) + "</Mensagem>" +
                "<Correcao>" + System.Security.SecurityElement.Escape(mensagem) + "</Correcao>" +
                "</MensagemRetorno>" +
                "</ListaMensagemRetorno>" +
                "</" + raiz + ">";
        }
        /// <summary>
        /// Maps a whole lot, RPS by RPS, into the schema's EnviarLoteRpsEnvio, applying the same
        /// RPS numbering, incidence municipality and country rules as ConverteGerarNfseEnvio with a
        /// few differences: the tomador country code is set only for a non-"1058" service country,
        /// the prestador comes from each RPS, and ResponsavelRetencaoSpecified is not copied.
        /// </summary>
        public publicsoft_nsfe.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            // Looked up once per lot and applied to every RPS in it.
            string formatarRps = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "RpsFormatado");
            EnviarLoteRpsEnvio envio = new EnviarLoteRpsEnvio();
            envio.LoteRps = new tcLoteRps();
            envio.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            envio.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            envio.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            envio.LoteRps.CpfCnpj = new tcCpfCnpj();
            // Every value other than Cpf maps to Cnpj, so the two enum types need not share
            // numeric values.
            envio.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            envio.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            envio.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            envio.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array is sized from QuantidadeRps rather than from the source list, so ListaRps
            // and ComplementoServicos must both hold at least that many entries or the loop throws
            // IndexOutOfRangeException.
            envio.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[envio.LoteRps.QuantidadeRps];
            for (int i = 0; i < envio.LoteRps.QuantidadeRps; i++)
            {
                envio.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                envio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();

                tcInfDeclaracaoPrestacaoServico enviarInfo = envio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                // Source and target objects are walked in parallel through these local aliases;
                // every target node is created fresh, so nothing is shared with the input object.
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInfo = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                enviarInfo.Rps = new publicsoft_nsfe.tcInfRps();
                publicsoft_nsfe.tcInfRps enviarInfRps = enviarInfo.Rps;
                nfsetipos.tcInfRps origInfoRps = origInfo.Rps;
                enviarInfo.Competencia = origInfo.Competencia;

                enviarInfo.Servico = new publicsoft_nsfe.tcDadosServico();
                publicsoft_nsfe.tcDadosServico enviarDadosServico = enviarInfo.Servico;
                nfsetipos.tcDadosServico origDadosServico = origInfo.Servico;

                // Computed for every RPS, but used only when RpsFormatado is "sim"; it then
                // replaces the RPS Id, the RPS number and the declaration Id.
                string rpsFormatado = FormatarRPSEnvio(origInfoRps.IdentificacaoRps.Numero);
                enviarInfRps.Id = formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) ? rpsFormatado : origInfoRps.Id;
                enviarInfRps.IdentificacaoRps = new publicsoft_nsfe.tcIdentificacaoRps();
                enviarInfRps.IdentificacaoRps.Numero = formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) ? rpsFormatado : origInfoRps.IdentificacaoRps.Numero;
                enviarInfRps.IdentificacaoRps.Serie = origInfoRps.IdentificacaoRps.Serie;
                enviarInfRps.IdentificacaoRps.Tipo = origInfoRps.IdentificacaoRps.Tipo;
                enviarInfRps.DataEmissao = origInfoRps.DataEmissao;
                enviarInfRps.Status = origInfoRps.Status;
                // Substitution and intermediary data are never sent, whatever the input holds.
                enviarInfRps.RpsSubstituido = null;

                // The Specified flags follow XmlSerializer's convention: a false flag leaves the
                // optional value-type element out of the XML, so each flag is copied together with
                // its value.
                enviarInfo.RegimeEspecialTributacaoSpecified = origInfo.RegimeEspecialTributacaoSpecified;
                enviarInfo.RegimeEspecialTributacao = origInfo.RegimeEspecialTributacao;
                enviarInfo.OptanteSimplesNacional = origInfo.OptanteSimplesNacional;
                enviarInfo.IncentivoFiscal = origInfo.IncentivoFiscal;
                enviarInfo.Id = formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) ? rpsFormatado : origInfoRps.Id;

                enviarDadosServico.Valores = new publicsoft_nsfe.tcValoresDeclaracaoServico();
                publicsoft_nsfe.tcValoresDeclaracaoServico enviarValores = enviarDadosServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValoresServ = origDadosServico.Valores;

                // ValorServicos has no flag and is always written; every other amount keeps the
                // caller's choice of being present or absent.
                enviarValores.ValorServicos = origValoresServ.ValorServicos;
                enviarValores.ValorDeducoes = origValoresServ.ValorDeducoes;
                enviarValores.ValorDeducoesSpecified = origValoresServ.ValorDeducoesSpecified;
                enviarValores.ValorPis = origValoresServ.ValorPis;
                enviarValores.ValorPisSpecified = origValoresServ.ValorPisSpecified;
                enviarValores.ValorCofins = origValoresServ.ValorCofins;
                enviarValores.ValorCofinsSpecified = origValoresServ.ValorCofinsSpecified;
                enviarValores.ValorInss = origValoresServ.ValorInss;
                enviarValores.ValorInssSpecified = origValoresServ.ValorInssSpecified;
                enviarValores.ValorIr = origValoresServ.ValorIr;
                enviarValores.ValorIrSpecified = origValoresServ.ValorIrSpecified;
                enviarValores.ValorCsll = origValoresServ.ValorCsll;
                enviarValores.ValorCsllSpecified = origValoresServ.ValorCsllSpecified;
                enviarValores.OutrasRetencoes = origValoresServ.OutrasRetencoes;
                enviarValores.OutrasRetencoesSpecified = origValoresServ.OutrasRetencoesSpecified;
                enviarValores.ValorIss = origValoresServ.ValorIss;
                enviarValores.ValorIssSpecified = origValoresServ.ValorIssSpecified;
                enviarValores.Aliquota = origValoresServ.Aliquota;
                enviarValores.AliquotaSpecified = origValoresServ.AliquotaSpecified;
                enviarValores.DescontoIncondicionado = origValoresServ.DescontoIncondicionado;
                enviarValores.DescontoIncondicionadoSpecified = origValoresServ.DescontoIncondicionadoSpecified;
                enviarValores.DescontoCondicionado = origValoresServ.DescontoCondicionado;
                enviarValores.DescontoCondicionadoSpecified = origValoresServ.DescontoCondicionadoSpecified;

                enviarDadosServico.IssRetido = origDadosServico.IssRetido;
                enviarDadosServico.ResponsavelRetencao = origDadosServico.ResponsavelRetencao;
                // The service item code is turned into the schema enum by matching its XML name
                // without dots; an unknown code throws ArgumentException and aborts the whole
                // conversion.
                enviarDadosServico.ItemListaServico = ConverterItemListaServico(origDadosServico.ItemListaServico);
                enviarDadosServico.CodigoCnaeSpecified = origDadosServico.CodigoCnaeSpecified;
                enviarDadosServico.CodigoCnae = origDadosServico.CodigoCnae;
                enviarDadosServico.CodigoTributacaoMunicipio = origDadosServico.CodigoTributacaoMunicipio;
                enviarDadosServico.Discriminacao = origDadosServico.Discriminacao;
                enviarDadosServico.CodigoMunicipio = origDadosServico.CodigoMunicipio;
                enviarDadosServico.CodigoPais = origDadosServico.CodigoPais;
                enviarDadosServico.ExigibilidadeISS = origDadosServico.ExigibilidadeISS;
                // Cleared first so that MunicipioIncidencia is omitted for every exigibility code
                // not listed below.
                enviarDadosServico.MunicipioIncidenciaSpecified = false;

                // For exigibility codes 1, 6 and 7 the incidence municipality is filled with the
                // service municipality code; the caller's own incidence value, if any, is not
                // consulted.
                if (origDadosServico.ExigibilidadeISS == 1 || origDadosServico.ExigibilidadeISS == 6 || origDadosServico.ExigibilidadeISS == 7)
                {
                    enviarDadosServico.MunicipioIncidenciaSpecified = true;
                    enviarDadosServico.MunicipioIncidencia = origDadosServico.CodigoMunicipio;
                }

                enviarDadosServico.NumeroProcesso = origDadosServico.NumeroProcesso;

                enviarInfo.Prestador = new publicsoft_nsfe.tcIdentificacaoPrestador();
                enviarInfo.Prestador.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
                enviarInfo.Prestador.CpfCnpj.ItemElementName = origInfo.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                enviarInfo.Prestador.CpfCnpj.Item = origInfo.Prestador.CpfCnpj.Item;
                enviarInfo.Prestador.InscricaoMunicipal = origInfo.Prestador.InscricaoMunicipal;

                nfsetipos.tcDadosTomador origTomador = origInfo.Tomador;
                // The tomador is sent only when both it and its identification exist; otherwise
                // the target keeps no tomador node at all.
                if (origInfo != null && origInfo.Tomador != null && origInfo.Tomador.IdentificacaoTomador != null)
                {
                    enviarInfo.Tomador = new publicsoft_nsfe.tcDadosTomador();
                    publicsoft_nsfe.tcDadosTomador enviarTomador = enviarInfo.Tomador;
                    enviarTomador.IdentificacaoTomador = new publicsoft_nsfe.tcIdentificacaoTomador();
                    // An identification without CpfCnpj produces an empty IdentificacaoTomador
                    // node, and the municipal registration is then skipped as well.
                    if (origTomador.IdentificacaoTomador != null && origTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        enviarTomador.IdentificacaoTomador.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
                        enviarTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                        enviarTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        enviarTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    enviarTomador.RazaoSocial = origTomador.RazaoSocial;
                    if (origTomador != null && origTomador.Endereco != null)
                    {
                        enviarTomador.Endereco = new publicsoft_nsfe.tcEndereco();
                        enviarTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        enviarTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        enviarTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        enviarTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        enviarTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                        enviarTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        // An unrecognised state code, including one for a foreign address, becomes
                        // AC via ConverterUF.
                        enviarTomador.Endereco.Uf = ConverterUF(origTomador.Endereco.Uf);
                        if (!string.IsNullOrEmpty(enviarDadosServico.CodigoPais))
                        {
                            // The tomador's country code is written only when the service country
                            // is set and is not "1058"; with an empty service country or with
                            // "1058" the element stays unset.
                            if (enviarDadosServico.CodigoPais.Trim() != "1058")
                            {
                                enviarTomador.Endereco.CodigoPais = origTomador.Endereco.CodigoPais.ToString();
                            }

                        }
                        enviarTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    }
                    if (origTomador != null && origTomador.Contato != null)
                    {
                        enviarTomador.Contato = new publicsoft_nsfe.tcContato();
                        enviarTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        enviarTomador.Contato.Email = origTomador.Contato.Email;
                    }
                }
                // For exigibility code 4 the service country is replaced by the one from the
                // matching ComplementoServicos entry, when that entry supplies a non-null value.
                if (origDadosServico.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        enviarDadosServico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }
                enviarInfo.Intermediario = null;
            }
            return envio;
        }

        /// <summary>
        /// Builds the single-RPS GerarNfseEnvio from the first RPS of the lot;
        /// BeltaroEnviarLoteRpsGerarNfse relies on the same numbering rule when it later saves the
        /// formatted RPS number. The prestador document and municipal registration come from the
        /// lot header, while the CPF/CNPJ kind still comes from the RPS.
        /// </summary>
        private GerarNfseEnvio ConverteGerarNfseEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            string formatarRps = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "RpsFormatado");
            GerarNfseEnvio envio = new GerarNfseEnvio();
            envio.Rps = new tcDeclaracaoPrestacaoServico();
            envio.Rps.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();

            tcInfDeclaracaoPrestacaoServico enviarInfo = envio.Rps.InfDeclaracaoPrestacaoServico;
            // A lot with an empty ListaRps throws here; nothing beyond index 0 is read.
            nfsetipos.tcInfDeclaracaoPrestacaoServico origInfo = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            enviarInfo.Rps = new publicsoft_nsfe.tcInfRps();
            publicsoft_nsfe.tcInfRps enviarInfRps = enviarInfo.Rps;
            nfsetipos.tcInfRps origInfoRps = origInfo.Rps;
            enviarInfo.Competencia = origInfo.Competencia;

            enviarInfo.Servico = new publicsoft_nsfe.tcDadosServico();
            publicsoft_nsfe.tcDadosServico enviarDadosServico = enviarInfo.Servico;
            nfsetipos.tcDadosServico origDadosServico = origInfo.Servico;

            string rpsFormatado = FormatarRPSEnvio(origInfoRps.IdentificacaoRps.Numero);
            enviarInfRps.Id = formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) ? rpsFormatado : origInfoRps.Id;
            enviarInfRps.IdentificacaoRps = new publicsoft_nsfe.tcIdentificacaoRps();
            enviarInfRps.IdentificacaoRps.Numero = formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) ? rpsFormatado : origInfoRps.IdentificacaoRps.Numero;
            enviarInfRps.IdentificacaoRps.Serie = origInfoRps.IdentificacaoRps.Serie;
            enviarInfRps.IdentificacaoRps.Tipo = origInfoRps.IdentificacaoRps.Tipo;
            enviarInfRps.DataEmissao = origInfoRps.DataEmissao;
            enviarInfRps.Status = origInfoRps.Status;
            enviarInfRps.RpsSubstituido = null;

            enviarInfo.Id = formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) ? rpsFormatado : origInfoRps.Id;
            enviarInfo.RegimeEspecialTributacaoSpecified = origInfo.RegimeEspecialTributacaoSpecified;
            enviarInfo.RegimeEspecialTributacao = origInfo.RegimeEspecialTributacao;
            enviarInfo.OptanteSimplesNacional = origInfo.OptanteSimplesNacional;
            enviarInfo.IncentivoFiscal = origInfo.IncentivoFiscal;

            enviarDadosServico.Valores = new publicsoft_nsfe.tcValoresDeclaracaoServico();
            publicsoft_nsfe.tcValoresDeclaracaoServico enviarValores = enviarDadosServico.Valores;
            nfsetipos.tcValoresDeclaracaoServico origValoresServ = origDadosServico.Valores;

            enviarValores.ValorServicos = origValoresServ.ValorServicos;
            enviarValores.ValorDeducoesSpecified = origValoresServ.ValorDeducoesSpecified;
            enviarValores.ValorDeducoes = origValoresServ.ValorDeducoes;
            enviarValores.ValorPisSpecified = origValoresServ.ValorPisSpecified;
            enviarValores.ValorPis = origValoresServ.ValorPis;
            enviarValores.ValorCofinsSpecified = origValoresServ.ValorCofinsSpecified;
            enviarValores.ValorCofins = origValoresServ.ValorCofins;
            enviarValores.ValorInssSpecified = origValoresServ.ValorInssSpecified;
            enviarValores.ValorInss = origValoresServ.ValorInss;
            enviarValores.ValorIrSpecified = origValoresServ.ValorIrSpecified;
            enviarValores.ValorIr = origValoresServ.ValorIr;
            enviarValores.ValorCsllSpecified = origValoresServ.ValorCsllSpecified;
            enviarValores.ValorCsll = origValoresServ.ValorCsll;
            enviarValores.OutrasRetencoesSpecified = origValoresServ.OutrasRetencoesSpecified;
            enviarValores.OutrasRetencoes = origValoresServ.OutrasRetencoes;
            enviarValores.ValorIss = origValoresServ.ValorIss;
            enviarValores.ValorIssSpecified = origValoresServ.ValorIssSpecified;
            enviarValores.Aliquota = origValoresServ.Aliquota;
            enviarValores.AliquotaSpecified = origValoresServ.AliquotaSpecified;
            enviarValores.DescontoIncondicionadoSpecified = origValoresServ.DescontoIncondicionadoSpecified;
            enviarValores.DescontoIncondicionado = origValoresServ.DescontoIncondicionado;
            enviarValores.DescontoCondicionadoSpecified = origValoresServ.DescontoCondicionadoSpecified;
            enviarValores.DescontoCondicionado = origValoresServ.DescontoCondicionado;

            enviarDadosServico.IssRetido = origDadosServico.IssRetido;
            enviarDadosServico.ResponsavelRetencao = origDadosServico.ResponsavelRetencao;
            // Unlike the lot converter, this copies ResponsavelRetencaoSpecified, so
            // ResponsavelRetencao is emitted only when the caller flagged it.
            enviarDadosServico.ResponsavelRetencaoSpecified = origDadosServico.ResponsavelRetencaoSpecified;
            enviarDadosServico.ItemListaServico = ConverterItemListaServico(origDadosServico.ItemListaServico);
            enviarDadosServico.CodigoCnaeSpecified = origDadosServico.CodigoCnaeSpecified;
            enviarDadosServico.CodigoCnae = origDadosServico.CodigoCnae;
            enviarDadosServico.CodigoTributacaoMunicipio = origDadosServico.CodigoTributacaoMunicipio;
            enviarDadosServico.Discriminacao = origDadosServico.Discriminacao;
            enviarDadosServico.CodigoMunicipio = origDadosServico.CodigoMunicipio;
            enviarDadosServico.CodigoPais = origDadosServico.CodigoPais;
            enviarDadosServico.ExigibilidadeISS = origDadosServico.ExigibilidadeISS;
            enviarDadosServico.MunicipioIncidenciaSpecified = false;

            if (origDadosServico.ExigibilidadeISS == 1 || origDadosServico.ExigibilidadeISS == 6 || origDadosServico.ExigibilidadeISS == 7)
            {
                enviarDadosServico.MunicipioIncidenciaSpecified = true;
                enviarDadosServico.MunicipioIncidencia = origDadosServico.CodigoMunicipio;
            }

            enviarDadosServico.NumeroProcesso = origDadosServico.NumeroProcesso;

            enviarInfo.Prestador = new publicsoft_nsfe.tcIdentificacaoPrestador();
            enviarInfo.Prestador.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
            enviarInfo.Prestador.CpfCnpj.ItemElementName = origInfo.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            // Taking the number from the lot header keeps it identical to the CNPJ used for
            // configuration, token and file paths.
            enviarInfo.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            enviarInfo.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            nfsetipos.tcDadosTomador origTomador = origInfo.Tomador;
            if (origInfo != null && origInfo.Tomador != null && origInfo.Tomador.IdentificacaoTomador != null)
            {
                enviarInfo.Tomador = new publicsoft_nsfe.tcDadosTomador();
                publicsoft_nsfe.tcDadosTomador enviarTomador = enviarInfo.Tomador;
                enviarTomador.IdentificacaoTomador = new publicsoft_nsfe.tcIdentificacaoTomador();
                if (origTomador.IdentificacaoTomador != null && origTomador.IdentificacaoTomador.CpfCnpj != null)
                {
                    enviarTomador.IdentificacaoTomador.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
                    enviarTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                    enviarTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                    enviarTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                enviarTomador.RazaoSocial = origTomador.RazaoSocial;
                if (origTomador != null && origTomador.Endereco != null)
                {
                    enviarTomador.Endereco = new publicsoft_nsfe.tcEndereco();
                    enviarTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                    enviarTomador.Endereco.Numero = origTomador.Endereco.Numero;
                    enviarTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                    enviarTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                    enviarTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                    enviarTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                    enviarTomador.Endereco.Uf = ConverterUF(origTomador.Endereco.Uf);
                    // The tomador's country is always filled: "1058" unless the state is "EX" in
                    // any letter case, in which case the address's own country code is used. A
                    // null Uf throws here, since Equals is called on it.
                    enviarTomador.Endereco.CodigoPais = origTomador.Endereco.Uf.Equals("EX", StringComparison.OrdinalIgnoreCase) ? origTomador.Endereco.CodigoPais.ToString() : "1058";
                    enviarTomador.Endereco.Cep = origTomador.Endereco.Cep;
                }
                if (origTomador != null && origTomador.Contato != null)
                {
                    enviarTomador.Contato = new publicsoft_nsfe.tcContato();
                    enviarTomador.Contato.Telefone = origTomador.Contato.Telefone;
                    enviarTomador.Contato.Email = origTomador.Contato.Email;
                }
            }
            // Same exigibility 4 rule as the lot converter, reading only ComplementoServicos[0].
            if (origDadosServico.ExigibilidadeISS == 4)
            {
                if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
                    enviarDadosServico.CodigoPais = orig.ComplementoServicos[0].Servico.CodigoPais;
            }
            enviarInfo.Intermediario = null;
            return envio;
        }
        /// <summary>
        /// Copies prestador and protocol into the schema's lot query; the protocol passes through
        /// unchanged, whether it is a GUID from the synchronous send or one issued by the service.
        /// </summary>
        public publicsoft_nsfe.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            publicsoft_nsfe.ConsultarLoteRpsEnvio envio = new publicsoft_nsfe.ConsultarLoteRpsEnvio();

            envio.Prestador = new publicsoft_nsfe.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
            envio.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            envio.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            envio.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            envio.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return envio;
        }
        /// <summary>
        /// Builds the RPS query and, when RpsFormatado is "sim" and a saved mapping exists for the
        /// caller's RPS number, replaces that number with the one actually sent. Without a saved
        /// file BuscarRpsFormatado returns an empty string and the original number is kept.
        /// </summary>
        public publicsoft_nsfe.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            string formatarRps = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "RpsFormatado");
            // The file lookup happens even when formatting is off; it then only costs a log line
            // for a missing file.
            string rpsSalvo = BuscarRpsFormatado(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero);
            ConsultarNfseRpsEnvio envio = new ConsultarNfseRpsEnvio();
            envio.Prestador = new tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new tcCpfCnpj();
            envio.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            envio.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            envio.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            envio.IdentificacaoRps = new tcIdentificacaoRps();
            envio.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            if (formatarRps.Equals("sim", StringComparison.OrdinalIgnoreCase) && !rpsSalvo.Equals(string.Empty)) //se formatou e qrps salvo nao estiver vazio
            {
                envio.IdentificacaoRps.Numero = rpsSalvo;
            }
            envio.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            envio.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return envio;
        }
        /// <summary>
        /// Copies prestador, number range and page into the schema's range query.
        /// </summary>
        public publicsoft_nsfe.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            publicsoft_nsfe.ConsultarNfseFaixaEnvio envio = new publicsoft_nsfe.ConsultarNfseFaixaEnvio();
            envio.Prestador = new publicsoft_nsfe.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
            envio.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            envio.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            envio.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            envio.Faixa = new publicsoft_nsfe.ConsultarNfseFaixaEnvioFaixa();
            envio.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            envio.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            envio.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return envio;
        }

        /// <summary>
        /// Copies the cancellation request, shortening the NFS-e number with FormatarNumeroNfse and
        /// always emitting CodigoCancelamento by forcing its Specified flag.
        /// </summary>
        public publicsoft_nsfe.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            publicsoft_nsfe.CancelarNfseEnvio envio = new publicsoft_nsfe.CancelarNfseEnvio();
            envio.Pedido = new publicsoft_nsfe.tcPedidoCancelamento();
            envio.Pedido.InfPedidoCancelamento = new publicsoft_nsfe.tcInfPedidoCancelamento();
            envio.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new publicsoft_nsfe.tcIdentificacaoNfse();
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new publicsoft_nsfe.tcCpfCnpj();
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FormatarNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            envio.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            envio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return envio;
        }

        /// <summary>
        /// Wraps a request in the provider's SOAP envelope and posts it with the client
        /// certificate, returning the raw reply text. The header carries the production flag, the
        /// token from VerificarToken and the "SenhaNfse" setting in the codigoCidade element; the
        /// request XML goes inside CDATA, unescaped. Every failure is logged and rethrown to the
        /// caller.
        /// </summary>
        public string Transmite(string xml, string url, X509Certificate2 certificado, string operacao, string ambiente, string cnpj)
        {
            // Assigning the static callback affects every later HTTPS request in the process.
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            string senhaNfse = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "SenhaNfse");
            // Only a lowercase "p" counts as production; any other value, including "P", sends
            // false.
            string producao = ambiente.Equals("p") ? "true" : "false";

            try
            {
                // Obtaining the token may itself make a GerarToken call and create the token file,
                // and it does so before the envelope is built.
                string token = VerificarToken(cnpj, url, ambiente);
                string soap = $@"<?xml version=""1.0"" encoding=""utf-8""?><soapenv:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:urn:index.{operacao}""><soapenv:Header><producao xsi:type=""xsd:boolean"">{producao}</producao><token xsi:type=""xsd:string"">{token}</token><codigoCidade xsi:type=""xsd:string"">{senhaNfse}</codigoCidade></soapenv:Header><soapenv:Body><urn:{operacao}><xml><![CDATA[{xml}]]></xml></urn:{operacao}></soapenv:Body></soapenv:Envelope>";
                // The token is masked in the log by replacing the exact text between ">" and
                // "</token>"; the setting in codigoCidade is logged as is.
                nfsecomum.Log.WriteLine(soap.Replace(">" + token + "</token>", ">***</token>"));
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                // The certificate is used for TLS client authentication here; the request XML
                // itself is not signed in this file.
                httpWebRequest.ClientCertificates.Add(certificado);
                httpWebRequest.Method = "POST";
                // The SOAPAction header is the endpoint URL plus "/" and the operation name, in
                // quotes.
                httpWebRequest.Headers.Add("SOAPAction", "\"" + url + "/" + operacao + "\"");
                httpWebRequest.ContentType = "text/xml";
                // The length is measured in UTF-8 bytes, matching the bytes written below, so
                // non-ASCII text in the request does not truncate the body.
                httpWebRequest.ContentLength = System.Text.Encoding.UTF8.GetByteCount(soap);

                Stream dataStream = httpWebRequest.GetRequestStream();
                byte[] dataArray = System.Text.Encoding.UTF8.GetBytes(soap);
                dataStream.Write(dataArray, 0, dataArray.Length);
                dataStream.Close();
                // A non-2xx status surfaces as a WebException whose Response holds the error body
                // that RespostaErro and the query catch blocks read.
                WebResponse response = httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                string result = streamReader.ReadToEnd();
                streamReader.Close();
                return result;
            }
            catch (WebException ex)
            {
                // Both catch blocks only log and rethrow, so callers still see the original
                // exception type and message.
                nfsecomum.Log.WriteLine("[Transmite] - WebException " + ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[Transmite] - Exception " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Finds the enum member whose XmlEnum name, with dots removed, equals the input exactly.
        /// For example, a member tagged "14.01" matches the input "1401" but not "14.01" or "
        /// 1401". Members without an XmlEnum attribute are skipped, and no match throws
        /// ArgumentException naming the value.
        /// </summary>
        public static tsItemListaServico ConverterItemListaServico(string item)
        {
            Type enumType = typeof(tsItemListaServico);

            foreach (FieldInfo field in enumType.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                // Pega o atributo XmlEnumAttribute da FIELD
                object[] attributes = field.GetCustomAttributes(typeof(XmlEnumAttribute), false);
                if (attributes.Length > 0)
                {
                    XmlEnumAttribute xmlAttr = (XmlEnumAttribute)attributes[0];
                    // A null input never matches, so it also ends in the exception below.
                    if (xmlAttr.Name.Replace(".", "") == item)
                        return (tsItemListaServico)field.GetValue(null);
                }
            }

            throw new ArgumentException(string.Format("Valor XML '{0}' não corresponde a nenhum item do enum tsItemListaServico.", item));
        }

        /// <summary>
        /// Builds the number actually sent when RpsFormatado is "sim": the current four-digit year
        /// followed by the RPS number left-padded with zeros to 11 characters. For example, "123"
        /// becomes the year followed by "00000000123", 15 characters in all. A number longer than
        /// 11 characters is not cut, so the result grows past 15.
        /// </summary>
        public static string FormatarRPSEnvio(string rps)
        {
            // The year comes from the local clock at sending time, so the same RPS sent in a
            // different year gets a different number; SalvarRpsFormatado keeps the one actually
            // used.
            string ano = DateTime.Now.Year.ToString();

            // Garante que o número do RPS tenha 11 caracteres com zeros à esquerda
            string numeroFormatado = rps.PadLeft(11, '0');
            return ano + numeroFormatado;
        }
        /// <summary>
        /// Numbers of up to 9 characters pass unchanged; longer ones lose their first four
        /// characters and then leading zeros. For example, "999900000123" gives "123", while
        /// "123456789" stays as is.
        /// </summary>
        public static string FormatarNumeroNfse(string numeroNfse)
        {
            return numeroNfse.Length <= 9 ? numeroNfse : numeroNfse.Substring(4).TrimStart('0');
        }
        /// <summary>
        /// Parses the state code into the schema enum, case-sensitively by member name. Any
        /// failure, such as "ex" or a null value, logs and returns AC instead of throwing, so a bad
        /// state never stops the conversion.
        /// </summary>
        public static publicsoft_nsfe.tsUf ConverterUF(string sigla)
        {
            tsUf enumValue;

            if (Enum.TryParse<tsUf>(sigla, out enumValue))
                return enumValue;
            else
            {
                nfsecomum.Log.WriteLine("[ConverterUF]Retornado valor default " + tsUf.AC);
                return tsUf.AC; // valor padrão
            }
        }
        /// <summary>
        /// Reshapes the NFS-e XML saved by the synchronous send into a ConsultarLoteRpsResposta. A
        /// non-empty error list gives Situacao 1 with its first message; otherwise Situacao 4 with
        /// one CompNfse. Any exception, such as an absent element or too few RPS child nodes, gives
        /// a fixed Situacao 1 E99 reply pointing to the log.
        /// </summary>
        public static void ConverteConsultarLoteRpsSincronoResposta(string resp, ref string resposta)
        {
            try
            {
                var xDoc = new XmlDocument();
                xDoc.LoadXml(resp);
                XmlNodeList conteudo = xDoc.GetElementsByTagName("ListaMensagemRetorno", "*");
                XmlNodeList codigo = xDoc.GetElementsByTagName("Codigo", "*");
                XmlNodeList mensagem = xDoc.GetElementsByTagName("Mensagem", "*");
                XmlNodeList correcao = xDoc.GetElementsByTagName("Correcao", "*");
                XmlNodeList numero = xDoc.GetElementsByTagName("Numero", "*");
                XmlNodeList codigoVerificacao = xDoc.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList dataEmissao = xDoc.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList identificacaoRps = xDoc.GetElementsByTagName("IdentificacaoRps", "*");
                // The error test and the lookups span the whole document, so the first element
                // with each tag name wins wherever it sits.
                if (conteudo.Count > 0 && conteudo[0].HasChildNodes)
                {
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo[0].InnerText + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(mensagem[0].InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(correcao[0].InnerText) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    return;
                }

                // The RPS Numero, Serie and Tipo are read by position as the first three child
                // nodes of the first IdentificacaoRps, so a different child order or interleaved
                // comments or whitespace nodes would shift the values. The NFS-e DataEmissao also
                // fills the RPS date and Competencia, and Status is fixed at 1.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse>" +
                        "<CompNfse>" +
                        "<Nfse>" +
                        "<InfNfse>" +
                        "<Numero>" + numero[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + codigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico>" +
                        "<InfDeclaracaoPrestacaoServico>" +
                        "<Rps>" +
                        "<IdentificacaoRps>" +
                        "<Numero>" + identificacaoRps[0].ChildNodes[0].InnerText + "</Numero>" +
                        "<Serie>" + identificacaoRps[0].ChildNodes[1].InnerText + "</Serie>" +
                        "<Tipo>" + identificacaoRps[0].ChildNodes[2].InnerText + "</Tipo>" +
                        "</IdentificacaoRps>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao>" +
                        "<Status>1</Status>" +
                        "</Rps>" +
                        "<Competencia>" + dataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico>" +
                        "</DeclaracaoPrestacaoServico>" +
                        "</InfNfse>" +
                        "</Nfse>" +
                        "</CompNfse>" +
                        "</ListaNfse>" +
                        "</ConsultarLoteRpsResposta>";
            }
            catch (Exception ex)
            {
                // The exception text only goes to the log; the host receives the fixed E99
                // message.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + ex.Message);
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_publicsoft_v204</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Requests a new access token from the service and returns the text of the first "return"
        /// element. It authenticates with the "TokenDeAcesso" and "SenhaNfse" settings in the SOAP
        /// header and attaches no client certificate. An empty reply raises ArgumentException with
        /// an E99 text, and every failure is logged and rethrown.
        /// </summary>
        public static string GerarToken(string cnpj, string url, string ambiente)
        {
            try
            {
                // Concatenating the bool writes "True" or "False", capitalised as bool.ToString
                // produces them, unlike the lowercase text Transmite sends.
                bool producao = ambiente.Equals("p");
                string tokenAcesso = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "TokenDeAcesso");
                string senhaNfse = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "SenhaNfse");
                // The header holds the configured access token instead of a generated one, and the
                // body has an empty GerarToken element with SOAP encoding style.
                string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:index.GerarToken\"><soapenv:Header><producao xsi:type=\"xsd:boolean\">" + producao + "</producao><token xsi:type=\"xsd:string\">" + tokenAcesso + "</token><codigoCidade xsi:type=\"xsd:string\">" + senhaNfse + "</codigoCidade></soapenv:Header><soapenv:Body><urn:GerarToken soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"/></soapenv:Body></soapenv:Envelope>";
                // The configured access token is masked in the log just as the generated token is
                // in Transmite.
                nfsecomum.Log.WriteLine("Soap \n" + soap.Replace(">" + tokenAcesso + "</token>", ">***</token>"));
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);

                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("SOAPAction", "\"" + url + "/GerarToken\"");
                httpWebRequest.ContentType = "text/xml";
                // Length and body both use Encoding.Default, so the declared length matches the
                // bytes written even though the envelope declares utf-8.
                httpWebRequest.ContentLength = System.Text.Encoding.Default.GetByteCount(soap);

                Stream dataStream = httpWebRequest.GetRequestStream();
                byte[] dataArray = System.Text.Encoding.Default.GetBytes(soap);
                dataStream.Write(dataArray, 0, dataArray.Length);
                dataStream.Close();

                WebResponse response = httpWebRequest.GetResponse();

                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                string result = streamReader.ReadToEnd();
                nfsecomum.Log.WriteLine("Reposta TOKEN recebida");

                XmlDocument xResp = new XmlDocument();
                xResp.LoadXml(result);
                XmlNodeList conteudo = xResp.GetElementsByTagName("return", "*");
                // A reply without any "return" element is treated as an empty token response.
                if (conteudo.Count <= 0)
                {
                    nfsecomum.Log.WriteLine("E99 - Resposta do token veio vazia tente novamente, se o erro persistir chame um administrador do sistema.");
                    throw new ArgumentException("E99 - Resposta do token veio vazia tente novamente, se o erro persistir chame um administrador do sistema.");
                }
                return conteudo[0].InnerText;
            }
            catch (WebException ex)
            {
                nfsecomum.Log.WriteLine("[GerarToken] WebException - Erro ao gerar o token! " + ex.Message + "\n");
                throw ex;
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[GerarToken] Exception - Erro ao gerar o token! " + ex.Message + "\n");
                throw ex;
            }

        }
        /// <summary>
        /// Returns the token cached in "tokens/&lt;cnpj&gt;/token.txt" under the current working
        /// directory, requesting one through GerarToken when the file is missing. Once a token is
        /// stored it is reused on every later call; nothing here expires or replaces it.
        /// </summary>
        public static string VerificarToken(string cnpj, string url, string ambiente)
        {
            // The path depends on the process working directory, so a host that changes it looks
            // in a different cache.
            string tokens = Path.Combine(Directory.GetCurrentDirectory(), "tokens", cnpj, "token.txt");
            string token = string.Empty;
            try
            {
                // On first use the folder is created and the file is opened for writing before
                // GerarToken runs; if GerarToken throws, an empty file is left behind.
                if (!File.Exists(tokens))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tokens));
                    using (StreamWriter streamWriter = new StreamWriter(tokens))
                    {
                        // The token is written as one line and returned straight away, without
                        // reading the file again.
                        token = GerarToken(cnpj, url, ambiente);
                        streamWriter.WriteLine(token);
                        nfsecomum.Log.WriteLine("[VerificarToken] - Token salvo  em : " + tokens);
                        return token;
                    }
                }

                using (StreamReader streamReader = new StreamReader(tokens))
                {
                    token = streamReader.ReadLine();
                    // If the file exists but its first line is empty, a new token is requested and
                    // returned but not written back, so later calls request one again.
                    if (string.IsNullOrEmpty(token))
                        token = GerarToken(cnpj, url, ambiente);
                }
                return token;
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[VerificarToken] Erro ao salvar token em " + tokens + " " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Writes the extracted NFS-e XML to "lotes/&lt;cnpj&gt;/nfse/&lt;protocolo&gt;.txt" under
        /// the working directory, creating folders as needed and overwriting any file of the same
        /// name. Errors are logged with the path and rethrown, which the GerarNfse flow turns into
        /// an E99 reply.
        /// </summary>
        public static void SalvarXmlNfse(string xmlNfse, string protocolo, string cnpj)
        {
            string nfFilePath = Path.Combine(Directory.GetCurrentDirectory(), "lotes", cnpj, "nfse", protocolo + ".txt");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(nfFilePath));
                using (StreamWriter streamWriter = new StreamWriter(nfFilePath))
                {
                    // WriteLine appends a line break after the XML; LoadXml in the later reader
                    // accepts the trailing whitespace.
                    streamWriter.WriteLine(xmlNfse);
                    nfsecomum.Log.WriteLine("[SalvarXmlNfse] - Nfse salva em: " + nfFilePath);
                }
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[SalvarXmlNfse] Erro ao salvar nfse em " + nfFilePath + " " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Reads back the whole file written by SalvarXmlNfse for the protocol and CNPJ. A missing
        /// file raises FileNotFoundException, which is logged and rethrown; the synchronous lot
        /// query has no catch around it.
        /// </summary>
        public static string BuscarXmlNfse(string protocolo, string cnpj)
        {
            string nfFilePath = Path.Combine(Directory.GetCurrentDirectory(), "lotes", cnpj, "nfse", protocolo + ".txt");
            try
            {
                using (StreamReader streamReader = new StreamReader(nfFilePath))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[BuscarXmlNfse] Erro ao salvar nfse em " + nfFilePath + " " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Stores the number actually sent for an RPS in
        /// "lotes/&lt;cnpj&gt;/rps/&lt;rpsOriginal&gt;.txt", keyed by the caller's original number.
        /// Sending the same original number again overwrites the file with the newer value.
        /// </summary>
        public static void SalvarRpsFormatado(string cnpj, string rpsOriginal, string rpsFormatado)
        {
            string rpsFilePath = Path.Combine(Directory.GetCurrentDirectory(), "lotes", cnpj, "rps", rpsOriginal + ".txt");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(rpsFilePath));
                using (StreamWriter streamWriter = new StreamWriter(rpsFilePath))
                {
                    streamWriter.WriteLine(rpsFormatado);
                    nfsecomum.Log.WriteLine("[SalvarRpsFormatado] - Rps formatado salvo em: " + rpsFilePath);
                }
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[SalvarRpsFormatado] Erro ao salvar arquivo de rps formatado em " + rpsFilePath + " " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Looks up the number saved by SalvarRpsFormatado for an original RPS number. A missing
        /// file is logged and yields an empty string, which ConverteConsultarNfseRpsEnvio treats as
        /// "keep the original number"; read errors are logged and rethrown.
        /// </summary>
        public static string BuscarRpsFormatado(string cnpj, string rpsOriginal)
        {
            string rpsFilePath = Path.Combine(Directory.GetCurrentDirectory(), "lotes", cnpj, "rps", rpsOriginal + ".txt");
            try
            {
                if (!File.Exists(rpsFilePath))
                {
                    nfsecomum.Log.WriteLine("[BuscarRpsFormatado] Não foi possível encontrar o arquivo " + rpsFilePath);
                    return string.Empty;
                }
                using (StreamReader streamReader = new StreamReader(rpsFilePath))
                {
                    // Only the first line is read, which holds the whole value because the writer
                    // stores it as one line.
                    string rps = streamReader.ReadLine();
                    nfsecomum.Log.WriteLine("[BuscarRpsFormatado] - " + rps);
                    return rps;
                }
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("[BuscarRpsFormatado] Erro ao buscar arquivo rps formatado em " + rpsFilePath + " " + ex.Message);
                throw ex;
            }
        }
    }
}
