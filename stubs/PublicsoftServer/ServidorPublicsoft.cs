// Stand-in for the city's Publicsoft NFS-e web service: answers the plug-in's SOAP (GerarToken, GerarNfseEnvio, ConsultarNfseRpsEnvio, CancelarNfseEnvio), keeping the notes in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace PublicsoftServer
{
    public class ServidorPublicsoft
    {
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string[]> prestadores = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> sessoes = new Dictionary<string, string>();
        private readonly List<Nota> notas = new List<Nota>();

        private class Nota
        {
            public string Cnpj;
            public int Numero;
            public string Rps;
            public string Xml;
            public bool Cancelada;
        }

        public static void Main(string[] args)
        {
            new ServidorPublicsoft().Iniciar(int.Parse(args[0]));
            Console.WriteLine("Publicsoft (stand-in) ouvindo em http://127.0.0.1:" + args[0] + "/ - Ctrl+C para parar");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar(int porta)
        {
            foreach (string linha in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "prestadores.txt")))
            {
                if (linha.Trim() != "" && !linha.StartsWith("#"))
                    prestadores[linha.Split(';')[0]] = linha.Split(';');
            }
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        public void Parar()
        {
            listener.Close();
        }

        private void Atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string resposta;
                try
                {
                    resposta = Responder(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd());
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soapenv:Fault></soapenv:Body></soapenv:Envelope>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Responder(string soap)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.LoadXml(soap);
            XmlNode operacao = envelope.GetElementsByTagName("Body", "*")[0].FirstChild;
            string token = envelope.GetElementsByTagName("token")[0].InnerText;
            if (operacao.LocalName == "GerarToken")
            {
                string cnpjToken = prestadores.Values.Where(p => p[1] == token && p[2] == envelope.GetElementsByTagName("codigoCidade")[0].InnerText).Select(p => p[0]).FirstOrDefault();
                if (cnpjToken == null)
                    return Envelope("GerarToken", null);
                string sessao = Guid.NewGuid().ToString("N");
                sessoes[sessao] = cnpjToken;
                return Envelope("GerarToken", sessao);
            }

            string raiz = operacao.LocalName.Replace("Envio", "Resposta");
            XmlDocument pedido = new XmlDocument();
            pedido.LoadXml(operacao.InnerText);
            string cnpj;
            if (!sessoes.TryGetValue(token, out cnpj))
                return Envelope(operacao.LocalName, Erro(raiz, "E157", "Token de acesso inválido ou não emitido por este serviço.", "Gere um novo token com GerarToken."));
            if (pedido.GetElementsByTagName("CpfCnpj", NAMESPACE)[0].InnerText != cnpj)
                return Envelope(operacao.LocalName, Erro(raiz, "E158", "O prestador do pedido não é o prestador do token.", "Use o token do próprio prestador."));

            switch (operacao.LocalName)
            {
                case "GerarNfseEnvio":
                    return Envelope(operacao.LocalName, GerarNfse(cnpj, pedido));
                case "ConsultarNfseRpsEnvio":
                    string rps = ChaveRps(pedido);
                    Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Rps == rps);
                    if (nota == null)
                        return Envelope(operacao.LocalName, Erro(raiz, "E4", "RPS " + rps + " não encontrado para este prestador.", "Confira o número, a série e o tipo do RPS."));
                    return Envelope(operacao.LocalName, "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\"><CompNfse>" + nota.Xml + "</CompNfse></ConsultarNfseRpsResposta>");
                case "CancelarNfseEnvio":
                    return Envelope(operacao.LocalName, CancelarNfse(cnpj, pedido));
                default:
                    return Envelope(operacao.LocalName, Erro(raiz, "E999", "Operação " + operacao.LocalName + " não disponível neste serviço.", "Use GerarNfseEnvio, ConsultarNfseRpsEnvio ou CancelarNfseEnvio."));
            }
        }

        private string GerarNfse(string cnpj, XmlDocument pedido)
        {
            string rps = ChaveRps(pedido);
            if (notas.Any(n => n.Cnpj == cnpj && n.Rps == rps))
                return Erro("GerarNfseResposta", "E10", "RPS " + rps + " já informado: a NFS-e dele já foi gerada.", "Envie um RPS com outro número.");
            string[] prestador = prestadores[cnpj];
            Nota nota = new Nota { Cnpj = cnpj, Numero = notas.Count(n => n.Cnpj == cnpj) + 1, Rps = rps };
            nota.Xml = "<Nfse versao=\"2.04\">" +
                "<InfNfse Id=\"nfse" + nota.Numero + "\">" +
                "<Numero>" + DateTime.Now.Year + nota.Numero.ToString("D11") + "</Numero>" +
                "<CodigoVerificacao>" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper() + "</CodigoVerificacao>" +
                "<DataEmissao>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>" +
                "<PrestadorServico>" +
                "<RazaoSocial>" + prestador[3] + "</RazaoSocial>" +
                "<Endereco><Endereco>" + prestador[4] + "</Endereco><Numero>" + prestador[5] + "</Numero><Bairro>" + prestador[6] + "</Bairro><CodigoMunicipio>" + prestador[7] + "</CodigoMunicipio><Uf>" + prestador[8] + "</Uf><Cep>" + prestador[9] + "</Cep></Endereco>" +
                "</PrestadorServico>" +
                "<DeclaracaoPrestacaoServico>" + pedido.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NAMESPACE)[0].OuterXml + "</DeclaracaoPrestacaoServico>" +
                "</InfNfse>" +
                "</Nfse>";
            notas.Add(nota);
            return "<GerarNfseResposta xmlns=\"" + NAMESPACE + "\"><ListaNfse><CompNfse>" + nota.Xml + "</CompNfse></ListaNfse></GerarNfseResposta>";
        }

        private string CancelarNfse(string cnpj, XmlDocument pedido)
        {
            string numero = pedido.GetElementsByTagName("Numero", NAMESPACE)[0].InnerText;
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Numero.ToString() == numero);
            if (nota == null)
                return Erro("CancelarNfseResposta", "E78", "NFS-e " + numero + " não encontrada para este prestador.", "Informe o número de uma NFS-e emitida.");
            if (nota.Cancelada)
                return Erro("CancelarNfseResposta", "E79", "NFS-e " + numero + " já está cancelada.", "Nenhuma ação é necessária.");
            nota.Cancelada = true;
            return "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\"><RetCancelamento><NfseCancelamento><Confirmacao><DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
        }

        private static string ChaveRps(XmlDocument pedido)
        {
            XmlElement identificacao = (XmlElement)pedido.GetElementsByTagName("IdentificacaoRps", NAMESPACE)[0];
            return identificacao["Numero", NAMESPACE].InnerText + "/" + identificacao["Serie", NAMESPACE].InnerText + "/" + identificacao["Tipo", NAMESPACE].InnerText;
        }

        private static string Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return "<" + raiz + " xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        private static string Envelope(string operacao, string retorno)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>" +
                "<ns1:" + operacao + "Response xmlns:ns1=\"urn:index." + operacao + "\">" + (retorno == null ? "" : "<return>" + SecurityElement.Escape(retorno) + "</return>") + "</ns1:" + operacao + "Response>" +
                "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        }
    }
}
