/*
 * Loads a plug-in assembly at run time, casts an instance of one of its classes to
 * nfsecomum.IPluginSolucao and prints its version. It then reads the XML file into the request
 * type that fits the operation named in the first argument. That request, the URL and a
 * short-lived self-signed certificate go to the matching plug-in method. The plug-in fills the
 * response string, which is printed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace exemplo
{
    // Faz o papel do integrador: carrega o plug-in, lê a requisição do arquivo XML, chama a operação e mostra a resposta.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly three arguments are expected, in order: operation, XML file path and URL.
            // Any other count prints the usage line and exits with code 1.
            if (args.Length != 3)
            {
                Console.WriteLine("uso: dotnet run -- <Operacao> <arquivo.xml> <url>");
                return 1;
            }
            // The assembly and class are found by name at run time, so only the interface type is
            // needed at compile time.
            nfsecomum.IPluginSolucao plugin = (nfsecomum.IPluginSolucao)Assembly.Load("plugin_publicsoft_v204").CreateInstance("plugins.plugin_publicsoft_v204");
            string versao = "";
            plugin.Versao(ref versao);
            Console.WriteLine("plugin_publicsoft_v204 versão " + versao);

            string arquivo = args[1];
            string url = args[2];
            string resposta = "";
            // A new 2048-bit RSA key and a certificate valid from now for one day are created on
            // every run. Both are disposed once the operation returns.
            using (RSA chave = RSA.Create(2048))
            using (X509Certificate2 certificado = new CertificateRequest("CN=Certificado A1 de teste", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
            {
                // Each case fixes the type the XML is read into. A file whose root element does
                // not match that type makes XmlSerializer throw.
                switch (args[0])
                {
                    case "EnviarLoteRps":
                        plugin.BeltaroEnviarLoteRps(Ler<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        plugin.BeltaroEnviarLoteRpsSincrono(Ler<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 3, 5, ref resposta);
                        break;
                    case "EnviarLoteRpsGerarNfse":
                        plugin.BeltaroEnviarLoteRpsGerarNfse(Ler<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        plugin.BeltaroConsultarLoteRps(Ler<nfsetipos.BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        plugin.BeltaroConsultarNfseRps(Ler<nfsetipos.BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfse":
                        plugin.BeltaroConsultarNfse(Ler<nfsetipos.BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
                        break;
                    case "CancelarNfse":
                        plugin.BeltaroCancelarNfse(Ler<nfsetipos.BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
                        break;
                    default:
                        // Returning here skips printing the response, which is still empty.
                        Console.WriteLine("Operação desconhecida: " + args[0]);
                        return 1;
                }
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The file is opened read-only and always closed by the using block, even when
        /// deserialization throws.
        /// </summary>
        private static T Ler<T>(string arquivo)
        {
            using (FileStream stream = File.OpenRead(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
