using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using example;
using nfsecomum;
using webservice;
using Xunit;

namespace plugin_giap_restfull.Tests
{
   // The web service stand-in on a free loopback port, and a clean working folder for the lotes files.
   public class ServicoEmTeste : IDisposable
   {
      public readonly string Url;
      readonly ServicoGiap servico;

      public ServicoEmTeste()
      {
         // Puts every relative path (configurador.txt, log.txt, lotes and the envelope XML files)
         // in the test binaries' folder.
         Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
         // Removes lotes files from earlier runs so that a stale file cannot answer a protocol
         // lookup.
         if (Directory.Exists("lotes"))
            Directory.Delete("lotes", true);
         // Threads that never set their own culture, such as the listener thread started below,
         // then use pt-BR like example's Main does.
         CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-BR");
         // Binding port 0 lets the system choose a free port. The listener is stopped again right
         // away so that ServicoGiap can take that port.
         TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
         livre.Start();
         int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
         livre.Stop();
         // The service takes the part of the token before '-' as the inscrição, 12345. CHAVE123
         // must equal the key that Configura writes, or the service answers 401.
         servico = new ServicoGiap(porta, new[] { "12345-CHAVE123" });
         servico.Inicia();
         Url = "http://127.0.0.1:" + porta + "/";
      }

      public void Dispose()
      {
         // Closing the listener ends the accept loop running on the service's background thread.
         servico.Para();
      }
   }

   public class PluginTests : IClassFixture<ServicoEmTeste>
   {
      const string CNPJ = "11222333000181";
      /// <summary>
      /// Static because xUnit builds a new PluginTests for each test. Every emission in the run
      /// therefore gets a distinct RPS number, and after an Emite call the field still holds the
      /// number just used.
      /// </summary>
      static int proximoRps = 100;
      readonly string url;
      readonly IPluginSolucao plugin = new plugins.plugin_giap_restfull();

      public PluginTests(ServicoEmTeste servico)
      {
         url = servico.Url;
         // Runs before every test, so a setting written by an earlier test (layout,
         // ConsultarArquivo or a wrong key) does not carry over.
         Configura();
      }

      /// <summary>
      /// Writes the CHAVE line and then one "CNPJ;ajuste" line for each argument. "VERSAO_LAYOUT;"
      /// with nothing after it gives an empty value, which FunGenericas returns the same way as a
      /// missing name, namely "".
      /// </summary>
      static void Configura(params string[] ajustes)
      {
         string texto = CNPJ + ";CHAVE;CHAVE123\n";
         foreach (string ajuste in ajustes)
            texto += CNPJ + ";" + ajuste + "\n";
         File.WriteAllText("configurador.txt", texto);
      }

      /// <summary>
      /// Reads enviar.xml anew on each call so that changes made by muda never reach the next
      /// emission. The RPS number is set before muda runs, so muda can still change it.
      /// </summary>
      string Emite(Action<BeltaroEnviarLoteRpsEnvio> muda = null)
      {
         BeltaroEnviarLoteRpsEnvio envio = Program.Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
         envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (++proximoRps).ToString();
         if (muda != null)
            muda(envio);
         string resposta = "";
         plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
         return resposta;
      }

      static string Valor(string xml, string elemento)
      {
         // Takes the first match only and gives "" when there is none. It matches only tags with
         // no attributes, so "<Protocolo>ABC</Protocolo>" gives "ABC" but "<Protocolo
         // x=\"1\">ABC</Protocolo>" gives "".
         return Regex.Match(xml, "<" + elemento + ">([^<]*)</" + elemento + ">").Groups[1].Value;
      }

      // The lotes file of a protocol: verification code and RPS, date, note number.
      static string[] Lote(string protocolo)
      {
         // The file name is the CNPJ, a dot and the protocol. A missing file throws
         // FileNotFoundException.
         return File.ReadAllLines(Path.Combine("lotes", CNPJ + "." + protocolo));
      }

      static string XmlEnviado()
      {
         string log = File.ReadAllText("log.txt");
         // log.txt grows over the whole run, so only the text from the latest "XML DE ENVIO"
         // marker on is kept. Without a marker LastIndexOf gives -1 and Substring throws.
         return log.Substring(log.LastIndexOf("XML DE ENVIO"));
      }

      static nfsetipos.tcValoresDeclaracaoServico Valores(BeltaroEnviarLoteRpsEnvio envio)
      {
         return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores;
      }

      [Fact]
      public void VersaoEUrls()
      {
         string[] linhas = Program.Executa(plugin, new[] { "versao" }).Split('\n');
         // The three lines come from Versao and RetornaURLs, in that order.
         Assert.Equal(new[] { "13", "http://ws.giap.com.br/WSNfsesMUNICIPIOfseresources/ws/", "Não possui homologação" }, linhas);
      }

      [Fact]
      public void NumeroNfseDescartaAnoAcimaDeOnzeDigitos()
      {
         // Expected trace: 202600000000123 has 15 characters, more than eleven, so its first four
         // go (00000000123) and then the leading zeros (123). 00000000045 has exactly eleven, so
         // it only loses its leading zeros and gives 45.
         Assert.Equal("123", Program.Executa(plugin, new[] { "numero", "202600000000123" }));
         Assert.Equal("45", Program.Executa(plugin, new[] { "numero", "00000000045" }));
      }

