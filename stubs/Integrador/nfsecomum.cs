// Stand-in for the integrator's nfsecomum library: the plug-in interface and the routines the host lends to plug-ins.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroEnviarLoteRpsGerarNfse(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string texto)
        {
            File.AppendAllText(Path.Combine(Directory.GetCurrentDirectory(), "nfse.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<MensagemRetorno>" +
                "<Codigo>E999</Codigo>" +
                "<Mensagem>Operação " + operacao + " não implementada para esta solução.</Mensagem>" +
                "<Correcao>Utilize uma operação disponível para o município.</Correcao>" +
                "</MensagemRetorno>" +
                "</ListaMensagemRetorno>";
        }
    }

    public static class ValidadorXml
    {
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument xml)
        {
            xml.Schemas.Add(ns, Path.Combine(AppContext.BaseDirectory, arquivoXsd));
            StringBuilder erros = new StringBuilder();
            xml.Validate((sender, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido para o schema " + arquivoXsd + ": " + erros);
        }
    }
}
