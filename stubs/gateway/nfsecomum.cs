// Stand-in for the gateway program's common part (namespace nfsecomum): the plug-in interface that the
// gateway calls, the envelopes it hands to the plug-in, and its log. Only what the plug-in uses.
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
      string retornaNumeroNfse(string numeroNfse);
      void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
      void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
      void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
      void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
      void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
      void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
   }

   public class BeltaroEnviarLoteRpsEnvio
   {
      public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
      public string Ambiente;
      public ComplementoLote ComplementoLote;
      public ComplementoRps[] ComplementoRps;
      public ComplementoServico[] ComplementoServicos;
   }

   public class ComplementoLote
   {
      public tcDadosPrestador DadosPrestador;
      public string NomeMunicipioPrestador;
   }

   public class ComplementoRps
   {
      public string NomeMunicipioTomador;
      public string Observacao;
   }

   public class ComplementoServico
   {
      public tcIdentificacaoRps IdentificacaoRps;
      public tcDadosServico Servico;
   }

   public class BeltaroConsultarLoteRpsEnvio
   {
      public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
   }

   public class BeltaroConsultarNfseRpsEnvio
   {
      public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
   }

   public class BeltaroConsultarNfseEnvio
   {
      public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
   }

   public class BeltaroCancelarNfseEnvio
   {
      public CancelarNfseEnvio CancelarNfseEnvio;
   }

   public static class Log
   {
      static readonly object trava = new object();

      public static void WriteLine(string texto)
      {
         lock (trava)
            File.AppendAllText("log.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + texto + Environment.NewLine);
      }
   }
}
