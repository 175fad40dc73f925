/*
 * Runs the plugin end to end. Each test copies the sample configuration into a new temporary
 * folder, makes that folder current, starts a ServidorPublicsoft on a free loopback port and signs
 * with a self-signed certificate built on the spot. Requests come from sample XML files in the
 * exemplo folder beside the test binaries, get patched field by field and are passed to the plugin
 * with the server URL. The reply string the plugin writes back through ref is read with Valor.
 * Dispose stops the server and restores the previous current folder before deleting the temporary
 * one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using plugins;
using publicsoft_nsfe;
using PublicsoftServer;
using Xunit;

// Each test runs in a folder of its own as current folder (configurador/, lotes/, tokens/, nfse.log), against a Publicsoft stand-in of its own.
public class PluginTests : IDisposable
{
    private const string CNPJ = "11222333000181";
    private readonly string pastaAnterior = Directory.GetCurrentDirectory();
    /// <summary>
    /// The "N" format gives the GUID as 32 hex digits without hyphens, so each test instance gets a
    /// folder name of its own.
    /// </summary>
    private readonly string pasta = Path.Combine(Path.GetTempPath(), "publicsoft_" + Guid.NewGuid().ToString("N"));
    private readonly ServidorPublicsoft servidor = new ServidorPublicsoft();
    /// <summary>
    /// Not readonly because two tests rewrite the host to localhost and then expect a Mensagem that
    /// starts with a Not Found heading.
    /// </summary>
    private string url;
    private readonly nfsecomum.IPluginSolucao plugin = new plugin_publicsoft_v204();
    private readonly X509Certificate2 certificado;

    public PluginTests()
    {
        Directory.CreateDirectory(Path.Combine(pasta, "configurador"));
        // Tests later read and rewrite this file through the relative path configurador/, which
        // resolves only after the current folder is changed below.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "exemplo", CNPJ + ".txt"), Path.Combine(pasta, "configurador", CNPJ + ".txt"));
        Directory.SetCurrentDirectory(pasta);
        // Binding to port 0 lets the OS pick a free port; the listener is then closed so the
        // server can bind that same port number.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        servidor.Iniciar(porta);
        url = "http://127.0.0.1:" + porta + "/";
        // The certificate uses RSA 2048 with SHA-256 and PKCS#1 padding, and is valid from now for
        // one day.
        using (RSA chave = RSA.Create(2048))
            certificado = new CertificateRequest("CN=teste", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
    }

    public void Dispose()
    {
        servidor.Parar();
        certificado.Dispose();
        Directory.SetCurrentDirectory(pastaAnterior);
        Directory.Delete(pasta, true);
    }

    private static T Exemplo<T>(string arquivo)
    {
        using (FileStream stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "exemplo", arquivo)))
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }

    /// <summary>
    /// The "*" namespace matches the element by local name in any namespace. If there are fewer
    /// matches than indice, the indexer yields null and InnerText throws instead of returning empty
    /// text.
    /// </summary>
    private static string Valor(string resposta, string elemento, int indice = 0)
    {
        XmlDocument documento = new XmlDocument();
        documento.LoadXml(resposta);
        return documento.GetElementsByTagName(elemento, "*")[indice].InnerText;
    }

    /// <summary>
    /// resposta starts empty and holds whatever the plugin wrote back, whether a success reply or a
    /// message of refusal.
    /// </summary>
    private string Envia()
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(Exemplo<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, certificado, ref resposta);
        return resposta;
    }

    private string ConsultaLote(string protocolo)
    {
        nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = Exemplo<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
        consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
        return resposta;
    }

    private string ConsultaNfseRps(string numeroRps)
    {
        nfsetipos.BeltaroConsultarNfseRpsEnvio consulta = Exemplo<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
        consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numeroRps;
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(consulta, url, certificado, ref resposta);
        return resposta;
    }

    [Fact]
    public void OperacoesNaoOferecidasRespondemMensagemRetorno()
    {
        // With the configuration removed, each call below is still expected to answer with a
        // message naming its operation, and no tokens folder may appear.
        File.Delete(Path.Combine("configurador", CNPJ + ".txt"));
        string resposta = Envia();
        Assert.Contains("EnviarLoteRps", Valor(resposta, "Mensagem"));
        plugin.BeltaroEnviarLoteRpsSincrono(Exemplo<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, certificado, 1, 0, ref resposta);
        Assert.Contains("EnviarLoteRpsSincrono", Valor(resposta, "Mensagem"));
        plugin.BeltaroConsultarNfse(new nfsetipos.BeltaroConsultarNfseEnvio(), url, certificado, ref resposta);
        Assert.Contains("ConsultarNfseFaixa", Valor(resposta, "Mensagem"));
        Assert.False(Directory.Exists("tokens"));
    }

    [Fact]
    public void ConverterItemListaServicoAchaOItemOuRecusa()
    {
        Assert.Equal(tsItemListaServico.Item0107, plugin_publicsoft_v204.ConverterItemListaServico("0107"));
        Assert.Throws<ArgumentException>(() => plugin_publicsoft_v204.ConverterItemListaServico("9999"));
    }

    [Fact]
    public void ConsultarNfseRpsSemNumeroRecusadoPeloSchemaAntesDeEnviar()
    {
        // A null RPS number must fail schema validation inside the plugin, so nothing is sent and
        // no tokens folder is created.
        XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => ConsultaNfseRps(null));
        Assert.Contains("Numero", erro.Message);
        Assert.False(Directory.Exists("tokens"));
    }

    [Fact]
    public void EnviarLoteRpsEConsultarLoteRpsDaNotaEmitida()
    {
        string protocolo = Valor(Envia(), "Protocolo");
        string resposta = ConsultaLote(protocolo);
        Assert.Equal("4", Valor(resposta, "Situacao"));
        // The first note number is the current year followed by eleven digits ending in 1. The
        // second Numero element (index 1) is the RPS number in the form FormatarRPSEnvio gives it.
        Assert.Equal(DateTime.Now.Year + "00000000001", Valor(resposta, "Numero"));
        Assert.Equal(plugin_publicsoft_v204.FormatarRPSEnvio("1"), Valor(resposta, "Numero", 1));
        Assert.Equal("A", Valor(resposta, "Serie"));
        // Switching EnvioSincrono from sim to nao makes the same protocol query come back with
        // code E999.
        File.WriteAllText(Path.Combine("configurador", CNPJ + ".txt"), File.ReadAllText(Path.Combine("configurador", CNPJ + ".txt")).Replace("EnvioSincrono=sim", "EnvioSincrono=nao"));
        Assert.Equal("E999", Valor(ConsultaLote(protocolo), "Codigo"));
    }

    [Fact]
    public void MesmoRpsEnviadoDeNovoConsultaSituacao1ComARecusa()
    {
        // The first send is accepted. Resending the same RPS yields a protocol whose lot query
        // reports Situacao 1 with code E10.
        Envia();
        string resposta = ConsultaLote(Valor(Envia(), "Protocolo"));
        Assert.Equal("1", Valor(resposta, "Situacao"));
        Assert.Equal("E10", Valor(resposta, "Codigo"));
        Assert.StartsWith("E10", Valor(resposta, "MensagemRetorno"));
    }

    [Fact]
    public void ConsultarNfseRpsPeloNumeroDoIntegradorOuRepassaARecusa()
    {
        string nota = Valor(ConsultaLote(Valor(Envia(), "Protocolo")), "Numero");
        string resposta = ConsultaNfseRps("1");
        Assert.Equal(nota, Valor(resposta, "Numero"));
        Assert.Equal(plugin_publicsoft_v204.FormatarRPSEnvio("1"), Valor(resposta, "Numero", 1));
        // RPS 2 was never sent, so the refusal E4 is passed on, and its message contains 2/A/1.
        resposta = ConsultaNfseRps("2");
        Assert.Equal("E4", Valor(resposta, "Codigo"));
        Assert.Contains("2/A/1", Valor(resposta, "Mensagem"));
        url = url.Replace("127.0.0.1", "localhost");
        Assert.StartsWith("<h1>Not Found", Valor(ConsultaNfseRps("1"), "Mensagem"));
    }

    [Fact]
    public void CancelarNfseConfirmaESegundoCancelamentoERecusado()
    {
        Envia();
        nfsetipos.BeltaroCancelarNfseEnvio cancelamento = Exemplo<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
        // The number is built the same way as the first issued note checked in the lot test, so it
        // targets the note the send above produced.
        cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = DateTime.Now.Year + "00000000001";
        string resposta = "";
        plugin.BeltaroCancelarNfse(cancelamento, url, certificado, ref resposta);
        Assert.True(DateTime.TryParse(Valor(resposta, "DataHora"), out _));
        // Cancelling the same note again must be refused with E79 instead of receiving a new
        // DataHora.
        plugin.BeltaroCancelarNfse(cancelamento, url, certificado, ref resposta);
        Assert.Equal("E79", Valor(resposta, "Codigo"));
    }

    [Fact]
    public void TokenDeAcessoForaDoCadastroDaE99()
    {
        // The file is replaced entirely, keeping synchronous sending but giving a token outside
        // the server's register.
        File.WriteAllText(Path.Combine("configurador", CNPJ + ".txt"), "EnvioSincrono=sim\nTokenDeAcesso=desconhecido\nSenhaNfse=senha-clinica-exemplo\n");
        string resposta = Envia();
        Assert.Equal("E99", Valor(resposta, "Codigo"));
        Assert.Contains("token veio vazia", Valor(resposta, "Mensagem"));
        url = url.Replace("127.0.0.1", "localhost");
        Assert.StartsWith("<h1>Not Found", Valor(Envia(), "Mensagem"));
    }
}