      [Fact]
      public void EmiteLayout3PeloExemplo()
      {
         // Goes through Executa and Le so that the example path is covered too. With no
         // VERSAO_LAYOUT line, this is the layout 3 case.
         string resposta = Program.Executa(plugin, new[] { "enviar", url, "enviar.xml" });
         string protocolo = Valor(resposta, "Protocolo");
         Assert.Equal("1", Valor(resposta, "NumeroLote"));
         Assert.Equal("2026-12-14T10:00:00", Valor(resposta, "DataRecebimento"));
         string[] lote = Lote(protocolo);
         Assert.StartsWith(protocolo + ".", lote[0]);
         // lote[2] is the note number, and a second lotes file named after it is expected as well.
         Assert.True(File.Exists(Path.Combine("lotes", CNPJ + "." + lote[2])));
      }

      [Fact]
      public void EmiteLayout2EmSimulacao()
      {
         Configura("VERSAO_LAYOUT;2");
         // The test expects a protocol back and the inscrição in an <im> element, the name the
         // service falls back to when InscricaoMunicipal is absent.
         string protocolo = Valor(Emite(e => e.Ambiente = "h"), "Protocolo");
         Assert.NotEqual("", protocolo);
         Assert.StartsWith(protocolo + ".", Lote(protocolo)[0]);
         Assert.Contains("<im>12345</im>", XmlEnviado());
      }

      [Fact]
      public void EmiteLayout4ComValoresENaturezaDaOperacao()
      {
         Configura("VERSAO_LAYOUT;4");
         string protocolo = Valor(Emite(e =>
         {
            // ValorInss is set without ValorInssSpecified, and layout 4 is still expected to send
            // it as 30.00. An ExigibilidadeISS of 3 is expected to come out as NaturezaOperacao 3.
            Valores(e).ValorInss = 30.00m;
            e.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 3;
         }), "Protocolo");
         Assert.StartsWith(protocolo + ".", Lote(protocolo)[0]);
         string enviado = XmlEnviado();
         Assert.Contains("<ValorInss>30.00</ValorInss>", enviado);
         Assert.Contains("<ValorIss>75.00</ValorIss>", enviado);
         Assert.Contains("<NaturezaOperacao>3</NaturezaOperacao>", enviado);

         // This call keeps the envelope's ExigibilidadeISS and changes only CodigoMunicipio, and
         // then NaturezaOperacao 2 is expected.
         Emite(e => e.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 3509502);
         Assert.Contains("<NaturezaOperacao>2</NaturezaOperacao>", XmlEnviado());
      }

      [Fact]
      public void LoteComDoisRpsNosLayouts3E2()
      {
         // "" keeps the VERSAO_LAYOUT line with an empty value, which is the layout 3 case. Both
         // layouts must send two RPS elements (tns:Rps or notaFiscal), and only layout 3 wraps
         // them in tns:ListaRps.
         foreach (string layout in new[] { "", "2" })
         {
            Configura("VERSAO_LAYOUT;" + layout);
            string protocolo = Valor(Emite(e =>
            {
               // The second RPS comes from a fresh read of the envelope with its own number.
               // ComplementoRps grows in step with ListaRps, and QuantidadeRps is set to 2 to
               // match.
               BeltaroEnviarLoteRpsEnvio outro = Program.Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
               outro.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (++proximoRps).ToString();
               e.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { e.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], outro.EnviarLoteRpsEnvio.LoteRps.ListaRps[0] };
               e.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
               e.ComplementoRps = new[] { e.ComplementoRps[0], outro.ComplementoRps[0] };
            }), "Protocolo");
            Assert.StartsWith(protocolo + ".", Lote(protocolo)[0]);
            string enviado = XmlEnviado();
            Assert.Equal(2, Regex.Matches(enviado, "<(tns:Rps|notaFiscal)>").Count);
            Assert.Equal(layout == "" ? 1 : 0, Regex.Matches(enviado, "<tns:ListaRps>").Count);
         }
      }

      [Fact]
      public void Layout3DescontaInssSemIssDoValorLiquido()
      {
         Emite(e =>
         {
            // With ISS left out and INSS 30 marked as given, the expected net value of 1470.00 has
            // the 30 of INSS taken off and no ISS.
            Valores(e).ValorIssSpecified = false;
            Valores(e).ValorInss = 30;
            Valores(e).ValorInssSpecified = true;
         });
         Assert.Contains("<tipos:ValorLiquidoNfse>1470.00</tipos:ValorLiquidoNfse>", XmlEnviado());
      }

      [Fact]
      public void EmiteSincrono()
      {
         // Goes through Executa, which passes 3 and 1000 as tentativas and intervalo.
         string resposta = Program.Executa(plugin, new[] { "sincrono", url, "enviar.xml" });
         Assert.StartsWith(Valor(resposta, "Protocolo") + ".", Lote(Valor(resposta, "Protocolo"))[0]);
      }

