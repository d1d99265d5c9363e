// Does the gateway's part: creates the plug-in, reads the operation's envelope from an XML file, calls the
// operation with the web service URL given here and no certificate, and prints the answer.
// Use: mono example.exe versao | numero N | OPERACAO URL ENVELOPE.xml
//      OPERACAO: enviar, sincrono, consultarlote, consultarrps, consultarnfse, cancelar
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;

namespace example
{
   public static class Program
   {
      public static int Main(string[] args)
      {
         // Makes this thread format and parse culture-dependent text as pt-BR (decimal comma,
         // day-first dates) whatever the machine's setting is.
         Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
         // Only an empty argument list is caught here; a known operation given too few arguments
         // makes Executa throw IndexOutOfRangeException.
         if (args.Length == 0)
         {
            Console.Error.WriteLine("uso: example.exe versao | numero N | enviar|sincrono|consultarlote|consultarrps|consultarnfse|cancelar URL ENVELOPE.xml");
            return 1;
         }
         // Prints whatever Executa returns and exits with 0 even for an unknown operation or an
         // answer that reports a rejection.
         Console.WriteLine(Executa(new plugins.plugin_giap_restfull(), args));
         return 0;
      }

      /// <summary>
      /// Dispatches on args[0]. versao and numero return at once, while the web service operations
      /// fill resposta by ref and fall through to return it. args[1] is the URL, args[2] the
      /// envelope file, and the certificate is always null.
      /// </summary>
      public static string Executa(IPluginSolucao plugin, string[] args)
      {
         string resposta = "";
         switch (args[0])
         {
            case "versao":
               string producao = "", homologacao = "";
               plugin.Versao(ref resposta);
               plugin.RetornaURLs(ref producao, ref homologacao);
               // The three values are joined with "\n" so that a caller can split them into three
               // lines, as VersaoEUrls does.
               return resposta + "\n" + producao + "\n" + homologacao;
            case "numero":
               return plugin.retornaNumeroNfse(args[1]);
            case "enviar":
               plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
               break;
            case "sincrono":
               // Passes 3 and 1000 as the tentativas and intervalo arguments.
               plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, 3, 1000, ref resposta);
               break;
            case "consultarlote":
               plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
               break;
            case "consultarrps":
               plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), args[1], null, ref resposta);
               break;
            case "consultarnfse":
               plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), args[1], null, ref resposta);
               break;
            case "cancelar":
               plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), args[1], null, ref resposta);
               break;
            default:
               return "operação desconhecida: " + args[0];
         }
         return resposta;
      }

      /// <summary>
      /// The root element of the file must match what XmlSerializer expects for T. A mismatch
      /// throws InvalidOperationException and a missing file throws FileNotFoundException. The
      /// using block closes the reader in both cases.
      /// </summary>
      public static T Le<T>(string arquivo)
      {
         using (StreamReader leitor = new StreamReader(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
      }
   }
}
