// Stand-in for the GIAP municipal NFS-e web service that the plug-in posts to: an HttpListener on 127.0.0.1,
// the notes kept in memory. Start: mono webservice.exe PORT TOKEN [TOKEN ...], each token "IM-key" as the
// plug-in sends it in its Authorization header.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace webservice
{
   public class ServicoGiap
   {
      class Nota
      {
         public int Numero;
         public string Codigo;
         public DateTime Data;
         public bool Cancelada;
      }

      readonly HttpListener ouvinte = new HttpListener();
      readonly string[] tokens;
      readonly Dictionary<string, List<Nota>> notas = new Dictionary<string, List<Nota>>();

      public ServicoGiap(int porta, string[] tokens)
      {
         this.tokens = tokens;
         ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
      }

      public static void Main(string[] args)
      {
         new ServicoGiap(int.Parse(args[0]), args.Skip(1).ToArray()).Inicia();
         Console.WriteLine("Web service GIAP (stand-in) em http://127.0.0.1:" + args[0] + "/");
         Thread.Sleep(Timeout.Infinite);
      }

      public void Inicia()
      {
         ouvinte.Start();
         new Thread(() =>
         {
            while (ouvinte.IsListening)
            {
               try
               {
                  Atende(ouvinte.GetContext());
               }
               catch (HttpListenerException)
               {
               }
               catch (ObjectDisposedException)
               {
               }
            }
         }) { IsBackground = true }.Start();
      }

      public void Para()
      {
         ouvinte.Close();
      }

      void Atende(HttpListenerContext contexto)
      {
         string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
         string caminho = contexto.Request.Url.AbsolutePath.Trim('/');
         string token = contexto.Request.Headers["Authorization"] ?? "";
         string inscricaoToken = tokens.Contains(token) ? token.Split('-')[0] : null;
         int status = 200;
         string resposta;
         try
         {
            XmlDocument doc = new XmlDocument();
            switch (caminho)
            {
               case "consulta":
               case "consulta_nota":
                  doc.LoadXml(corpo);
                  resposta = Consulta(Texto(doc, "inscricaoMunicipal"), Texto(doc, "codigoVerificacao"));
                  break;
               case "v3/emissao":
               case "v3/emissao/simula":
               case "v2/emissao":
               case "v2/emissao/simula":
               case "emitir_nfe":
               case "simula_nfe":
               case "v2/cancela":
               case "cancelar_nota":
                  if (inscricaoToken == null)
                  {
                     status = 401;
                     resposta = Pagina("Token de acesso inválido");
                     break;
                  }
                  doc.LoadXml(corpo);
                  if (caminho == "v2/cancela" || caminho == "cancelar_nota")
                     resposta = Cancela(inscricaoToken, Texto(doc, "numeroNota"));
                  else
                     resposta = Emite(inscricaoToken, Texto(doc, "InscricaoMunicipal") ?? Texto(doc, "im"), Texto(doc, "ValorServicos") ?? Texto(doc, "valor"));
                  break;
               default:
                  status = 404;
                  resposta = Pagina("Recurso " + caminho + " não encontrado");
                  break;
            }
         }
         catch (XmlException e)
         {
            status = 400;
            resposta = Pagina("XML inválido: " + e.Message);
         }
         byte[] bytes = Encoding.UTF8.GetBytes(resposta);
         contexto.Response.StatusCode = status;
         contexto.Response.ContentType = resposta.StartsWith("<html>") ? "text/html; charset=utf-8" : "application/xml; charset=utf-8";
         contexto.Response.ContentLength64 = bytes.Length;
         contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
         contexto.Response.Close();
      }

      string Emite(string inscricaoToken, string inscricao, string valorTexto)
      {
         decimal valor;
         if (inscricao == null || inscricao.Trim() != inscricaoToken)
            return Recusa("E1", "Inscrição municipal " + inscricao + " não corresponde ao token");
         if (!decimal.TryParse(valorTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor) || valor <= 0)
            return Recusa("E2", "Valor dos serviços " + valorTexto + " deve ser maior que zero");
         Nota nota;
         lock (notas)
         {
            List<Nota> lista = Lista(inscricaoToken);
            nota = new Nota { Numero = lista.Count + 1, Codigo = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper(), Data = DateTime.Now };
            lista.Add(nota);
         }
         return new XElement("retorno", new XElement("statusEmissao", 200), new XElement("numeroNota", nota.Numero),
                             new XElement("codigoVerificacao", nota.Codigo)).ToString();
      }

      string Consulta(string inscricao, string codigo)
      {
         Nota nota;
         lock (notas)
            nota = Lista((inscricao ?? "").Trim()).FirstOrDefault(n => n.Codigo == (codigo ?? "").Trim());
         if (nota == null)
            return new XElement("retorno", new XElement("notaExiste", "NAO")).ToString();
         return new XElement("retorno", new XElement("notaExiste", "SIM"), new XElement("numeroNota", nota.Numero),
                             new XElement("dataEmissao", nota.Data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                             new XElement("horaEmissao", nota.Data.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                             new XElement("codigoVerificacao", nota.Codigo)).ToString();
      }

      string Cancela(string inscricaoToken, string numero)
      {
         lock (notas)
         {
            Nota nota = Lista(inscricaoToken).FirstOrDefault(n => n.Numero.ToString() == (numero ?? "").Trim());
            if (nota == null)
               return Recusa("E3", "Nota " + numero + " não encontrada para a inscrição " + inscricaoToken);
            if (nota.Cancelada)
               return Recusa("E4", "Nota " + numero + " já está cancelada");
            nota.Cancelada = true;
         }
         return new XElement("retorno", new XElement("statusEmissao", 200)).ToString();
      }

      List<Nota> Lista(string inscricao)
      {
         List<Nota> lista;
         if (!notas.TryGetValue(inscricao, out lista))
            notas[inscricao] = lista = new List<Nota>();
         return lista;
      }

      static string Texto(XmlDocument doc, string nome)
      {
         XmlNodeList nos = doc.GetElementsByTagName(nome, "*");
         return nos.Count > 0 ? nos[0].InnerText : null;
      }

      static string Recusa(string codigo, string mensagem)
      {
         return new XElement("retorno", new XElement("statusEmissao", 400),
                             new XElement("messages", new XAttribute("code", codigo), new XAttribute("message", mensagem))).ToString();
      }

      static string Pagina(string mensagem)
      {
         return new XElement("html", new XElement("body", new XElement("h1", mensagem))).ToString();
      }
   }
}
