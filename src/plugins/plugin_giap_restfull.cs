/*
 * Turns the program's NFS-e operations (send a batch, query by batch protocol, by RPS, by note
 * number, and cancel) into plain XML HTTP POSTs to a municipal web service, then rewrites each
 * reply as ABRASF-style response XML. Each public operation reads per-CNPJ settings through
 * Funcoes.FunGenericas, builds the request, calls Transmite and reads the reply by tag name in any
 * namespace. VERSAO_LAYOUT selects the request layout and URL path, and ConsultarArquivo decides
 * whether queries take their data from local files. A successful send writes up to three files in
 * a "lotes" folder under the working directory, and the three query operations read those files to
 * recover the verification code and RPS identity before querying the service. A send must
 * therefore happen before its queries, in the same working directory, and every call resets
 * process-wide ServicePointManager settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;
using nfsecomum;
using System.Xml.Serialization;
using plugin_giap_restfull_v4;

namespace plugins
{
   /// <summary>
   /// The host loads this plugin through IPluginSolucao. It keeps no instance state, so calls share
   /// data only through the "lotes" files and the process-wide network settings.
   /// </summary>
   public class plugin_giap_restfull : IPluginSolucao
   {
      /// <summary>
      /// Reported to the host by Versao. VERSAO, the longer label, only appears in log lines.
      /// </summary>
      const string VERSAONOVA = "13";
      const string VERSAO = "v13 16/07/2025";
      const string NAMESPACE = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
      const string CABECALHO = "";

      /// <summary>
      /// Writes VERSAONOVA into the ref argument and ignores whatever value the caller passed in.
      /// </summary>
      public void Versao(ref string versao)
      {
         versao = VERSAONOVA;
      }
      /// <summary>
      /// Every operation below appends a path such as "consulta" or "v3/emissao" to the base URL
      /// the host passes in. The production value therefore ends with a slash. The homologation
      /// value is only a message, because no second endpoint is configured.
      /// </summary>
      public void RetornaURLs(ref string producao, ref string homologacao)
      {
         producao = "http://ws.giap.com.br/WSNfsesMUNICIPIOfseresources/ws/";
         homologacao = "Não possui homologação";
      }

      /// <summary>
      /// Removes a 4-character prefix from long note numbers and drops leading zeros. For example,
      /// "000100000042" is 12 characters, so Substring(4) gives "00000042", and parsing that
      /// returns "42". Input of 11 characters or fewer is parsed as-is, and an empty string returns
      /// "0".
      /// </summary>
      public string retornaNumeroNfse(string numeroNfse)
      {
         int i = 0;
         // Only inputs longer than 11 characters after trimming carry the prefix. The cut is made
         // on the untrimmed string.
         if (numeroNfse.Trim().Length > 11)
         {
            numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
         }
         // When this check runs, the value is either the original text or the reparsed digits. In
         // both cases int.Parse caps the result at Int32 range.
         if (numeroNfse != null && numeroNfse != "")
            i = int.Parse(numeroNfse);
         return i.ToString();
      }

      /// <summary>
      /// Logs the server certificate name and accepts the connection only when the TLS handshake
      /// reported no policy errors at all.
      /// </summary>
      private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
      {
         Log.WriteLine("Validando certificado: " + certificate.GetName());
         return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
      }
      /// <summary>
      /// Sends the batch in one of three layouts and turns the reply into an EnviarLoteRpsResposta.
      /// On success it also writes the lookup files that the query methods need later. The resposta
      /// argument is changed only when the reply is an HTML page or contains a statusEmissao
      /// element. Any other well-formed XML reply leaves the caller's value as it was.
      /// </summary>
      public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
      {
         Log.WriteLine("plugin_giap_restfull BeltaroEnviarLoteRps " + VERSAO);

         string xmlenvio = "";
         // The layout comes from per-CNPJ configuration. "2" selects the hand-built <nfe> layout,
         // "4" selects the serialized object model, and any other value, including empty, falls
         // back to the prefixed EnviarLoteRpsEnvio layout.
         string versaoLayout = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "VERSAO_LAYOUT");
         Log.WriteLine("Versão Layout Giap_restfull:" + versaoLayout);
         if (versaoLayout.Equals("2"))
            xmlenvio = ConverteEnviarLoteRpsEnvioV2(envio.EnviarLoteRpsEnvio, envio);
         else if (versaoLayout.Equals("4"))
         {
            // Layout 4 builds a typed object graph first and then serializes it. The other two
            // layouts concatenate strings directly.
            plugin_giap_restfull_v4.EnviarLoteRpsEnvio objetoenvio = ConverteEnviarLoteRpsEnvioV4(envio.EnviarLoteRpsEnvio, envio);
            xmlenvio = SerializarParaXml(objetoenvio);

         }
         else
            xmlenvio = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);

         Log.WriteLine("XML DE ENVIO: \r\n" + xmlenvio);

         // Parsing the request here makes a malformed request throw XmlException before any
         // network traffic. This document is not reused for the request; it is replaced when the
         // reply is parsed.
         XmlDocument doc = new XmlDocument();
         doc.LoadXml(xmlenvio);

         if (certificado != null)
         {
            Log.WriteLine("certificado versao:" + certificado.Version);
            Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
         }

         // These are static settings for the whole process. Turning off Expect: 100-continue makes
         // the POST send its body at once instead of waiting for an interim response from the
         // server.
         ServicePointManager.Expect100Continue = false;

         // Sets the protocols allowed for every later HttpWebRequest in the process, not only this
         // plugin's. Each operation repeats this assignment before it transmits.
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
         string inscMunicipalPrestador = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal.Trim();
         string chaveConfigurador = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
         Log.WriteLine("chaveConfigurador:" + (string.IsNullOrEmpty(chaveConfigurador) ? "" : "****"));
         // The Authorization header value is the provider's trimmed municipal registration, a
         // hyphen, and the configured key, for example "12345-abc". Only the masked form is
         // logged.
         string token = inscMunicipalPrestador + "-" + chaveConfigurador;
         Log.WriteLine("Authorization:" + inscMunicipalPrestador + "-****");
         // The path depends on both the layout and the environment. Ambiente "p" goes to the
         // emission path, and any other value goes to the matching simulation path.
         if (versaoLayout.Equals("2"))
         {
            if (envio.Ambiente.Equals("p"))
               url += "v2/emissao";
            else
               url += "v2/emissao/simula";
         }
         else if (versaoLayout.Equals("4"))
         {
            if (envio.Ambiente.Equals("p"))
               url += "emitir_nfe";
            else
               url += "simula_nfe";
         }
         else
         {
            if (envio.Ambiente.Equals("p"))
               url += "v3/emissao";
            else
               url += "v3/emissao/simula";
         }
         Log.WriteLine("url_transmissão:" + url);

         // Transmite returns the body of the error response when the server answers with an HTTP
         // error. It returns an empty string when there was no response at all, and the parse
         // below then throws XmlException.
         string respostaPrefeitura = Transmite(url, certificado, "POST", token, xmlenvio, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);

         Log.WriteLine("RESPOSTA PREFEITURA:\r\n" + respostaPrefeitura);

         // Some replies are HTML pages instead of XML. The text between the first "<h1>" and the
         // first "</h1>" becomes the error message under code 99, and the page is never parsed as
         // XML.
         if (respostaPrefeitura.Contains("<h1>"))
         {
            Log.WriteLine("Contem h1");
            int posInicio = respostaPrefeitura.IndexOf("<h1>", 0);
            int posFim = respostaPrefeitura.IndexOf("</h1>", 0);
            // The start index skips the 4 characters of "<h1>". The length is the distance to
            // "</h1>", so for "<h1>Erro</h1>" the result is "Erro".
            string descricaoErro = respostaPrefeitura.Substring(posInicio + 4, posFim - (posInicio + 4));
            Log.WriteLine("descricao:" + descricaoErro);
            resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                        "<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>99</Codigo>\n<Mensagem>" + descricaoErro + "</Mensagem>\n<Correcao>Verificar dados de envio e realizar novo envio</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</EnviarLoteRpsResposta>";


         }
         else
         {
            doc = new XmlDocument();
            doc.LoadXml(respostaPrefeitura);
            string resultado = "";
            // Tags are searched in any namespace, so the reply is matched whether or not the
            // service puts a namespace on its elements. Without statusEmissao, none of the
            // branches below run.
            XmlNodeList nodesStatusEmissao = doc.GetElementsByTagName("statusEmissao", "*");
            if (nodesStatusEmissao != null && nodesStatusEmissao.Count > 0)
            {
               string codigoVerificacao = "";
               // Any status text other than exactly "200" counts as a rejection, including values
               // that only differ in whitespace.
               if (nodesStatusEmissao[0].InnerText != "200")
               {
                  string codeErro = "";
                  string mensagemErro = "";

                  // Codigo
                  var messages = doc.GetElementsByTagName("messages", "*");
                  if (messages.Count > 0)
                  {
                     // When there are several "messages" elements, each pass overwrites the values
                     // from the one before, so the code and text of the last element are reported.
                     foreach (XmlElement message in messages)
                     {
                        codeErro = message.GetAttribute("code");
                        mensagemErro = message.GetAttribute("message");
                     }
                  }
                  // If the message attributes gave no code, the first "code" element is used. If
                  // there is no such element either, the status value itself becomes the code.
                  if (string.IsNullOrEmpty(codeErro))
                  {
                     var nodeErro = doc.GetElementsByTagName("code", "*");
                     codeErro = nodeErro.Count > 0 ? nodeErro[0].InnerText : nodesStatusEmissao[0].InnerText;
                  }

                  // Mensagem
                  if (string.IsNullOrEmpty(mensagemErro))
                  {
                     var nodesMsgErro = doc.GetElementsByTagName("messages", "*");
                     // As a last resort the message is the whole inner text of the first
                     // "messages" element, which covers replies that put the text in content
                     // instead of attributes.
                     mensagemErro = nodesMsgErro.Count > 0 ? nodesMsgErro[0].InnerText :  "Prefeitura não retornou resposta.";
                  }


                  // The code and message are inserted without XML escaping, so a "<" or "&" from
                  // the service makes the rebuilt response malformed for whoever parses it.
                  resultado = "  <MensagemRetorno>\n   <Codigo>" + codeErro + "</Codigo>\n   <Mensagem>" + mensagemErro + "</Mensagem>\n   <Correcao>Verificar erro retornado da Prefeitura</Correcao>\n  </MensagemRetorno>\n";

                  resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                   " <ListaMensagemRetorno>\n" + resultado +
                                   " </ListaMensagemRetorno>\n" +
                                 "</EnviarLoteRpsResposta>";
               }
               else
               {
                  // The verification code returned by the service is used as the protocol for
                  // later batch queries. If the element is missing, the protocol is left empty.
                  XmlNodeList nodeVerificacao = doc.GetElementsByTagName("codigoVerificacao", "*");
                  if (nodeVerificacao != null && nodeVerificacao.Count > 0)
                     codigoVerificacao = nodeVerificacao[0].InnerText;

                  resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                   " <NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>\n" +
                                   " <DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>\n" +
                                   " <Protocolo>" + codigoVerificacao + "</Protocolo>\n" +
                                 "</EnviarLoteRpsResposta>";
                  // This is the key for the RPS lookup file: CNPJ, series and number joined by
                  // dots, for example "11222333000181.A.15". BeltaroConsultarNfseRps builds the
                  // same key from its query.
                  string chaveConsultaRps = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie.Trim() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.Trim();
                  // This line becomes the first line of every lookup file: verification code, RPS
                  // number, series and type joined by dots. The readers split it on '.' into
                  // exactly these four parts, so none of the parts may contain a dot.
                  string chaveGuardar = codigoVerificacao + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.Trim() + "." +
                        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie.Trim() + "." +
                                      envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString().Trim();

                  // Files are written only when the service returned a verification code, because
                  // the query methods need that code to call the service.
                  if (!codigoVerificacao.Equals(""))
                  {
                     XmlNodeList nodeNumeroNfse = doc.GetElementsByTagName("numeroNota", "*");
                     // First file, keyed by CNPJ.series.number. It is read by the query by RPS.
                     GravaArquivo(chaveGuardar, chaveConsultaRps, nodeNumeroNfse.Count > 0 ? nodeNumeroNfse[0].InnerText : "");
                     Log.WriteLine("Gravou ConsultaPorRps:" + chaveGuardar);
                     // Second file, keyed by CNPJ.verificationCode. It is read by the batch query,
                     // whose protocol is this code. Indexing [0] is valid because a non-empty code
                     // means the element was found.
                     chaveConsultaRps = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + nodeVerificacao[0].InnerText;
                     GravaArquivo(chaveGuardar, chaveConsultaRps, nodeNumeroNfse.Count > 0 ? nodeNumeroNfse[0].InnerText : "");
                     Log.WriteLine("Gravou ConsultaLoteRps:" + chaveGuardar);
                     if (nodeNumeroNfse != null && nodeNumeroNfse.Count > 0)//número nota
                     {
                        // Third file, keyed by CNPJ.noteNumber. It is read by the query by note
                        // number after that method has normalized the number.
                        chaveConsultaRps = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + nodeNumeroNfse[0].InnerText.Trim();
                        GravaArquivo(chaveGuardar, chaveConsultaRps, nodeNumeroNfse[0].InnerText);
                        Log.WriteLine("Gravou ConsultaNfse:" + chaveGuardar);
                     }
                  }
               }
            }

         }
      }

      /// <summary>
      /// Synchronous send is just the plain send. The tentativas and intervalo arguments are not
      /// used, and no polling takes place.
      /// </summary>
      public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
      {
         Log.WriteLine("plugin_giap_restfull BeltaroEnviarLoteRpsSincrono " + VERSAO);
         BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

      }
      /// <summary>
      /// Answers a batch query using the protocol, which is the verification code saved at send
      /// time. The lookup file keyed by CNPJ.protocol supplies the RPS number, series and type that
      /// the service reply does not contain.
      /// </summary>
      public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
      {
         Log.WriteLine("plugin_giap_restfull BeltaroConsultarLoteRps " + VERSAO);
         string ConsultarArquivo = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "ConsultarArquivo");

         string versaoLayout = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "VERSAO_LAYOUT");

         // Defaults used when the first line of the lookup file holds only a code without dots:
         // RPS number "0", series "0" and type "1".
         bool achou = false;
         string numeroRps = "0";
         string serieRps = "0";
         string tipoRps = "1";
         string chaveConsulta = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item.Trim() + "." + envio.ConsultarLoteRpsEnvio.Protocolo.Trim();
         string dataNfse = "";
         string resultado = "";
         string numeroNfse = "";
         // With ConsultarArquivo "sim", the file is opened directly and a missing or unreadable
         // file throws to the caller. Otherwise BuscaCodVerificacaoArquivo turns any failure into
         // an error fragment.
         if (ConsultarArquivo.Equals("sim"))
         {
            string dado = "";
            StreamReader reader = new StreamReader(CaminhoLote(chaveConsulta));
            // The three lines come in the order GravaArquivo writes them: the dotted data line,
            // the save timestamp, and the note number.
            dado = reader.ReadLine();
            dataNfse = reader.ReadLine();
            numeroNfse = reader.ReadLine();
            reader.Close();
            achou = true;
            // A data line with fewer than three dots throws IndexOutOfRangeException here. Only
            // the RPS fields are kept; the service is queried with the protocol itself.
            string[] partes = dado.Split('.');
            dado = partes[0].Trim();
            numeroRps = partes[1].Trim();
            serieRps = partes[2].Trim();
            tipoRps = partes[3].Trim();
         }
         else
         {
            resultado = BuscaCodVerificacaoArquivo(chaveConsulta, ref achou, ref numeroRps, ref serieRps, ref tipoRps);
         }
         // If the file is missing, the answer is Situacao 3 together with the error fragment from
         // BuscaCodVerificacaoArquivo, and the service is never called.
         if (!achou)
         {
            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             " <Situacao>3</Situacao>\n" +
                             resultado +
                       "</ConsultarLoteRpsResposta>";
            return;
         }
         // Queries send the municipal registration and the verification code. Here the protocol is
         // used as the code because the send stored it that way.
         string xmlEnvio = ConverteConsultarEnvio(envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal, envio.ConsultarLoteRpsEnvio.Protocolo.Trim());
         Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

         ServicePointManager.Expect100Continue = false;
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

         if (versaoLayout.Equals("4"))
            url += "consulta_nota";
         else
            url += "consulta";
         Log.WriteLine("url_transmissão:" + url);
         // Queries send no Authorization header: an empty token makes Transmite skip it.
         string respPefeitura = Transmite(url, certificado, "POST", "", xmlEnvio, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

         Log.WriteLine("RESPOSTA PREFEITURA:\r\n" + respPefeitura);

         // resposta is a ref parameter, so the caller's variable already holds the raw reply if
         // LoadXml below throws.
         resposta = respPefeitura;

         XmlDocument docResp = new XmlDocument();
         docResp.LoadXml(respPefeitura);
         XmlNodeList nodesNotaExiste = docResp.GetElementsByTagName("notaExiste", "*");
         // With ConsultarArquivo "sim" the note is treated as found and notaExiste is not checked.
         // Otherwise the reply must contain notaExiste; when it is absent, the reply is reported
         // as out of pattern with code 79.
         if (ConsultarArquivo.Equals("sim") || (nodesNotaExiste != null && nodesNotaExiste.Count > 0))
         {
            // The notaExiste check ignores case and surrounding spaces, so "Sim" and " SIM " both
            // count as found. Any other value produces code 77.
            if (ConsultarArquivo.Equals("sim") || (nodesNotaExiste[0].InnerText.Trim().ToUpper().Equals("SIM")))
            {
               resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                " <Situacao>4</Situacao>\n" +
                                "<ListaNfse>\n " +
                                     MontaCompNfse(respPefeitura, numeroRps, serieRps, tipoRps, dataNfse, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, numeroNfse) +
                                "</ListaNfse>\n" +
                          "</ConsultarLoteRpsResposta>";

            }
            else
            {
               resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                " <Situacao>3</Situacao>\n" +
                                " <ListaMensagemRetorno>\n" +
                                "  <MensagemRetorno>\n" +
                                "   <Codigo>77</Codigo>\n" +
                                "   <Mensagem>Nota com o Protocotolo " + envio.ConsultarLoteRpsEnvio.Protocolo + ", não encontrada na base de dados da Prefeitura</Mensagem>\n" +
                                "   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n" +
                                "  </MensagemRetorno>\n" +
                                " </ListaMensagemRetorno>\n" +
                          "</ConsultarLoteRpsResposta>";
            }
         }
         else
         {
            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             " <Situacao>3</Situacao>\n" +
                             " <ListaMensagemRetorno>\n" +
                             "  <MensagemRetorno>\n" +
                             "   <Codigo>79</Codigo>\n" +
                             "   <Mensagem>Retorno da Prefeitura fora do padrão de recebimento de uma consulta nota</Mensagem>\n" +
                             "   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n" +
                             "  </MensagemRetorno>\n" +
                             " </ListaMensagemRetorno>\n" +
                       "</ConsultarLoteRpsResposta>";
         }
      }

      /// <summary>
      /// Answers a query by RPS identity. The CNPJ, series and number lead to the lookup file
      /// written at send time, which gives the verification code to send to the service.
      /// </summary>
      public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
      {
         Log.WriteLine("plugin_giap_restfull BeltaroConsultarNfseRps " + VERSAO);
         bool achou = false;
         string ConsultarArquivo = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "ConsultarArquivo");

         string versaoLayout = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "VERSAO_LAYOUT");


         // This key matches the first file written by BeltaroEnviarLoteRps. The series and number
         // are trimmed here, while the send side trims only the series and number and not the
         // CNPJ.
         string chaveConsulta = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item.Trim() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie.Trim() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.Trim();
         string resultado = "";
         string dataNfse = "";
         string numeroNfse = "";
         if (ConsultarArquivo.Equals("sim"))
         {
            string numeroRps = "0";
            string serieRps = "0";
            string tipoRps = "1";
            string dado = "";
            StreamReader reader = new StreamReader(CaminhoLote(chaveConsulta));
            dado = reader.ReadLine();
            dataNfse = reader.ReadLine();
            numeroNfse = reader.ReadLine();
            reader.Close();
            achou = true;
            string[] partes = dado.Split('.');
            // Here the first field of the data line is the verification code, and it is what gets
            // sent to the service. The parsed RPS fields are local and go unused, because the
            // CompNfse below takes the RPS identity from the request.
            resultado = partes[0].Trim();
            numeroRps = partes[1].Trim();
            serieRps = partes[2].Trim();
            tipoRps = partes[3].Trim();
         }
         else
         {
            // The shorter overload throws away the RPS parts and returns only the code, or an
            // error fragment with achou set to false.
            resultado = BuscaCodVerificacaoArquivo(chaveConsulta, ref achou);
         }
         // Unlike the batch query, this response carries no Situacao element; it only wraps the
         // error fragment.
         if (!achou)
         {
            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             resultado +
                       "</ConsultarNfseRpsResposta>";
            return;
         }
         string xmlEnvio = ConverteConsultarEnvio(envio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal, resultado);
         Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

         ServicePointManager.Expect100Continue = false;
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

         if (versaoLayout.Equals("4"))
            url += "consulta_nota";
         else
            url += "consulta";
         Log.WriteLine("url_transmissão:" + url);
         string respPefeitura = Transmite(url, certificado, "POST", "", xmlEnvio, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);

         Log.WriteLine("RESPOSTA PREFEITURA:\r\n" + respPefeitura);

         resposta = respPefeitura;

         XmlDocument docResp = new XmlDocument();
         docResp.LoadXml(respPefeitura);
         XmlNodeList nodesNotaExiste = docResp.GetElementsByTagName("notaExiste", "*");
         if (ConsultarArquivo.Equals("sim") || (nodesNotaExiste != null && nodesNotaExiste.Count > 0))
         {
            if (ConsultarArquivo.Equals("sim") || (nodesNotaExiste[0].InnerText.Trim().ToUpper().Equals("SIM")))
            {
               // The RPS number is passed untrimmed while the series is trimmed. The type comes
               // from the enum or number in the request, converted with ToString.
               resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n " +
                                   MontaCompNfse(respPefeitura, envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero, envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie.Trim(), envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo.ToString(), dataNfse, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, numeroNfse) +
                          "</ConsultarNfseRpsResposta>";
            }
            else
            {
               resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                " <ListaMensagemRetorno>\n" +
                                "  <MensagemRetorno>\n" +
                                "   <Codigo>77</Codigo>\n" +
                                "   <Mensagem>Nota com o RPS " + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + ", não encontrada na base de dados da Prefeitura</Mensagem>\n" +
                                "   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n" +
                                "  </MensagemRetorno>\n" +
                                " </ListaMensagemRetorno>\n" +
                          "</ConsultarNfseRpsResposta>";
            }
         }
         else
         {
            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             " <ListaMensagemRetorno>\n" +
                             "  <MensagemRetorno>\n" +
                             "   <Codigo>79</Codigo>\n" +
                             "   <Mensagem>Retorno da Prefeitura fora do padrão de recebimento de uma consulta nota</Mensagem>\n" +
                             "   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n" +
                             "  </MensagemRetorno>\n" +
                             " </ListaMensagemRetorno>\n" +
                       "</ConsultarNfseRpsResposta>";
         }
      }

      /// <summary>
      /// Answers a query by note number. Only NumeroNfseInicial of the range is used, so a single
      /// note is looked up no matter how wide the range is.
      /// </summary>
      public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
      {
         Log.WriteLine("plugin_giap_restfull BeltaroConsultarNfse " + VERSAO);
         bool achou = false;
         string numeroRps = "0";
         string serieRps = "0";
         string tipoRps = "1";
         // The configured helper normalizes the note number. It must produce the same text that
         // BeltaroEnviarLoteRps used for the third file's key, otherwise the lookup fails.
         string numeroNota = Funcoes.FunGenericas.VerificaNumeroNfseParam(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim());

         string ConsultarArquivo = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "ConsultarArquivo");

         string versaoLayout = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "VERSAO_LAYOUT");

         // The CNPJ is not trimmed here, which matches how the send built the key.
         string chaveConsulta = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + numeroNota.Trim();
         string dataNfse = "";
         string resultado = "";
         string numeroNfse = "";
         if (ConsultarArquivo.Equals("sim"))
         {
            string dado = "";
            StreamReader reader = new StreamReader(CaminhoLote(chaveConsulta));
            dado = reader.ReadLine();
            dataNfse = reader.ReadLine();
            numeroNfse = reader.ReadLine();
            reader.Close();
            achou = true;
            string[] partes = dado.Split('.');
            // The verification code from the first field is what gets sent to the service. The
            // remaining fields supply the RPS identity for the CompNfse.
            resultado = partes[0].Trim();
            numeroRps = partes[1].Trim();
            serieRps = partes[2].Trim();
            tipoRps = partes[3].Trim();
         }
         else
         {
            resultado = BuscaCodVerificacaoArquivo(chaveConsulta, ref achou, ref numeroRps, ref serieRps, ref tipoRps);
         }
         if (!achou)
         {
            resposta = "<ConsultarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             resultado +
                       "</ConsultarNfseResposta>";
            return;
         }
         string xmlEnvio = ConverteConsultarEnvio(envio.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal, resultado);
         Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

         ServicePointManager.Expect100Continue = false;
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

         if (versaoLayout.Equals("4"))
            url += "consulta_nota";
         else
            url += "consulta";
         Log.WriteLine("url_transmissão:" + url);

         string respPefeitura = Transmite(url, certificado, "POST", "", xmlEnvio, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);

         Log.WriteLine("RESPOSTA PREFEITURA:\r\n" + respPefeitura);

         resposta = respPefeitura;

         XmlDocument docResp = new XmlDocument();
         docResp.LoadXml(respPefeitura);
         XmlNodeList nodesNotaExiste = docResp.GetElementsByTagName("notaExiste", "*");

         if (ConsultarArquivo.Equals("sim") || (nodesNotaExiste != null && nodesNotaExiste.Count > 0))
         {
            if (ConsultarArquivo.Equals("sim") || (nodesNotaExiste[0].InnerText.Trim().ToUpper().Equals("SIM")))
            {
               resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                " <ListaNfse>\n " +
                                     MontaCompNfse(respPefeitura, numeroRps, serieRps, tipoRps, dataNfse, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, numeroNfse) +
                                " </ListaNfse>\n" +
                          "</ConsultarNfseFaixaResposta>";
            }
            else
            {
               resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                " <ListaMensagemRetorno>\n" +
                                "  <MensagemRetorno>\n" +
                                "   <Codigo>77</Codigo>\n" +
                                "   <Mensagem>Nota de Número " + numeroNota.Trim() + ", não encontrada na base de dados da Prefeitura</Mensagem>\n" +
                                "   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n" +
                                "  </MensagemRetorno>\n" +
                                " </ListaMensagemRetorno>\n" +
                          "</ConsultarNfseFaixaResposta>";
            }
         }
         else
         {
            resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             " <ListaMensagemRetorno>\n" +
                             "  <MensagemRetorno>\n" +
                             "   <Codigo>79</Codigo>\n" +
                             "   <Mensagem>Retorno da Prefeitura fora do padrão de recebimento de uma consulta nota</Mensagem>\n" +
                             "   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n" +
                             "  </MensagemRetorno>\n" +
                             " </ListaMensagemRetorno>\n" +
                       "</ConsultarNfseFaixaResposta>";
         }
      }
      /// <summary>
      /// Cancels a note and rebuilds the reply as a CancelarNfseResposta. It uses the same status
      /// and message parsing as the send, and on success it builds a local confirmation record.
      /// </summary>
      public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
      {
         Log.WriteLine("plugin_giap_restfull BeltaroCancelarNfse " + VERSAO);

         string versaoLayout = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "VERSAO_LAYOUT");
         // When no layout is configured, the motive code is "12", the same as the converter's
         // default. Any configured layout sends "21". Only the layout setting decides this; the
         // request's own data plays no part.
         string motivoCancelamento = String.IsNullOrEmpty(versaoLayout) ? "" : "21";

         string xmlenvio = String.IsNullOrEmpty(versaoLayout) ? ConverteCancelarEnvio(envio.CancelarNfseEnvio, "12") : ConverteCancelarEnvio(envio.CancelarNfseEnvio, motivoCancelamento);
         Log.WriteLine("XML DE ENVIO: \r\n" + xmlenvio);

         ServicePointManager.Expect100Continue = false;
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

         string inscMunicipalPrestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal.Trim();
         string chaveConfigurador = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
         Log.WriteLine("chaveConfigurador:" + (string.IsNullOrEmpty(chaveConfigurador) ? "" : "****"));
         // Cancellation needs the same "registration-key" Authorization value as emission, taken
         // from the note's identification instead of the batch.
         string token = inscMunicipalPrestador + "-" + chaveConfigurador;
         // Layout "4" has its own cancellation path. Every other layout, including the default
         // one, uses the version 2 path.
         if (versaoLayout.Equals("4"))
            url += "cancelar_nota";
         else
            url += "v2/cancela";
         Log.WriteLine("url_transmissão:" + url);
         string respPefeitura = Transmite(url, certificado, "POST", token, xmlenvio, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
         Log.WriteLine("RESPOSTA PREFEITURA:\r\n" + respPefeitura);

         XmlDocument doc = new XmlDocument();
         doc.LoadXml(respPefeitura);

         string resultado = "";
         var nodesStatusEmissao = doc.GetElementsByTagName("statusEmissao", "*");
         if (nodesStatusEmissao != null && nodesStatusEmissao.Count > 0)
         {
            // This is the same rule as in the send: any status other than "200" is a rejection,
            // and the code and message fall back through attributes, then the "code" element, then
            // the status or the fixed text.
            if (nodesStatusEmissao[0].InnerText != "200")
            {
               string codeErro = "";
               string mensagemErro = "";

               // Codigo
               var messages = doc.GetElementsByTagName("messages", "*");
               if (messages.Count > 0)
               {
                  foreach (XmlElement message in messages)
                  {
                     codeErro = message.GetAttribute("code");
                     mensagemErro = message.GetAttribute("message");
                  }
               }
               if (string.IsNullOrEmpty(codeErro))
               {
                  var nodeErro = doc.GetElementsByTagName("code", "*");
                  codeErro = nodeErro.Count > 0 ? nodeErro[0].InnerText : nodesStatusEmissao[0].InnerText;
               }

               // Mensagem
               if (string.IsNullOrEmpty(mensagemErro))
               {
                  var nodesMsgErro = doc.GetElementsByTagName("messages", "*");
                  mensagemErro = nodesMsgErro.Count > 0 ? nodesMsgErro[0].InnerText : "Prefeitura não retornou resposta.";
               }


               resultado = "  <MensagemRetorno>\n   <Codigo>" + codeErro + "</Codigo>\n   <Mensagem>" + mensagemErro + "</Mensagem>\n   <Correcao>Verificar erro retornado da Prefeitura</Correcao>\n  </MensagemRetorno>\n";

               resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                " <ListaMensagemRetorno>\n" + resultado +
                                " </ListaMensagemRetorno>\n" +
                              "</CancelarNfseResposta>";
            }
            else
               resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                       MontaRetCancelamento(envio) +
                                      "</CancelarNfseResposta>";
         }
         else
            resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                             " <ListaMensagemRetorno>\n" +
                             "  <MensagemRetorno>\n" +
                             "   <Codigo>79</Codigo>\n" +
                             "   <Mensagem>Retorno da Prefeitura fora do padrão de recebimento de um cancelamento</Mensagem>\n" +
                             "   <Correcao>Verificar erro retornado da Prefeitura</Correcao>\n" +
                             "  </MensagemRetorno>\n" +
                             " </ListaMensagemRetorno>\n" +
                       "</CancelarNfseResposta>";

      }
      /// <summary>
      /// Converts an ABRASF ExigibilidadeISS value into the natureza-de-operação code of the
      /// default layout. For example, 4 returns "1" and 7 returns "6". Values outside 1 to 7 return
      /// an empty string, which produces an empty NaturezaOperacao element.
      /// </summary>
      public string retNatureazaOp(int ExigibilidadeISS)
      {
         switch (ExigibilidadeISS)
         {
            case 1://Exigivel
            case 4://Exigibilidade Susp Por Decisao Judicial
               return "1";
            case 2://Não Incidencia
            case 3://Isenção
               return "3";
            case 5://Exportação
               return "4";
            case 6://Imunidade
               return "5";
            case 7://Exigibilidade Susp. Por Proc.Admin
               return "6";
         }
         return "";

      }
      /// <summary>
      /// Integer twin of retNatureazaOp for the layout 4 object model, which uses 0 instead of an
      /// empty string for unknown values. The two tables have to be kept the same.
      /// </summary>
      public int retNatureazaOpInt(int ExigibilidadeISS)
      {
         switch (ExigibilidadeISS)
         {
            case 1://Exigivel
            case 4://Exigibilidade Susp Por Decisao Judicial
               return 1;
            case 2://Não Incidencia
            case 3://Isenção
               return 3;
            case 5://Exportação
               return 4;
            case 6://Imunidade
               return 5;
            case 7://Exigibilidade Susp. Por Proc.Admin
               return 6;
         }
         return 0;

      }
      /// <summary>
      /// Builds the cancellation body: the motive code and the normalized note number inside
      /// &lt;nfe&gt;&lt;cancelaNota&gt;. The declaration says ISO-8859-1, but Transmite encodes the
      /// body as UTF-8.
      /// </summary>
      private string ConverteCancelarEnvio(CancelarNfseEnvio orig, string motivoCancelamento = "12")
      {
         string numeroNota = Funcoes.FunGenericas.VerificaNumeroNfseParam(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Trim());

         string xml = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>\n" +
                      "<nfe>\n" +
                      " <cancelaNota>\n" +
                      "  <codigoMotivo>" + motivoCancelamento + "</codigoMotivo>\n" +
                      "  <numeroNota>" + numeroNota.Trim() + "</numeroNota>\n" +
                      " </cancelaNota>\n" +
                      "</nfe>";
         return xml;
      }

      /// <summary>
      /// Builds the RetCancelamento part of a successful cancel answer from the request. When the
      /// prefeitura-number parameter is on for the CNPJ, the number is converted by the configured
      /// helper; otherwise it is echoed as given. CodigoCancelamento is fixed at 2.
      /// </summary>
      public static string MontaRetCancelamento(BeltaroCancelarNfseEnvio envio)
      {
         string numeroNfse = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
         string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
         // The confirmation time is the local clock at the moment the response is built, with no
         // offset, for example "…T14:03:09".
         string dataPref = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
         string numeroNota = "";
         if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj))
         {
            numeroNota = Funcoes.FunGenericas.retornaNumeroNfse(numeroNfse);
         }
         else
            numeroNota = numeroNfse;


         string resposta = @"<RetCancelamento><NfseCancelamento versao=""2.01""><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" +
                            numeroNota + "</Numero><CpfCnpj><Cnpj>" +
                            cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" +
                            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                            "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataPref + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
         return resposta;
      }
      /// <summary>
      /// Builds the default-layout request. Each RPS becomes a tns:Rps with tipos-prefixed
      /// children, and the money values and the tomador block are computed along the way.
      /// </summary>
      private string ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
      {
         string resultado = "<tns:EnviarLoteRpsEnvio xmlns:tns=\"http://www.ginfes.com.br/servico_enviar_lote_rps_envio\" xmlns:tipos=\"http://www.ginfes.com.br/tipos\">\n" +
                            " <tns:NumeroLote>" + orig.LoteRps.NumeroLote + "</tns:NumeroLote>\n" +
                            " <tns:Cnpj>" + orig.LoteRps.CpfCnpj.Item + "</tns:Cnpj>\n" +
                            " <tns:InscricaoMunicipal>" + orig.LoteRps.InscricaoMunicipal + "</tns:InscricaoMunicipal>\n" +
                            " <tns:QuantidadeRps>" + orig.LoteRps.QuantidadeRps + "</tns:QuantidadeRps>\n" +
                            " <tns:ListaRps>\n";

         // The loop runs QuantidadeRps times and indexes ListaRps and ComplementoRps with i, so
         // neither array may be shorter than the declared count.
         for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
         {
            nfsetipos.tcInfRps rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
            nfsetipos.tcInfDeclaracaoPrestacaoServico infServ = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
            nfsetipos.tcDadosServico dadosServ = infServ.Servico;
            nfsetipos.tcValoresDeclaracaoServico valores = dadosServ.Valores;

            int codigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int codigoMunicipioServico = infServ.Servico.CodigoMunicipio;

            string naturezaOp = retNatureazaOp(dadosServ.ExigibilidadeISS);
            // When the service takes place in a municipality other than the provider's, the nature
            // is forced to "2", whatever retNatureazaOp returned.
            if (codigoMunicipioServico != codigoMunicipio)
            {
               naturezaOp = "2";
            }

            // Base of calculation = services minus every specified deduction and discount. For
            // example, 1000.00 − deductions 100.00 − unconditional discount 50.00 gives 850.00.
            // Values whose Specified flag is false are ignored even if they hold a number.
            decimal vBC = valores.ValorServicos;
            if (valores.ValorDeducoesSpecified)
            {
               vBC = vBC - valores.ValorDeducoes;
            }
            if (valores.DescontoIncondicionadoSpecified)
            {
               vBC = vBC - valores.DescontoIncondicionado;
            }
            if (valores.DescontoCondicionadoSpecified)
            {
               vBC = vBC - valores.DescontoCondicionado;
            }

            //calculando a retenção do iss
            int issRetido = 2;
            decimal valorIssRetido = 0;
            if (dadosServ.IssRetido == 1)
            {
               issRetido = dadosServ.IssRetido;
               valorIssRetido = valores.ValorIss;
            }
            else
            {
               issRetido = 0;
            }
            // Net value = services − withheld ISS − each specified federal withholding −
            // discounts. For example, 1000.00 with withheld ISS 50.00 and PIS 6.50 gives 943.50.
            decimal vlrLiquido = valores.ValorServicos - valorIssRetido;
            if (valores.ValorPisSpecified)
            {
               vlrLiquido = vlrLiquido - valores.ValorPis;
            }
            if (valores.ValorCofinsSpecified)
            {
               vlrLiquido = vlrLiquido - valores.ValorCofins;
            }
            if (valores.ValorInssSpecified)
            {
               vlrLiquido = vlrLiquido - valores.ValorInss;
            }
            if (valores.ValorIrSpecified)
            {
               vlrLiquido = vlrLiquido - valores.ValorIr;
            }
            if (valores.ValorCsllSpecified)
            {
               vlrLiquido = vlrLiquido - valores.ValorCsll;
            }
            if (valores.OutrasRetencoesSpecified)
            {
               vlrLiquido = vlrLiquido - valores.OutrasRetencoes;
            }
            if (valores.DescontoIncondicionadoSpecified)
            {
               vlrLiquido = vlrLiquido - valores.DescontoIncondicionado;
            }
            if (valores.DescontoCondicionadoSpecified)
            {
               vlrLiquido = vlrLiquido - valores.DescontoCondicionado;
            }

            decimal aliq = 0;
            // The key is lower-cased before lookup, so the configuration entry is read as
            // "enviaaliquota". The value "nao" sends 0; anything else sends the request's rate.
            string enviaAliq = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "enviaAliquota".ToLower());
            if (enviaAliq.Equals("nao"))
               Log.WriteLine("Aliquota não enviada: " + aliq.ToString());
            else
               aliq = valores.Aliquota;

            // Both discounts are added without checking their Specified flags and sent together as
            // DescontoCondicionado.
            decimal outrosDesc = valores.DescontoIncondicionado + valores.DescontoCondicionado;

            int codMunicipioPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int codMunicipioServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;

            int codMunicipio = 0;
            // Both branches end with the service municipality's code, because the prestador branch
            // only runs when the two codes are equal.
            if (codMunicipioPrestador == codMunicipioServico)
            {
               codMunicipio = codMunicipioPrestador;
            }
            else
               codMunicipio = codMunicipioServico;

            resultado += "  <tns:Rps>\n" +
                         "   <tipos:IdentificacaoRps>\n" +
                         "    <tipos:Numero>" + rps.IdentificacaoRps.Numero + "</tipos:Numero>\n" +
                         "    <tipos:Serie>" + rps.IdentificacaoRps.Serie + "</tipos:Serie>\n" +
                         "    <tipos:Tipo>" + rps.IdentificacaoRps.Tipo + "</tipos:Tipo>\n" +
                         "   </tipos:IdentificacaoRps>\n" +
                         "   <tipos:DataEmissao>" + rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") + "</tipos:DataEmissao>\n" +
                         "   <tipos:NaturezaOperacao>" + naturezaOp + "</tipos:NaturezaOperacao>\n" +
                         "   <tipos:OptanteSimplesNacional>" + infServ.OptanteSimplesNacional.ToString() + "</tipos:OptanteSimplesNacional>\n" +
                         "   <tipos:IncentivadorCultural>" + infServ.IncentivoFiscal.ToString() + "</tipos:IncentivadorCultural>\n" +
                         "   <tipos:Status>" + rps.Status.ToString() + "</tipos:Status>\n" +
                         "   <tipos:Servico>\n" +
                         "    <tipos:Valores>\n" +
                         "     <tipos:ValorServicos>" + valores.ValorServicos.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorServicos>\n" +
                         "      <tipos:ValorPis>" + valores.ValorPis.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorPis>\n" +
                         "      <tipos:ValorCofins>" + valores.ValorCofins.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorCofins>\n" +
                         "      <tipos:ValorInss>" + valores.ValorInss.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorInss>\n" +
                         "      <tipos:ValorIr>" + valores.ValorIr.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorIr>\n" +
                         "      <tipos:ValorCsll>" + valores.ValorCsll.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorCsll>\n" +
                         "      <tipos:IssRetido>" + issRetido + "</tipos:IssRetido>\n" +
                         "      <tipos:ValorIss>" + valores.ValorIss.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorIss>\n" +
                         "      <tipos:BaseCalculo>" + vBC.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:BaseCalculo>\n" +
                         "      <tipos:Aliquota>" + aliq.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:Aliquota>\n" +
                         "      <tipos:ValorLiquidoNfse>" + vlrLiquido.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:ValorLiquidoNfse>\n" +
                         "      <tipos:DescontoCondicionado>" + outrosDesc.ToString("N2").Replace(".", "").Replace(",", ".") + "</tipos:DescontoCondicionado>\n" +
                         "    </tipos:Valores>\n" +
                         "    <tipos:ItemListaServico>" + dadosServ.ItemListaServico + "</tipos:ItemListaServico>\n" +
                         "    <tipos:CodigoTributacaoMunicipio>" + dadosServ.CodigoTributacaoMunicipio + "</tipos:CodigoTributacaoMunicipio>\n";
            String discriminacao = "";
            // With NaoEnviaObservacao "sim", the description comes from the ComplementoServicos
            // entry that has the same RPS number, series and type. The last match wins, and no
            // match sends an empty description.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "NaoEnviaObservacao").ToLower() == "sim")
            {
               for (int j = 0; j < envio.ComplementoServicos.Length; j++)
               {
                  if (envio.ComplementoServicos[j].IdentificacaoRps.Numero == rps.IdentificacaoRps.Numero &&
                     envio.ComplementoServicos[j].IdentificacaoRps.Serie == rps.IdentificacaoRps.Serie &&
                     envio.ComplementoServicos[j].IdentificacaoRps.Tipo == rps.IdentificacaoRps.Tipo)
                  {
                     discriminacao = envio.ComplementoServicos[j].Servico.Discriminacao;
                  }
               }
            }
            else
            {
               discriminacao = dadosServ.Discriminacao;
            }

            resultado += "    <tipos:Discriminacao>" + discriminacao + "</tipos:Discriminacao>\n" +
                         "    <tipos:MunicipioPrestacaoServico>" + codMunicipio + "</tipos:MunicipioPrestacaoServico>\n" +
                         "   </tipos:Servico>\n" +
                         "   <tipos:Prestador>\n" +
                         "    <tipos:Cnpj>" + infServ.Prestador.CpfCnpj.Item + "</tipos:Cnpj>\n" +
                         "    <tipos:InscricaoMunicipal>" + infServ.Prestador.InscricaoMunicipal + "</tipos:InscricaoMunicipal>\n" +
                         "   </tipos:Prestador>\n";
            // The tomador block is optional; without a tomador the RPS goes out with only the
            // prestador.
            if (infServ.Tomador != null)
            {

               nfsetipos.tcDadosTomador tomador = infServ.Tomador;

               resultado += "   <tipos:Tomador>\n" +
                                             "    <tipos:IdentificacaoTomador>\n" +
                                             "     <tipos:CpfCnpj>\n" +
                                             "      <tipos:Cnpj>" + tomador.IdentificacaoTomador.CpfCnpj.Item + "</tipos:Cnpj>\n" +
                                             "     </tipos:CpfCnpj>\n";
               // A null municipal registration is written as an empty element rather than left
               // out, so the element is always present.
               if (tomador.IdentificacaoTomador.InscricaoMunicipal != null)
                  resultado += "     <tipos:InscricaoMunicipal>" + tomador.IdentificacaoTomador.InscricaoMunicipal + "</tipos:InscricaoMunicipal>\n";
               else
                  resultado += "     <tipos:InscricaoMunicipal/>\n";
               resultado += "    </tipos:IdentificacaoTomador>\n" +
                                             "    <tipos:RazaoSocial>" + tomador.RazaoSocial + "</tipos:RazaoSocial>\n" +
                                             "    <tipos:Endereco>\n" +
                                             "     <tipos:Endereco>" + tomador.Endereco.Endereco + "</tipos:Endereco>\n" +
                                             "     <tipos:Numero>" + tomador.Endereco.Numero + "</tipos:Numero>\n" +
                                             "     <tipos:Complemento>" + tomador.Endereco.Complemento + "</tipos:Complemento>\n" +
                                             "     <tipos:Bairro>" + tomador.Endereco.Bairro + "</tipos:Bairro>\n";
               // When EnviarNomeCidade is empty, the city is sent as the IBGE municipality code.
               // Any value, even "nao", sends the tomador city name from ComplementoRps[i]
               // instead.
               string chaveEnviaNomeCidade = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "EnviarNomeCidade").ToUpper();
               if (chaveEnviaNomeCidade.Equals(""))
               {
                  resultado += "<tipos:Cidade>" + tomador.Endereco.CodigoMunicipio.ToString() + "</tipos:Cidade>\n";
               }
               else
               {
                  resultado += "<tipos:Cidade>" + envio.ComplementoRps[i].NomeMunicipioTomador + "</tipos:Cidade>\n";
               }
               resultado += "     <tipos:Estado>" + tomador.Endereco.Uf + "</tipos:Estado>\n" +
                                             "     <tipos:Cep>" + tomador.Endereco.Cep + "</tipos:Cep>\n" +
                                             "    </tipos:Endereco>\n";
               // Telefone and Email are written only when present, but an empty Contato element
               // still appears whenever the contact object exists.
               if (tomador.Contato != null)
               {
                  resultado += "    <tipos:Contato>\n";
                  if (tomador.Contato.Telefone != null)
                     resultado += "     <tipos:Telefone>" + tomador.Contato.Telefone + "</tipos:Telefone>\n";
                  if (tomador.Contato.Email != null)
                     resultado += "     <tipos:Email>" + tomador.Contato.Email + "</tipos:Email>\n";
                  resultado += "    </tipos:Contato>\n";
               }
               resultado += "   </tipos:Tomador>\n";
            }
            resultado += "  </tns:Rps>\n";

         }
         resultado += " </tns:ListaRps>\n" +
                      "</tns:EnviarLoteRpsEnvio>";
         return resultado;
      }

      /// <summary>
      /// Builds the layout 2 request. It is a flat &lt;nfe&gt; with one &lt;notaFiscal&gt; per RPS,
      /// holding prestador, place-of-service, tomador and service-detail sections, and values
      /// written by formataValor.
      /// </summary>
      private string ConverteEnviarLoteRpsEnvioV2(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
      {
         string resultado = "<nfe>\n";

         for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
         {
            // ComplementoRps must have an entry for every index below QuantidadeRps. Its city name
            // is used both for the place of service and for the tomador.
            string nomeMunicipioTomador = envio.ComplementoRps[i].NomeMunicipioTomador;
            tcInfRps rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
            tcInfDeclaracaoPrestacaoServico infServ = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
            tcDadosServico dadosServ = infServ.Servico;
            tcValoresDeclaracaoServico valores = dadosServ.Valores;

            int codigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int codigoMunicipioServico = infServ.Servico.CodigoMunicipio;

            resultado += " <notaFiscal>\n" +
                         "  <dadosPrestador>\n" +
                         "   <dataEmissao>" + rps.DataEmissao.ToString("dd/MM/yyyy") + "</dataEmissao>\n" +
                         "   <im>" + orig.LoteRps.InscricaoMunicipal + "</im>\n" +
                         "   <numeroRps>" + rps.IdentificacaoRps.Numero + "</numeroRps>\n" +
                         "  </dadosPrestador>\n";

            // When the service happens in the provider's municipality, the place of service is the
            // provider's address. Otherwise it is the tomador's address, and the section is left
            // out if there is no tomador.
            if (codigoMunicipio == codigoMunicipioServico)
            {

               resultado += "  <dadosServico>\n";
               if (envio.ComplementoLote.DadosPrestador.Endereco.Bairro != null)
                  resultado += "   <bairro>" + envio.ComplementoLote.DadosPrestador.Endereco.Bairro.Trim() + "</bairro>\n";
               resultado += "   <cep>" + envio.ComplementoLote.DadosPrestador.Endereco.Cep + "</cep>\n";
               // The provider city name is written only when the provider CEP is not null. The CEP
               // element just before is written without any check.
               if (envio.ComplementoLote.DadosPrestador.Endereco.Cep != null)
                  resultado += "   <cidade>" + envio.ComplementoLote.NomeMunicipioPrestador.Trim() + "</cidade>\n";
               if (envio.ComplementoLote.DadosPrestador.Endereco.Complemento != null)
                  resultado += "   <complemento>" + envio.ComplementoLote.DadosPrestador.Endereco.Complemento.Trim() + "</complemento>\n";
               if (envio.ComplementoLote.DadosPrestador.Endereco.Endereco != null)
                  resultado += "   <logradouro>" + envio.ComplementoLote.DadosPrestador.Endereco.Endereco.Trim() + "</logradouro>\n";
               if (envio.ComplementoLote.DadosPrestador.Endereco.Numero != null)
                  resultado += "   <numero>" + envio.ComplementoLote.DadosPrestador.Endereco.Numero.Trim() + "</numero>\n";
               resultado += "   <pais>BRASIL</pais>\n";
               if (envio.ComplementoLote.DadosPrestador.Endereco.Uf != null)
                  resultado += "   <uf>" + envio.ComplementoLote.DadosPrestador.Endereco.Uf.Trim() + "</uf>\n";
               resultado += "  </dadosServico>\n";
            }
            else
            {
               if (infServ.Tomador != null)
               {
                  nfsetipos.tcDadosTomador tomador = infServ.Tomador;

                  resultado += "  <dadosServico>\n";
                  if (tomador.Endereco.Bairro != null)
                     resultado += "   <bairro>" + tomador.Endereco.Bairro.Trim() + "</bairro>\n";
                  resultado += "   <cep>" + tomador.Endereco.Cep + "</cep>\n";
                  if (nomeMunicipioTomador != null)
                     resultado += "   <cidade>" + nomeMunicipioTomador + "</cidade>\n";
                  if (tomador.Endereco.Complemento != null)
                     resultado += "   <complemento>" + tomador.Endereco.Complemento.Trim() + "</complemento>\n";
                  if (tomador.Endereco.Endereco != null)
                     resultado += "   <logradouro>" + tomador.Endereco.Endereco.Trim() + "</logradouro>\n";
                  if (tomador.Endereco.Numero != null)
                     resultado += "   <numero>" + tomador.Endereco.Numero.Trim() + "</numero>\n";
                  resultado += "   <pais>BRASIL</pais>\n";
                  if (tomador.Endereco.Uf != null)
                     resultado += "   <uf>" + tomador.Endereco.Uf.Trim() + "</uf>\n";
                  resultado += "  </dadosServico>\n";
               }
            }

            if (infServ.Tomador != null)
            {
               nfsetipos.tcDadosTomador tomador = infServ.Tomador;

               string tipoDoc = "";

               // The document type is "J" when the choice element is a CNPJ and "F" for any other
               // choice.
               if (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
                  tipoDoc = "J";
               else
                  tipoDoc = "F";

               // Bairro and Cep are trimmed without null checks, so in this section a tomador
               // address must have both.
               resultado += "  <dadosTomador>\n" +
                             "   <bairro>" + tomador.Endereco.Bairro.Trim() + "</bairro>\n" +
                             "   <cep>" + tomador.Endereco.Cep.Trim() + "</cep>\n" +
                             "   <cidade>" + nomeMunicipioTomador + "</cidade>\n" +
                             "   <complemento>" + tomador.Endereco.Complemento + "</complemento>\n" +
                             "   <documento>" + tomador.IdentificacaoTomador.CpfCnpj.Item + "</documento>\n";
               if (tomador.Contato != null)
               {
                  if (tomador.Contato.Email != null)
                     resultado += "   <email>" + tomador.Contato.Email.Trim() + "</email>\n";
               }
               // The state registration is always sent as "ISENTO", whatever the tomador's real
               // situation.
               resultado += "   <ie>ISENTO</ie>\n" +
                             "   <logradouro>" + tomador.Endereco.Endereco + "</logradouro>\n" +
                             "   <nomeTomador>" + tomador.RazaoSocial + "</nomeTomador>\n" +
                             "   <numero>" + tomador.Endereco.Numero + "</numero>\n";
               resultado += "   <pais>BRASIL</pais>\n" +
                             "   <tipoDoc>" + tipoDoc + "</tipoDoc>\n" +
                             "   <uf>" + tomador.Endereco.Uf + "</uf>\n" +
                             "  </dadosTomador>\n";

            }

            int issRetido = 2;
            decimal aliq = 0;
            string enviaAliq = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "enviaAliquota".ToLower());
            if (enviaAliq.Equals("nao"))
               Log.WriteLine("Aliquota não enviada: " + aliq.ToString());
            else
               aliq = valores.Aliquota;
            decimal outrosDesc = valores.DescontoIncondicionado + valores.DescontoCondicionado;
            // The same withholding rule as the default layout: 1 is sent as 1 and any other value
            // as 0.
            if (dadosServ.IssRetido == 1)
            {
               issRetido = dadosServ.IssRetido;
            }
            else
            {
               issRetido = 0;
            }
            // formataValor always writes a period as the decimal separator and keeps the decimal's
            // own scale. For example, 1234.50m becomes "1234.50" and 6.5m becomes "6.5".
            resultado += "  <detalheServico>\n" +
                         "   <cofins>" + formataValor(valores.ValorCofins) + "</cofins>\n" +
                         "   <csll>" + formataValor(valores.ValorCsll) + "</csll>\n" +
                         "   <deducaoMaterial>0.00</deducaoMaterial>\n" +
                         "   <descontoIncondicional>" + formataValor(outrosDesc) + "</descontoIncondicional>\n" +
                         "   <inss>" + formataValor(valores.ValorInss) + "</inss>\n" +
                         "   <ir>" + formataValor(valores.ValorIr) + "</ir>\n" +
                         "   <issRetido>" + issRetido + "</issRetido>\n" +
                         "   <item>\n" +
                         "    <aliquota>" + formataValor(aliq) + "</aliquota>\n";
            string enviaCNAE = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCNAE");
            // "nao" leaves the CNAE out. Any other value sends it only when the code is greater
            // than zero.
            if (enviaCNAE.Equals("nao"))
            {

            }
            else
            {
               if (dadosServ.CodigoCnae > 0)
                  resultado += "    <cnae>" + dadosServ.CodigoCnae.ToString() + "</cnae>\n";
            }
            // The service item loses its dots, so "14.01" is sent as "1401".
            resultado += "    <codigo>" + dadosServ.ItemListaServico.Replace(".", "") + "</codigo>\n";
            string discriminacao = "";
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "NaoEnviaObservacao").ToLower() == "sim")
            {
               for (int j = 0; j < envio.ComplementoServicos.Length; j++)
               {
                  if (envio.ComplementoServicos[j].IdentificacaoRps.Numero == rps.IdentificacaoRps.Numero &&
                     envio.ComplementoServicos[j].IdentificacaoRps.Serie == rps.IdentificacaoRps.Serie &&
                     envio.ComplementoServicos[j].IdentificacaoRps.Tipo == rps.IdentificacaoRps.Tipo)
                  {
                     discriminacao = envio.ComplementoServicos[j].Servico.Discriminacao;
                  }
               }
            }
            else
            {
               discriminacao = dadosServ.Discriminacao;
            }
            resultado += "    <descricao>" + discriminacao + "</descricao>\n";
            resultado += "    <valor>" + formataValor(valores.ValorServicos) + "</valor>\n" +
                         "   </item>\n" +
                         "   <obs>" + envio.ComplementoRps[i].Observacao + "</obs>\n" +
                         "   <pisPasep>" + formataValor(valores.ValorPis) + "</pisPasep>\n" +
                         "  </detalheServico>\n" +
                         " </notaFiscal>\n";
         }
         resultado += "</nfe>";

         return resultado;
      }
      /// <summary>
      /// Builds the layout 4 object graph, which SerializarParaXml turns into XML. Every RPS in
      /// ListaRps is mapped, whatever the declared QuantidadeRps.
      /// </summary>
      private plugin_giap_restfull_v4.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvioV4(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
      {
         int codigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
         int codigoMunicipioServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;
         plugin_giap_restfull_v4.EnviarLoteRpsEnvio resultado = new plugin_giap_restfull_v4.EnviarLoteRpsEnvio
         {
            LoteRps = new LoteRps
            {
               NumeroLote = int.Parse(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote),
               Cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,
               InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal,
               QuantidadeRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length,
               ListaRps = new ListaRps
               {
                  Rps = new List<Rps>()
               }
            }
         };
         foreach (var rpsOrig in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
         {
            InfRps rps = new InfRps
            {
               IdentificacaoRps = new IdentificacaoRps
               {
                  Numero = int.Parse(rpsOrig.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
               },
               DataEmissao = rpsOrig.InfDeclaracaoPrestacaoServico.Rps.DataEmissao,
               NaturezaOperacao = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio != codigoMunicipio ? 2 : retNatureazaOpInt(rpsOrig.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS),
               OptanteSimplesNacional = rpsOrig.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional,
               IncentivadorCultural = rpsOrig.InfDeclaracaoPrestacaoServico.IncentivoFiscal,
               Status = 1,
               Servico = new Servico
               {
                  Valores = new Valores
                  {
                     ValorServicos = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos,
                     ValorDeducoes = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes,
                     ValorPis = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis,
                     ValorCofins = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins,
                     ValorInss = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss,
                     ValorIr = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr,
                     ValorCsll = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll,
                     IssRetido = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.IssRetido,
                     ValorIss = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss,
                     Aliquota = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota
                  },
                  ItemListaServico = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico,
                  CodigoTributacaoMunicipio = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio,
                  CodigoMunicipio = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio,
                  Discriminacao = rpsOrig.InfDeclaracaoPrestacaoServico.Servico.Discriminacao
               }
            };
            
            var tomadorOrig = rpsOrig.InfDeclaracaoPrestacaoServico.Tomador;
            // The tomador is mapped only when its identification and CPF/CNPJ exist. Otherwise the
            // RPS is sent without one.
            if (tomadorOrig != null && tomadorOrig.IdentificacaoTomador != null && tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
            {
               // Exactly one of Cnpj and Cpf is filled, chosen by the choice element name, so the
               // serializer writes only that one.
               string tipoDoc = tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? "J" : "F";
               CpfCnpj item = new CpfCnpj();
               if (tipoDoc == "J")
                  item.Cnpj = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
               else
                  item.Cpf = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;

               rps.Tomador = new Tomador
               {
                  IdentificacaoTomador = new IdentificacaoTomador
                  {
                     CpfCnpj = item
                  },
                  RazaoSocial = tomadorOrig.RazaoSocial,
                  Endereco = tomadorOrig.Endereco != null ? new Endereco
                  {
                     Logradouro = tomadorOrig.Endereco.Endereco,
                     Numero = tomadorOrig.Endereco.Numero,
                     Bairro = tomadorOrig.Endereco.Bairro,
                     CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio,
                     Uf = tomadorOrig.Endereco.Uf,
                     Cep = tomadorOrig.Endereco.Cep
                  } : null,
                  Contato = tomadorOrig.Contato != null ? new Contato
                  {
                     Telefone = tomadorOrig.Contato.Telefone,
                     Email = tomadorOrig.Contato.Email
                  } : null
               };
            }

            resultado.LoteRps.ListaRps.Rps.Add(
                 new Rps
                 {
                    InfRps = rps
                 });
         }
         return resultado;

      }

      /// <summary>
      /// Serializes the layout 4 object to UTF-8 XML with no declaration, no byte order mark and no
      /// indentation, so the body is a single line.
      /// </summary>
      public static string SerializarParaXml(plugin_giap_restfull_v4.EnviarLoteRpsEnvio objeto)
      {

         XmlSerializer serializer = new XmlSerializer(typeof(plugin_giap_restfull_v4.EnviarLoteRpsEnvio));

         // Oculta os namespaces
         XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
         // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
         // default xsi and xsd namespace declarations to the root.
         namespaces.Add("", ""); // namespace vazio

         // Remove a declaração XML <?xml version="1.0"?>
         var settings = new XmlWriterSettings
         {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            OmitXmlDeclaration = true
         };

         using (var stream = new MemoryStream())
         using (var writer = XmlWriter.Create(stream, settings))
         {
            serializer.Serialize(writer, objeto, namespaces);
            // The writer buffers its output; without Flush the MemoryStream can still be
            // incomplete when its bytes are read.
            writer.Flush(); // garante que tudo foi escrito
            return Encoding.UTF8.GetString(stream.ToArray());
         }
      }



      /// <summary>
      /// Builds the body for every query: the municipal registration and a verification code. The
      /// values are inserted as given, with no escaping.
      /// </summary>
      private string ConverteConsultarEnvio(string InscricaoMunicipal, string CodigoVerificacao)
      {
         string envio = "<consulta>\n" +
                            "<inscricaoMunicipal>" + InscricaoMunicipal + "</inscricaoMunicipal>\n" +
                            "<codigoVerificacao>" + CodigoVerificacao + "</codigoVerificacao>\n" +
                          "</consulta>";
         return envio;
      }
      /// <summary>
      /// Builds one CompNfse fragment. With ConsultarArquivo "sim", the number and date come from
      /// the lookup file and the verification code is the RPS's number.series.type. Otherwise they
      /// are read from the service reply.
      /// </summary>
      public static string MontaCompNfse(string respPrefeitura, string rps_Numero, string rps_Serie, string rps_Tipo, string dataEmissaoRps, string cnpj, string numeroNota)
      {
         XmlDocument doc = new XmlDocument();
         doc.LoadXml(respPrefeitura);
         string ConsultarArquivo = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "ConsultarArquivo");
         string numeroNfse = "";
         string codVerificacao = "";
         if (ConsultarArquivo.Equals("sim"))
         {
            // In file mode the verification code shown is made from the RPS identity, for example
            // "15.A.1", not a code returned by the service.
            codVerificacao = rps_Numero + "." + rps_Serie + "." + rps_Tipo;
            numeroNfse = numeroNota;
         }
         else
         {
            // In service mode the date from the file is cleared, so only the reply's date and time
            // are used. If the reply has neither, the date stays empty.
            dataEmissaoRps = "";
            XmlNodeList nfsenum = doc.GetElementsByTagName("numeroNota", "*");
            XmlNodeList dataEmissaoNfse = doc.GetElementsByTagName("dataEmissao", "*");
            XmlNodeList HoraEmissaoNfse = doc.GetElementsByTagName("horaEmissao", "*");
            XmlNodeList codigoVerificacaoNfse = doc.GetElementsByTagName("codigoVerificacao", "*");
            XmlNodeList codVerificacaoNfse = doc.GetElementsByTagName("codVerificacao", "*");

            if (nfsenum != null && nfsenum.Count > 0)
               numeroNfse = nfsenum[0].InnerText;
            if (codigoVerificacaoNfse != null && codigoVerificacaoNfse.Count > 0)
               codVerificacao = codigoVerificacaoNfse[0].InnerText;
            // Both spellings of the verification tag are accepted. If both appear,
            // "codVerificacao" overrides "codigoVerificacao".
            if (codVerificacaoNfse != null && codVerificacaoNfse.Count > 0)
               codVerificacao = codVerificacaoNfse[0].InnerText;

            if (dataEmissaoNfse != null && dataEmissaoNfse.Count > 0)
            {

               // A date with slashes is read as day/month/year by position: characters 6–9 become
               // the year, 3–4 the month and 0–1 the day, joined as year-month-day. Anything else
               // is copied as-is.
               if (dataEmissaoNfse[0].InnerText.Contains("/"))
                  dataEmissaoRps = dataEmissaoNfse[0].InnerText.Substring(6, 4) + "-" + dataEmissaoNfse[0].InnerText.Substring(3, 2) + "-" + dataEmissaoNfse[0].InnerText.Substring(0, 2);
               else
               {
                  dataEmissaoRps = dataEmissaoNfse[0].InnerText;
               }
            }
            // The time is appended after a "T" even when no date was found, which gives a value
            // that starts with "T".
            if (HoraEmissaoNfse != null && HoraEmissaoNfse.Count > 0)
               dataEmissaoRps = dataEmissaoRps + "T" + HoraEmissaoNfse[0].InnerText;
         }

         string resposta = " <CompNfse>\n" +
                           "  <Nfse>\n" +
                           "   <InfNfse>\n" +
                           "    <Numero>" + numeroNfse + "</Numero>\n" +
                           "    <CodigoVerificacao>" + codVerificacao + "</CodigoVerificacao>\n" +
                           "    <DataEmissao>" + dataEmissaoRps + "</DataEmissao>\n" +
                           "    <DeclaracaoPrestacaoServico>\n" +
                           "     <InfDeclaracaoPrestacaoServico>\n" +
                           "      <Rps>\n" +
                           "       <IdentificacaoRps>\n" +
                           "        <Numero>" + rps_Numero + "</Numero>\n" +
                           "        <Serie>" + rps_Serie + "</Serie>\n" +
                           "        <Tipo>" + rps_Tipo + "</Tipo>\n" +
                           "       </IdentificacaoRps>\n" +
                           "       <DataEmissao>" + dataEmissaoRps + "</DataEmissao>\n" +
                           "       <Status>1</Status>\n" +
                           "     </Rps>\n" +
                           "     <Competencia>" + dataEmissaoRps + "</Competencia>\n";

         resposta += "     </InfDeclaracaoPrestacaoServico>\n" +
                           "    </DeclaracaoPrestacaoServico>\n" +
                           "   </InfNfse>\n" +
                           "  </Nfse>\n" +
                           " </CompNfse>\n";
         return resposta;
      }
      /// <summary>
      /// Writes a lookup file with three lines: the dotted data line, the current timestamp, and
      /// the note number. An existing file is kept, so the first successful send for a key wins.
      /// </summary>
      private void GravaArquivo(string dado, string chave, string numeroNota)
      {
         // The folder is relative to the process's current directory, the same base that
         // CaminhoLote resolves against.
         if (!Directory.Exists("lotes"))
            Directory.CreateDirectory("lotes");

         string caminho = CaminhoLote(chave);
         if (!File.Exists(caminho))
         {
            StreamWriter writer = new StreamWriter(caminho);
            writer.WriteLine(dado);
            writer.WriteLine(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            writer.WriteLine(numeroNota);
            writer.Close();
         }
      }

      /// <summary>
      /// Turns a key into a full path inside "lotes" and throws UnauthorizedAccessException when
      /// the result falls outside the folder. For example, "..\\x" resolves to a sibling path and
      /// is rejected.
      /// </summary>
      private static string CaminhoLote(string chave)
      {
         string pastaLotes = Path.GetFullPath("lotes");
         string caminho = Path.GetFullPath(Path.Combine(pastaLotes, chave));
         // The check ignores case and requires a separator after the folder name. This rejects an
         // empty key, which resolves to the folder itself, and sibling folders whose names only
         // start with "lotes".
         if (!caminho.StartsWith(pastaLotes + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Chave fora da pasta lotes: " + chave);
         return caminho;
      }

      /// <summary>
      /// Use this overload when only the verification code is needed: the RPS parts it reads are
      /// thrown away.
      /// </summary>
      private string BuscaCodVerificacaoArquivo(string chave, ref bool achou)
      {
         string numero = "0";
         string serie = "0";
         string tipo = "1";
         return BuscaCodVerificacaoArquivo(chave, ref achou, ref numero, ref serie, ref tipo);
      }
      /// <summary>
      /// Reads the first line of the lookup file. A dotted line is split into code, number, series
      /// and type; a line without dots is returned whole as the code.
      /// </summary>
      private string BuscaCodVerificacaoArquivo(string chave, ref bool achou, ref string rps_Numero, ref string rps_Serie, ref string rps_Tipo)
      {
         string resultado = "";
         try
         {
            StreamReader reader = new StreamReader(CaminhoLote(chave));
            resultado = reader.ReadLine();
            reader.Close();
            achou = true;
            // An empty file gives a null first line, and this call then throws. The catch below
            // turns that into the not-found fragment, like a missing file.
            if (resultado.Contains("."))
            {
               string[] partes = resultado.Split('.');
               resultado = partes[0].Trim();
               rps_Numero = partes[1].Trim();
               rps_Serie = partes[2].Trim();
               rps_Tipo = partes[3].Trim();
            }
            return resultado;
         }
         catch
         {
            // Every failure resets achou, including a data line with too few dots that fails after
            // achou was set to true, and returns a ListaMensagemRetorno fragment with code 99 for
            // the caller to embed.
            achou = false;
            return "<ListaMensagemRetorno>\n" +
                                     "<MensagemRetorno\n><Codigo>99</Codigo>\n" +
                                     "<Mensagem>\nArquivo " + chave + " não encontrado na pasta lotes!\n" +
                                     "</Mensagem>\n" +
                                     "<Correcao>Alterar consulta e realizar a operação novamente</Correcao>\n" +
                                     "</MensagemRetorno>\n" +
                                     "</ListaMensagemRetorno>\n";
         }

      }

      /// <summary>
      /// Sends one POST and returns the response body as text. An error status still returns its
      /// body, and a failure without any response returns an empty string.
      /// </summary>
      private string Transmite(string url, X509Certificate2 certificado, string operacao, string token, string xml, string cnpj)
      {
         string resultado = "";
         try
         {
            HttpWebRequest w = (HttpWebRequest)WebRequest.Create(url);
            // The client certificate is attached only to https URLs. Plain http requests go out
            // without it even when one is given.
            if (url.ToLower().StartsWith("https") && certificado != null)
            {
               w.ClientCertificates.Add(certificado);
            }

            w.Method = operacao;
            w.ContentType = "application/xml";
            // An empty token means no Authorization header at all. The query methods pass an empty
            // token.
            if (!token.Equals(""))
               w.Headers["Authorization"] = token;

            // The body is always encoded as UTF-8, whatever encoding the XML declaration names.
            // ContentLength is the byte count, not the character count.
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(xml);

            w.ContentLength = bytes.Length;

            Stream outputStream = w.GetRequestStream();
            outputStream.Write(bytes, 0, bytes.Length);
            outputStream.Close();

            // GetResponse throws WebException for HTTP error statuses. Those are handled in the
            // catch so their bodies still reach the callers.
            using (HttpWebResponse response = w.GetResponse() as HttpWebResponse)
            {

               if (w.HaveResponse && response != null)
               {
                  using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                  {
                     resultado = reader.ReadToEnd();
                  }
               }
            }
         }
         catch (WebException ew)
         {
            // Failures with no response, such as DNS errors or timeouts, leave the result empty.
            // Exceptions other than WebException reach the caller.
            if (ew.Response != null)
            {
               using (HttpWebResponse response = (HttpWebResponse)ew.Response)
               {
                  using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                  {
                     resultado = reader.ReadToEnd();
                  }
               }
            }

         }
         return resultado;
      }
      /// <summary>
      /// Formats with the en-US culture, which uses a period for decimals and no grouping. Unlike
      /// ToString("N2"), it does not round or pad to two places.
      /// </summary>
      private string formataValor(decimal valor)
      {
         System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en-us");
         string valorFormatado = valor.ToString(cultureInfo);
         return valorFormatado;
      }
   }
}
