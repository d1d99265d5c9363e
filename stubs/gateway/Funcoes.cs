// Stand-in for the gateway program's per-CNPJ settings (Funcoes.FunGenericas), read from configurador.txt
// in the working folder: one "CNPJ;NAME;VALUE" line a setting, names compared ignoring case.
using System;
using System.IO;

namespace Funcoes
{
   public static class FunGenericas
   {
      public static string BuscaComplementosConfigurador(string cnpj, string nome)
      {
         if (!File.Exists("configurador.txt"))
            return "";
         foreach (string linha in File.ReadAllLines("configurador.txt"))
         {
            string[] partes = linha.Split(new[] { ';' }, 3);
            if (partes.Length == 3 && partes[0].Trim() == cnpj.Trim() && partes[1].Trim().Equals(nome, StringComparison.OrdinalIgnoreCase))
               return partes[2].Trim();
         }
         return "";
      }

      public static string BuscaChaveConfigurador(string cnpj)
      {
         return BuscaComplementosConfigurador(cnpj, "CHAVE");
      }

      public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
      {
         return BuscaComplementosConfigurador(cnpj, "NUMERO_NOTA_PREFEITURA").Equals("sim", StringComparison.OrdinalIgnoreCase);
      }

      public static string VerificaNumeroNfseParam(string cnpj, string numero)
      {
         return CarregaParamNumeroNotaPrefeitura(cnpj) ? retornaNumeroNfse(numero) : numero;
      }

      public static string retornaNumeroNfse(string numeroNfse)
      {
         if (numeroNfse.Trim().Length > 11)
            numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
         return string.IsNullOrEmpty(numeroNfse) ? "0" : int.Parse(numeroNfse).ToString();
      }
   }
}
