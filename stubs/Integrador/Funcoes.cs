// Stand-in for the integrator's Funcoes library: the configurator reader and the XML helper that plug-ins call.
using System.IO;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            string arquivo = Path.Combine(Directory.GetCurrentDirectory(), "configurador", cnpj + ".txt");
            if (!File.Exists(arquivo))
                return "";
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                int igual = linha.IndexOf('=');
                if (igual > 0 && linha.Substring(0, igual).Trim() == chave)
                    return linha.Substring(igual + 1).Trim();
            }
            return "";
        }

        public static XmlDocument CriaXmlDocument(string xml)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(xml);
            return documento;
        }
    }
}