      [Fact]
      public void ConsultaLotePeloServico()
      {
         string protocolo = Valor(Emite(), "Protocolo");
         BeltaroConsultarLoteRpsEnvio envio = Program.Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
         envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
         string resposta = "";
         plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
         // The protocol is expected to be the service's verification code. DataEmissao must start
         // with today's date because the service stamps each note with DateTime.Now.
         Assert.Equal("4", Valor(resposta, "Situacao"));
         Assert.Equal(protocolo, Valor(resposta, "CodigoVerificacao"));
         Assert.Equal(Lote(protocolo)[2], Valor(resposta, "Numero"));
         Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd") + "T", Valor(resposta, "DataEmissao"));
      }

      [Fact]
      public void ConsultaLotePeloArquivo()
      {
         string protocolo = Valor(Emite(), "Protocolo");
         // Set after the emission, so the lotes file is already there. DataEmissao must then equal
         // line [1] of that file exactly, not a date from the service.
         Configura("ConsultarArquivo;sim");
         BeltaroConsultarLoteRpsEnvio envio = Program.Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
         envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
         string resposta = "";
         plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
         Assert.Equal("4", Valor(resposta, "Situacao"));
         Assert.Equal(Lote(protocolo)[2], Valor(resposta, "Numero"));
         Assert.Equal(Lote(protocolo)[1], Valor(resposta, "DataEmissao"));
      }

      [Fact]
      public void ConsultaNfsePorRps()
      {
         string protocolo = Valor(Emite(), "Protocolo");
         BeltaroConsultarNfseRpsEnvio envio = Program.Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
         // proximoRps still holds the number that the Emite call just above used.
         envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = proximoRps.ToString();
         string resposta = "";
         plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
         Assert.StartsWith("<ConsultarNfseRpsResposta", resposta);
         Assert.Equal(protocolo, Valor(resposta, "CodigoVerificacao"));
         Assert.Equal(Lote(protocolo)[2], Valor(resposta, "Numero"));
      }

      [Fact]
      public void ConsultaNfsePorNumero()
      {
         string protocolo = Valor(Emite(), "Protocolo");
         BeltaroConsultarNfseEnvio envio = Program.Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
         // The range starts at the note's own number, read from its lotes file.
         envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = Lote(protocolo)[2];
         string resposta = "";
         plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);
         Assert.Contains("<ListaNfse>", resposta);
         Assert.Equal(protocolo, Valor(resposta, "CodigoVerificacao"));
         Assert.Equal(Lote(protocolo)[2], Valor(resposta, "Numero"));
      }

      [Fact]
      public void CancelaNfse()
      {
         string numero = Lote(Valor(Emite(), "Protocolo"))[2];
         BeltaroCancelarNfseEnvio envio = Program.Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
         envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
         string resposta = "";
         plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
         Assert.Contains("<RetCancelamento>", resposta);
         Assert.Equal(numero, Valor(resposta, "Numero"));

         // The second cancellation of the same note gets E4 from the service. The test expects the
         // plug-in to pass that code and message through into resposta, overwriting the previous
         // answer.
         plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
         Assert.Equal("E4", Valor(resposta, "Codigo"));
         Assert.Contains("já está cancelada", Valor(resposta, "Mensagem"));
      }

      [Fact]
      public void EmissaoRecusadaDevolveMensagemDoServico()
      {
         // A ValorServicos of 0 fails the service's "greater than zero" check, which answers with
         // code E2.
         string resposta = Emite(e => Valores(e).ValorServicos = 0);
         Assert.Equal("E2", Valor(resposta, "Codigo"));
         Assert.Contains("maior que zero", Valor(resposta, "Mensagem"));

         // With a wrong key the Authorization token is not in the service's list, so it answers
         // 401 with an HTML page. The plug-in is expected to report code 99 with the page's
         // heading as the message. The next test's constructor restores the key.
         File.WriteAllText("configurador.txt", CNPJ + ";CHAVE;ERRADA\n");
         resposta = Emite();
         Assert.Equal("99", Valor(resposta, "Codigo"));
         Assert.Equal("Token de acesso inválido", Valor(resposta, "Mensagem"));
      }

      [Fact]
      public void ConsultaSemArquivoOuSemNotaNoServico()
      {
         BeltaroConsultarLoteRpsEnvio envio = Program.Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
         string resposta = "";
         // Nothing has been emitted for the envelope's own protocol and no lotes file exists, so
         // Situacao 3 with code 99 is expected.
         plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
         Assert.Equal("3", Valor(resposta, "Situacao"));
         Assert.Equal("99", Valor(resposta, "Codigo"));

         // Needed because the fixture deleted lotes and no emission may have created it yet.
         Directory.CreateDirectory("lotes");
         // The file is named for the envelope's protocol, PROTOCOLO. Its first line holds a code
         // the service never issued, and code 77 is expected for that.
         File.WriteAllText(Path.Combine("lotes", CNPJ + ".PROTOCOLO"), "DESCONHECIDO.1.A.1\n2026-12-14T10:00:00\n1\n");
         plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
         Assert.Equal("77", Valor(resposta, "Codigo"));
      }
   }
}
